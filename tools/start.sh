#!/usr/bin/env bash
# Builds the program and starts the import wizard. A local target database (PostgreSQL, made from
# the shipped schema on first use) runs on 127.0.0.1:5433 while the wizard is open.
set -euo pipefail
cd "$(dirname "$0")/.."
. tools/pg.sh
dotnet build 005_QuariVex/QuariVex.csproj -c Release -nologo -v q
pg_start "$PWD/.local/pg" 5433
trap pg_stop EXIT
as_postgres "$PGBIN/psql" -h "$PGDIR" -p 5433 -U postgres -d postgres -Atc "select 1 from pg_database where datname = 'bastion'" | grep -q 1 \
  || pg_create_db bastion pro_bastion pro_bastion
echo "Target database: host 127.0.0.1, port 5433, database bastion, user pro_bastion, password pro_bastion"
run=(mono 005_QuariVex/bin/Release/QuariVex.exe)
[ -n "${DISPLAY:-}" ] || run=(xvfb-run -a -s "-screen 0 1280x1024x24" "${run[@]}")
MONO_IOMAP=all "${run[@]}"
