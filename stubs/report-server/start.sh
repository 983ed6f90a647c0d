#!/bin/sh
# Starts the stand-in report server (server.py) on 127.0.0.1 in the background and points the
# program at it by writing "Endpoint=http://127.0.0.1:<port>/api/v1/ai" into the AI settings ini.
# Usage: start.sh [port]   (default 8787). Reports land in ./reports, the pid in ./server.pid.
# AI_SETTINGS_INI overrides the ini path (default: the Mono location of CommonApplicationData).
set -e
HERE="$(cd "$(dirname "$0")" && pwd)"
PORT="${1:-${REPORT_SERVER_PORT:-8787}}"
INI="${AI_SETTINGS_INI:-/usr/share/K-Diagnostics/DEMO-CollectOnly-AI/ai_settings_demo_collect_only.ini}"
PIDFILE="$HERE/server.pid"

if [ -f "$PIDFILE" ] && kill -0 "$(cat "$PIDFILE")" 2>/dev/null; then
    echo "report server already running (pid $(cat "$PIDFILE"))"
else
    mkdir -p "$HERE/reports"
    nohup python3 "$HERE/server.py" --port "$PORT" --dir "$HERE/reports" >"$HERE/server.log" 2>&1 &
    echo $! >"$PIDFILE"
fi

# Wait until the health path answers (up to about 5 s).
i=0
until python3 -c "import urllib.request,sys; urllib.request.urlopen('http://127.0.0.1:$PORT/api/v1/ai/health', timeout=1)" 2>/dev/null; do
    i=$((i+1))
    if [ "$i" -ge 25 ]; then echo "report server did not answer on port $PORT (see $HERE/server.log)" >&2; exit 1; fi
    sleep 0.2
done

mkdir -p "$(dirname "$INI")"
touch "$INI"
grep -vi '^[[:space:]]*Endpoint=' "$INI" >"$INI.tmp" || true
echo "Endpoint=http://127.0.0.1:$PORT/api/v1/ai" >>"$INI.tmp"
mv "$INI.tmp" "$INI"
echo "report server running on http://127.0.0.1:$PORT/api/v1/ai (pid $(cat "$PIDFILE")); endpoint written to $INI"
