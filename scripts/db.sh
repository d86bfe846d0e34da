#!/usr/bin/env bash
# Source this: installs Debian's postgresql when missing, starts it on 127.0.0.1, makes the role
# kingshop and a fresh database kingshop, loads sql/schema.sql and sql/sample.sql, and exports
# KINGSHOP_DB for that database unless it is set already.
set -euo pipefail
root=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
if ! command -v pg_lsclusters >/dev/null || [ -z "$(pg_lsclusters -h 2>/dev/null)" ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
fi
read -r pg_version pg_cluster _ < <(pg_lsclusters -h | head -n 1)
pg_ctlcluster "$pg_version" "$pg_cluster" status >/dev/null || pg_ctlcluster "$pg_version" "$pg_cluster" start
until pg_isready -q -h 127.0.0.1; do sleep 1; done
su postgres -c "psql -qtAc \"SELECT 1 FROM pg_roles WHERE rolname = 'kingshop'\"" | grep -q 1 \
  || su postgres -c "psql -qc \"CREATE ROLE kingshop LOGIN PASSWORD 'kingshop'\""
su postgres -c "dropdb --if-exists --force kingshop && createdb -O kingshop kingshop"
PGPASSWORD=kingshop psql -h 127.0.0.1 -U kingshop -d kingshop -v ON_ERROR_STOP=1 -q \
  -f "$root/sql/schema.sql" -f "$root/sql/sample.sql"
export KINGSHOP_DB=${KINGSHOP_DB:-"Host=127.0.0.1;Username=kingshop;Password=kingshop;Database=kingshop"}
