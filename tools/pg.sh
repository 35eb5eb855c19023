# Starts a local PostgreSQL cluster in a folder and creates target databases from the shipped
# schema. Sourced by test.sh and start.sh; runs the server as the postgres user.
PGBIN=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)
SCHEMA="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)/QuariVex.DatabaseProviders.PostgreSQL/sql/schema.sql"

as_postgres() {
  if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi
}

# pg_start DIR PORT: creates the cluster on first use and starts it on 127.0.0.1:PORT.
pg_start() {
  PGDIR=$1 PGPORT=$2
  mkdir -p "$PGDIR"
  [ "$(id -u)" = 0 ] && chown postgres "$PGDIR"
  [ -f "$PGDIR/data/PG_VERSION" ] || as_postgres "$PGBIN/initdb" -D "$PGDIR/data" -U postgres -A trust >/dev/null
  as_postgres "$PGBIN/pg_ctl" -D "$PGDIR/data" -l "$PGDIR/log" -w \
    -o "-p $PGPORT -k $PGDIR -c listen_addresses=127.0.0.1" start >/dev/null
}

pg_stop() {
  as_postgres "$PGBIN/pg_ctl" -D "$PGDIR/data" -m fast -w stop >/dev/null
}

# pg_create_db NAME OWNER PASSWORD: a new database with the target schema, owned by OWNER.
pg_create_db() {
  local psql=(as_postgres "$PGBIN/psql" -q -v ON_ERROR_STOP=1 -h "$PGDIR" -p "$PGPORT" -U postgres)
  "${psql[@]}" -d postgres -v owner="$2" -v pw="$3" -v db="$1" <<'SQL'
select format('create role %I login password %L', :'owner', :'pw')
 where not exists (select 1 from pg_roles where rolname = :'owner') \gexec
create database :"db" owner :"owner";
SQL
  as_postgres env PGPASSWORD="$3" "$PGBIN/psql" -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -p "$PGPORT" -U "$2" -d "$1" -f "$SCHEMA" >/dev/null
}

free_port() {
  python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1",0)); print(s.getsockname()[1])'
}
