#!/usr/bin/env bash
# Runs the command it is given beside a throwaway PostgreSQL: the machine's postgresql package
# (installed when missing), started as the postgres user on 127.0.0.1 and a free port, with its
# data in a temp folder and a database "evreto" that has src/Schema.sql applied under no schema
# and no prefix. ConnectionStrings__evreto points at it; the server stops when the command ends.
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)

if ! ls /usr/lib/postgresql/*/bin/initdb >/dev/null 2>&1; then
	apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
fi
bin=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
data=$(mktemp -d)
chown postgres "$data"
as_postgres() { (cd "$data" && runuser -u postgres -- "$@"); }
stop() {
	as_postgres "$bin/pg_ctl" -D "$data/db" -m fast stop >/dev/null 2>&1 || true
	rm -rf "$data"
}
trap stop EXIT

as_postgres "$bin/initdb" -D "$data/db" -U postgres --auth=trust >/dev/null
as_postgres "$bin/pg_ctl" -D "$data/db" -l "$data/log" -w \
	-o "-c listen_addresses=127.0.0.1 -p $port -k $data" start >/dev/null
as_postgres "$bin/createdb" -h 127.0.0.1 -p "$port" evreto
sed -e 's/{SCHEMA}//g' -e 's/{PREFIX}//g' "$root/src/Schema.sql" \
	| as_postgres "$bin/psql" -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -p "$port" -d evreto >/dev/null

export ConnectionStrings__evreto="Host=127.0.0.1;Port=$port;Username=postgres;Database=evreto"
"$@"
