#!/usr/bin/env bash
# Builds, starts and stops the stand-ins that the tests need (see README.md):
#   bash stubs/standins.sh start   |   bash stubs/standins.sh stop
# Settings: SQLSERVER_STUB_PORT (default 14333); the state lives in STANDINS_DIR (default /tmp/elx-standins).
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
state="${STANDINS_DIR:-/tmp/elx-standins}"

start() {
    mkdir -p "$state"
    dotnet build -c Release "$here/SqlServer/SqlServer.csproj" -nologo -v q >/dev/null
    rm -rf "$state/sqlserver"
    SQLSERVER_STUB_DATA="$state/sqlserver" nohup dotnet "$here/SqlServer/bin/Release/net10.0/SqlServer.dll" >"$state/sqlserver.log" 2>&1 &
    echo $! >"$state/sqlserver.pid"
    for _ in $(seq 50); do
        grep -q listening "$state/sqlserver.log" 2>/dev/null && break
        sleep 0.2
    done
    cat "$state/sqlserver.log"
}

stop() {
    for pid in "$state"/*.pid; do
        [ -e "$pid" ] || continue
        kill "$(cat "$pid")" 2>/dev/null || true
        rm -f "$pid"
    done
}

"${1:-start}"
