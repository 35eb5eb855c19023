#!/usr/bin/env bash
# Builds the whole solution and runs the tests under Mono against a throwaway PostgreSQL cluster.
set -euo pipefail
cd "$(dirname "$0")/.."
. tools/pg.sh
dotnet build QuariVex.sln -c Release -nologo -v q
PGDIR=$(mktemp -d /tmp/quarivex-pg.XXXXXX)
pg_start "$PGDIR" "$(free_port)"
trap 'pg_stop; rm -rf "$PGDIR"' EXIT
# The tests make one database per test from this template.
pg_create_db quarivex_template quarivex quarivex
as_postgres "$PGBIN/psql" -q -h "$PGDIR" -p "$PGPORT" -U postgres -d postgres -c "alter role quarivex createdb"
export QUARIVEX_TEST_PG="Host=127.0.0.1;Port=$PGPORT;Username=quarivex;Password=quarivex"
export MONO_IOMAP=all
out=$(mktemp)
status=0
mono "$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" \
  tests/QuariVex.Tests/bin/Release/QuariVex.Tests.dll -noshadow -parallel none "$@" | tee "$out" || status=$?
# The runner's summary as the plain closing line.
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$out" |
  while read -r total errors failed skipped; do
    echo "$((total - errors - failed - skipped)) passed, $((errors + failed)) failed, $skipped skipped"
  done
rm -f "$out"
exit $status
