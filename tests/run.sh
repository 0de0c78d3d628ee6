#!/usr/bin/env bash
# Builds the solution and runs the tests against the local PostgreSQL and the product-API stand-in (stubs/).
set -euo pipefail
cd "$(dirname "$0")/.."

# PostgreSQL (Debian's cluster): started when it does not answer, password set, a fresh test database
pg_version=$(ls /usr/lib/postgresql | sort -n | tail -1)
# A server killed with an earlier session can leave lock files naming a PID that still exists as a zombie:
# they are cleared first when no live server process is left
if ! pg_isready -q; then
    pgrep -x postgres -r R,S,D >/dev/null || rm -f "/var/lib/postgresql/$pg_version/main/postmaster.pid" /var/run/postgresql/.s.PGSQL.*
    pg_ctlcluster "$pg_version" main start
fi
as_postgres() { (cd / && su postgres -c "psql -q -v ON_ERROR_STOP=1 -c \"$1\""); }
as_postgres "ALTER USER postgres PASSWORD 'postgres'"
as_postgres "DROP DATABASE IF EXISTS scannerapp_test WITH (FORCE)"
as_postgres "CREATE DATABASE scannerapp_test"

# The product-API stand-in, stopped on exit
work=$(mktemp -d)
stub_port=18765
python3 stubs/product_api.py "$stub_port" "$work" &
stub_pid=$!
trap 'kill "$stub_pid" 2>/dev/null || true; rm -rf "$work"' EXIT
for _ in $(seq 50); do [ -s "$work/cert.pem" ] && break; sleep 0.2; done
[ -s "$work/cert.pem" ] || { echo "the product-API stand-in did not start" >&2; exit 1; }

dotnet build ScannerApp.slnx

# Local stores (LocalApplicationData) in a temporary folder; web calls through the stand-in
mkdir -p "$work/data"
status=0
XDG_DATA_HOME="$work/data" HTTPS_PROXY="http://127.0.0.1:$stub_port" SSL_CERT_FILE="$work/cert.pem" \
    dotnet test ScannerApp.slnx --no-build 2>&1 | tee "$work/test.log" || status=$?
# The runner's summary as one plain closing line
sed -nE 's/.*Failed: +([0-9]+), Passed: +([0-9]+).*/\2 passed, \1 failed/p' "$work/test.log" | tail -1
exit "$status"
