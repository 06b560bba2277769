#!/bin/sh
# Runs CMD with ENTERPRISE_DB pointing at a database made from sql/schema.sql.
# When ENTERPRISE_DB is already set, CMD runs on it as it is; otherwise a throwaway
# PostgreSQL cluster is made in a temporary folder, on a unix socket, and removed afterwards.
set -e
cd "$(dirname "$0")"
if [ -n "$ENTERPRISE_DB" ]; then exec "$@"; fi
BIN=$(dirname "$(command -v initdb || ls /usr/lib/postgresql/*/bin/initdb | tail -n 1)")
DIR=$(mktemp -d)
chmod 777 "$DIR"
as_pg() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }
as_pg "$BIN/initdb" -D "$DIR/data" -U postgres -A trust >/dev/null
as_pg "$BIN/pg_ctl" -D "$DIR/data" -o "-k $DIR -c listen_addresses=''" -l "$DIR/log" -w start >/dev/null
trap 'as_pg "$BIN/pg_ctl" -D "$DIR/data" -m immediate stop >/dev/null; rm -rf "$DIR"' EXIT
psql -q -h "$DIR" -U postgres -v ON_ERROR_STOP=1 -f sql/schema.sql postgres >/dev/null
export ENTERPRISE_DB="Host=$DIR;Username=postgres;Database=postgres"
"$@"
