#!/bin/sh
# Stops the stand-in report server started by start.sh (by the pid in ./server.pid). The
# Endpoint= line stays in the ini, so uploads then fail cleanly on 127.0.0.1 and are kept locally.
HERE="$(cd "$(dirname "$0")" && pwd)"
PIDFILE="$HERE/server.pid"
if [ -f "$PIDFILE" ]; then
    PID="$(cat "$PIDFILE")"
    kill "$PID" 2>/dev/null && echo "report server stopped (pid $PID)" || echo "report server was not running"
    rm -f "$PIDFILE"
else
    echo "no pid file; report server not started by start.sh"
fi
