#!/usr/bin/env bash
# Starts PostgreSQL with App.config's database and the schema, and the BM stand-in.
set -e
cd "$(dirname "$0")/.."
setting() { sed -n "s/.*key=\"$1\" value=\"\([^\"]*\)\".*/\1/p" src/App.config; }
database=$(setting DatabaseName) user=$(setting UserId) password=$(setting Password)
as_postgres() { runuser -u postgres -- psql -qtAX -c "$1"; }
pg_isready -q || { rm -f /var/run/postgresql/.s.PGSQL.5432.lock; service postgresql start; }
[ "$(as_postgres "SELECT 1 FROM pg_roles WHERE rolname = '$user'")" = 1 ] || as_postgres "CREATE ROLE \"$user\" LOGIN PASSWORD '$password'"
[ "$(as_postgres "SELECT 1 FROM pg_database WHERE datname = '$database'")" = 1 ] || as_postgres "CREATE DATABASE \"$database\" OWNER \"$user\""
PGPASSWORD=$password PGOPTIONS="-c client_min_messages=warning" psql -qX -v ON_ERROR_STOP=1 -h localhost -U "$user" -d "$database" -f src/Database/schema.sql
curl -s -o /dev/null http://127.0.0.1:8740/ || setsid -f python3 -m http.server 8740 --bind 127.0.0.1 --directory stubs/bm > /tmp/bm-stand-in.log 2>&1 < /dev/null
sleep 1
