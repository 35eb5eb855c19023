#!/usr/bin/env bash
# Builds the program and starts the import wizard. A local target database (PostgreSQL, made from
# the shipped schema on first use) runs on 127.0.0.1 while the wizard is open: on port 5432, the
# provider's default, when it is free, otherwise on 5433.
set -euo pipefail
cd "$(dirname "$0")/.."
. tools/pg.sh
dotnet build QuariVex/QuariVex.csproj -c Release -nologo -v q
port=5432
python3 -c 'import socket; socket.create_connection(("127.0.0.1", 5432), 1)' 2>/dev/null && port=5433
pg_start "$PWD/.local/pg" $port
trap pg_stop EXIT
as_postgres "$PGBIN/psql" -h "$PGDIR" -p $port -U postgres -d postgres -Atc "select 1 from pg_database where datname = 'bastion'" | grep -q 1 \
  || pg_create_db bastion pro_bastion pro_bastion
echo "Target database: host 127.0.0.1, port $port, database bastion, user pro_bastion, password pro_bastion"
run=(mono QuariVex/bin/Release/QuariVex.exe)
[ -n "${DISPLAY:-}" ] || run=(xvfb-run -a -s "-screen 0 1280x1024x24" "${run[@]}")
MONO_IOMAP=all "${run[@]}"
