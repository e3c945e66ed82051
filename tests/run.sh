#!/usr/bin/env bash
# The project's one test command: starts throwaway PostgreSQL and MariaDB servers on 127.0.0.1
# (installing Debian's packages where missing), runs the tests with their ports, then stops them.
set -euo pipefail
cd "$(dirname "$0")"
sudo=$([ "$(id -u)" = 0 ] || echo sudo)
missing=()
ls /usr/lib/postgresql/*/bin/initdb >/dev/null 2>&1 || missing+=(postgresql)
command -v mariadbd >/dev/null || missing+=(mariadb-server)
if [ ${#missing[@]} -gt 0 ]; then
  $sudo env DEBIAN_FRONTEND=noninteractive apt-get update -qq
  $sudo env DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
fi
pgbin=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)
free_port() { local p; while p=$((20000 + RANDOM % 20000)); (: </dev/tcp/127.0.0.1/$p) 2>/dev/null; do :; done; echo "$p"; }
work=$(mktemp -d)
chmod 755 "$work"
stop() {
  $sudo runuser -u postgres -- "$pgbin/pg_ctl" -D "$work/pg" -m fast stop >/dev/null 2>&1 || true
  [ -f "$work/my.pid" ] && $sudo kill "$(cat "$work/my.pid")" 2>/dev/null || true
  sleep 1; $sudo rm -rf "$work"
}
trap stop EXIT

export SQLCLIENT_TEST_PG_PORT=$(free_port)
mkdir "$work/pg" && $sudo chown postgres "$work/pg"
$sudo runuser -u postgres -- "$pgbin/initdb" -D "$work/pg" -U postgres --auth-local=trust --auth-host=scram-sha-256 >/dev/null
$sudo runuser -u postgres -- "$pgbin/pg_ctl" -D "$work/pg" -l "$work/pg/server.log" -w \
  -o "-h 127.0.0.1 -p $SQLCLIENT_TEST_PG_PORT -k $work/pg" start >/dev/null
$sudo runuser -u postgres -- "$pgbin/psql" -q -h "$work/pg" -p "$SQLCLIENT_TEST_PG_PORT" -U postgres \
  -c "CREATE USER tester PASSWORD 'tester-pw'" -c "CREATE DATABASE app OWNER tester"

export SQLCLIENT_TEST_MARIADB_PORT=$(free_port)
$sudo mariadb-install-db --no-defaults --user=root --datadir="$work/my" >/dev/null
$sudo mariadbd --no-defaults --user=root --datadir="$work/my" --socket="$work/my.sock" --pid-file="$work/my.pid" \
  --bind-address=127.0.0.1 --port="$SQLCLIENT_TEST_MARIADB_PORT" >"$work/my.log" 2>&1 &
for _ in $(seq 60); do $sudo mariadb-admin --no-defaults -S "$work/my.sock" -u root ping >/dev/null 2>&1 && break; sleep 1; done
$sudo mariadb --no-defaults -S "$work/my.sock" -u root -e "CREATE DATABASE app;
  CREATE USER 'tester'@'%' IDENTIFIED BY 'tester-pw'; CREATE USER 'tester'@'localhost' IDENTIFIED BY 'tester-pw';
  GRANT ALL ON app.* TO 'tester'@'%'; GRANT ALL ON app.* TO 'tester'@'localhost';"

dotnet test "$@"
