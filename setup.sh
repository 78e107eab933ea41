#!/usr/bin/env bash
# Shared set-up of test.sh and start.sh: installs what is missing, starts PostgreSQL on 127.0.0.1 with the
# role, database and ODBC DSN "Lanlara", builds the solution and the native stand-ins. Idempotent.
set -euo pipefail
cd "$(dirname "$0")"
export DEBIAN_FRONTEND=noninteractive
PKGS="mono-complete xvfb xauth postgresql unixodbc odbc-postgresql gcc libssl-dev"
missing=""
for p in $PKGS; do dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"; done
if [ -n "$missing" ]; then
  apt-get update -qq
  apt-get install -y -qq $missing >/dev/null
fi

# PostgreSQL on 127.0.0.1 only
PGVER=$(ls /etc/postgresql | sort -n | tail -1)
PGCONF=/etc/postgresql/$PGVER/main/postgresql.conf
grep -q "^listen_addresses = '127.0.0.1'" "$PGCONF" || echo "listen_addresses = '127.0.0.1'" >> "$PGCONF"
pg_ctlcluster "$PGVER" main status >/dev/null 2>&1 || pg_ctlcluster "$PGVER" main start
for i in $(seq 1 30); do pg_isready -h 127.0.0.1 -q && break; sleep 1; done
psql_su() { su postgres -c "psql -v ON_ERROR_STOP=1 -qAt $*"; }
[ "$(psql_su "-c \"SELECT 1 FROM pg_roles WHERE rolname='lanlara'\"")" = 1 ] ||
  psql_su "-c \"CREATE ROLE lanlara LOGIN SUPERUSER PASSWORD 'lanlara'\""
[ "$(psql_su "-c \"SELECT 1 FROM pg_database WHERE datname='lanlara'\"")" = 1 ] ||
  psql_su "-c \"CREATE DATABASE lanlara OWNER lanlara\""

# ODBC DSN "Lanlara"
DRIVER=$(find /usr/lib -name psqlodbcw.so | head -1)
cat > /etc/odbc.ini <<INI
[Lanlara]
Driver=$DRIVER
Servername=127.0.0.1
Port=5432
Database=lanlara
Username=lanlara
Password=lanlara
INI

# Mono's file dialogs open in the folder last used, and in the desktop folder when that one is gone
mkdir -p "$HOME/Desktop"

# Native stand-ins, then the solution
if ls stubs/native/*.c >/dev/null 2>&1; then
  for c in stubs/native/*.c; do
    gcc -shared -fPIC -O2 -o "stubs/native/lib$(basename "$c" .c).so" "$c" -lcrypto
  done
fi
dotnet build Lanlara.sln -nologo -v q -clp:ErrorsOnly
