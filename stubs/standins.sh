#!/usr/bin/env bash
# Builds, starts and stops the stand-ins that the tests need (see README.md):
#   bash stubs/standins.sh start   |   bash stubs/standins.sh stop
# Settings: SQLSERVER_STUB_PORT (default 14333), HANA_PROXY_PORT (default 30015), HANA_PG_PORT
# (default 15432); the state lives in STANDINS_DIR (default /tmp/elx-standins).
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
state="${STANDINS_DIR:-/tmp/elx-standins}"

# Waits until the program writing this log says it is listening, then shows the log.
wait_for() {
    for _ in $(seq 50); do
        grep -q listening "$1" 2>/dev/null && break
        sleep 0.2
    done
    cat "$1"
}

start() {
    stop
    mkdir -p "$state"
    dotnet build -c Release "$here/SqlServer/SqlServer.csproj" -nologo -v q >/dev/null
    rm -rf "$state/sqlserver"
    SQLSERVER_STUB_DATA="$state/sqlserver" nohup dotnet "$here/SqlServer/bin/Release/net10.0/SqlServer.dll" >"$state/sqlserver.log" 2>&1 &
    echo $! >"$state/sqlserver.pid"
    wait_for "$state/sqlserver.log"

    # HANA: a PostgreSQL cluster of our own (run as the postgres user), set up by Hana/setup.sql,
    # behind the proxy. The HANA user elx/secret with company schema SBOTEST is the tests'.
    local bin pg_port="${HANA_PG_PORT:-15432}"
    bin="$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)"
    rm -rf "$state/pg"
    install -d -o postgres "$state/pg"
    runuser -u postgres -- "$bin/initdb" -D "$state/pg" -U postgres -A trust >/dev/null
    runuser -u postgres -- "$bin/pg_ctl" -D "$state/pg" -l "$state/pg/server.log" -w -o "-p $pg_port -k $state/pg -c listen_addresses=127.0.0.1 -c ssl=off" start >/dev/null
    echo "$state/pg" >"$state/pg.dir"
    psql -q -h 127.0.0.1 -p "$pg_port" -U postgres -v ON_ERROR_STOP=1 -v user=elx -v password=secret -v schema=SBOTEST -f "$here/Hana/setup.sql" postgres
    dotnet build -c Release "$here/Hana/Proxy/Proxy.csproj" -nologo -v q >/dev/null
    HANA_PG_PORT="$pg_port" nohup dotnet "$here/Hana/Proxy/bin/Release/net10.0/Proxy.dll" >"$state/proxy.log" 2>&1 &
    echo $! >"$state/proxy.pid"
    wait_for "$state/proxy.log"

    # The printer the viewer's print tests name: a CUPS queue, since Mono's printing classes ask
    # CUPS for the printer before the Crystal stand-in writes the job into CRYSTAL_PRINT_FOLDER.
    if ! pgrep -x cupsd >/dev/null; then
        cupsd
        sleep 1
        pgrep -x cupsd >"$state/cupsd.pid"
    fi
    lpadmin -p ElderixPrinter -E -v socket://127.0.0.1:9100 -m drv:///sample.drv/generic.ppd 2>/dev/null
    lpstat -p ElderixPrinter
}

stop() {
    if [ -e "$state/pg.dir" ]; then
        runuser -u postgres -- "$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)/pg_ctl" -D "$(cat "$state/pg.dir")" -m fast stop >/dev/null || true
        rm -f "$state/pg.dir"
    fi
    for pid in "$state"/*.pid; do
        [ -e "$pid" ] || continue
        kill "$(cat "$pid")" 2>/dev/null || true
        rm -f "$pid"
    done
}

"${1:-start}"
