#!/usr/bin/env bash
# Starts the PostgreSQL server that the SQL Server stand-in (stubs/SqlServerStandIn) hands its SQL
# to, with the saved server's login from src/Data.xml (CREATEDB) and a database master whose view
# master.sysdatabases lists this server's databases. Idempotent; run as root.
set -euo pipefail
cd "$(dirname "$0")/.."
if ! ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
fi
version=$(ls /usr/lib/postgresql | sort -V | tail -1)
[ -d "/etc/postgresql/$version/main" ] || pg_createcluster "$version" main >/dev/null
# A server left over from an earlier run may still be going down (or be stopped) when this starts:
# wait for one that accepts connections, start the cluster whenever none is running, and stop a
# running one that has not answered for 20 seconds.
for i in $(seq 60); do
  pg_isready -q && break
  if ! pg_ctlcluster "$version" main status >/dev/null 2>&1; then
    pg_ctlcluster "$version" main start || true
  elif [ "$i" = 20 ]; then
    pg_ctlcluster "$version" main stop -m immediate || true
  fi
  sleep 1
done
pg_isready || { tail -n 20 "/var/log/postgresql/postgresql-$version-main.log"; exit 1; }

user=$(sed -n 's#.*<Id>\(.*\)</Id>.*#\1#p' src/Data.xml | head -1)
password=$(sed -n 's#.*<Pwd>\(.*\)</Pwd>.*#\1#p' src/Data.xml | head -1)
sql() { PGOPTIONS="-c client_min_messages=warning" runuser -u postgres -- psql -qtAX -v ON_ERROR_STOP=1 -v user="$user" -v password="$password" "$@"; }

sql <<'SQL'
SELECT format('CREATE ROLE %I LOGIN CREATEDB', :'user') WHERE NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = :'user') \gexec
ALTER ROLE :"user" PASSWORD :'password';
SELECT 'CREATE DATABASE master' WHERE NOT EXISTS (SELECT 1 FROM pg_database WHERE datname = 'master') \gexec
SQL
sql -d master <<'SQL'
CREATE SCHEMA IF NOT EXISTS master;
CREATE OR REPLACE VIEW master.sysdatabases AS SELECT datname AS name FROM pg_database WHERE NOT datistemplate;
GRANT USAGE ON SCHEMA master TO PUBLIC;
GRANT SELECT ON master.sysdatabases TO PUBLIC;
SQL
