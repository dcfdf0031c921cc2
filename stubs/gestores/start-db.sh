#!/usr/bin/env bash
# Stand-in for the store's Gestores server: starts a local PostgreSQL on 127.0.0.1 (port
# GESTORES_PORT, 55432 by default) and, the first time, creates the database gestores (user
# gestores, password gestores, allowed to create the tests' databases) with schema.sql and
# sample-data.sql loaded. Run it again to start the same server after a reboot.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
port=${GESTORES_PORT:-55432}
data=${GESTORES_PGDATA:-/tmp/velsania-gestores-pg}
bin=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)
run=()
if [ "$(id -u)" = 0 ]; then run=(runuser -u postgres --); fi

if [ ! -s "$data/PG_VERSION" ]; then
  mkdir -p "$data"
  if [ "$(id -u)" = 0 ]; then chown postgres "$data"; fi
  "${run[@]}" "$bin/initdb" -D "$data" -U postgres --auth=trust >/dev/null
fi
if ! "${run[@]}" "$bin/pg_ctl" -D "$data" status >/dev/null 2>&1; then
  "${run[@]}" "$bin/pg_ctl" -D "$data" -l "$data/server.log" -w \
    -o "-c listen_addresses=127.0.0.1 -p $port -k /tmp" start >/dev/null
fi

psql=(psql -h 127.0.0.1 -p "$port" -v ON_ERROR_STOP=1 -q)
if [ -z "$("${psql[@]}" -U postgres -d postgres -tAc "select 1 from pg_roles where rolname = 'gestores'")" ]; then
  "${psql[@]}" -U postgres -d postgres -c "create role gestores login password 'gestores' createdb"
  "${psql[@]}" -U postgres -d postgres -c "create database gestores owner gestores"
  "${psql[@]}" -U gestores -d gestores -f "$here/schema.sql" -f "$here/sample-data.sql"
fi
echo "Gestores stand-in: PostgreSQL on 127.0.0.1:$port, database gestores."
