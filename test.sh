#!/usr/bin/env bash
# Restores, builds and runs every test of the solution from a clean checkout. The PostgreSQL tests
# need a real server: it is installed from Debian's packages when missing, started on this machine
# and given the test role; if it cannot start, those tests fail rather than being skipped.
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v pg_lsclusters >/dev/null; then
  apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q postgresql
fi
version=$(ls /usr/lib/postgresql | sort -n | tail -n 1)
pg_lsclusters -h | grep -q "^$version main" || pg_createcluster "$version" main
pg_ctlcluster "$version" main start 2>/dev/null || pg_ctlcluster "$version" main status >/dev/null
runuser -u postgres -- psql -q -v ON_ERROR_STOP=1 -c "DO \$\$ BEGIN
  IF NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'legaldesk_test') THEN
    CREATE ROLE legaldesk_test LOGIN CREATEDB PASSWORD 'legaldesk-test-password';
  END IF; END \$\$;"
dotnet build LegalDesk.sln
dotnet test LegalDesk.sln --no-build
