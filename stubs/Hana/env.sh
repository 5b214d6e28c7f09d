# Stand-in for SAP HANA: points the ODBC driver HDBODBC at the proxy. Source it before the tests:
#   . stubs/Hana/env.sh
export ODBCSYSINI="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
export PGHOST=127.0.0.1
export PGPORT="${HANA_PROXY_PORT:-30015}"
