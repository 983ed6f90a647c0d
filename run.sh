#!/usr/bin/env bash
# Starts the program the way a user runs it here: builds it, builds and registers the stand-in
# J2534 device (stubs/j2534), starts the stand-in report server (stubs/report-server), then runs
# the exe under Mono on the current display (under Xvfb when there is none).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build ElvaVan.csproj -v q -nologo
bash stubs/j2534/register.sh
bash stubs/report-server/start.sh
export MONO_IOMAP=all
if [ -n "${DISPLAY:-}" ]; then
  exec mono bin/Debug/net48/ElvaVan.exe
else
  exec xvfb-run -a -s "-screen 0 1600x1000x24" mono bin/Debug/net48/ElvaVan.exe
fi
