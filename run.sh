#!/usr/bin/env bash
# Starts what the project needs on this machine: a throwaway PostgreSQL cluster with db/schema.sql
# loaded, and the stand-in for Brevo's API (stubs/BrevoApi). Usage: ./run.sh start|stop|test|example ARGS
set -euo pipefail
cd "$(dirname "$0")"
RUN=$PWD/.run PGPORT=55432 BREVO_PORT=55480
export MES_CONNECTION="Host=127.0.0.1;Port=$PGPORT;Username=postgres;Database=mes"
export BREVO_BASE_PATH=http://127.0.0.1:$BREVO_PORT/v3 BREVO_API_KEY=local-brevo-key BREVO_OUTBOX=$RUN/outbox

pg() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$PGBIN/$@"; else "$PGBIN/$@"; fi; }
sql() { "$PGBIN/psql" -h 127.0.0.1 -p $PGPORT -U postgres -q -v ON_ERROR_STOP=1 "$@"; }
load() { sql -c "DROP DATABASE IF EXISTS $1" -c "CREATE DATABASE $1" && sql -d "$1" -f db/schema.sql; }

if ! ls /usr/lib/postgresql/*/bin/initdb >/dev/null 2>&1; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
fi
PGBIN=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -1)

start() {
  if [ ! -d "$RUN/pg" ]; then
    mkdir -p "$RUN/pg" && chown "$(id -u postgres)" "$RUN/pg" 2>/dev/null || true
    pg initdb -D "$RUN/pg" -U postgres -A trust >/dev/null
    printf "port = $PGPORT\nlisten_addresses = '127.0.0.1'\nunix_socket_directories = ''\n" >>"$RUN/pg/postgresql.conf"
    fresh=1
  fi
  pg pg_ctl -D "$RUN/pg" status >/dev/null || pg pg_ctl -D "$RUN/pg" -l "$RUN/pg/server.log" -w start >/dev/null
  [ -z "${fresh:-}" ] || load mes
  if ! { [ -f "$RUN/brevo.pid" ] && kill -0 "$(cat "$RUN/brevo.pid")" 2>/dev/null; }; then
    dotnet build stubs/BrevoApi -o "$RUN/brevo" -v q -nologo >/dev/null
    nohup dotnet "$RUN/brevo/BrevoApi.dll" $BREVO_PORT "$BREVO_API_KEY" "$BREVO_OUTBOX" >"$RUN/brevo.log" 2>&1 &
    echo $! >"$RUN/brevo.pid"
    for _ in $(seq 50); do (echo >/dev/tcp/127.0.0.1/$BREVO_PORT) 2>/dev/null && break; sleep 0.2; done
  fi
}

stop() {
  [ -d "$RUN/pg" ] && pg pg_ctl -D "$RUN/pg" status >/dev/null && pg pg_ctl -D "$RUN/pg" -m fast -w stop >/dev/null
  [ -f "$RUN/brevo.pid" ] && kill "$(cat "$RUN/brevo.pid")" 2>/dev/null; rm -f "$RUN/brevo.pid"
}

case "${1:-}" in
  start) start ;;
  stop) stop ;;
  test)
    start; trap stop EXIT
    load mes_test
    MES_CONNECTION=${MES_CONNECTION/Database=mes/Database=mes_test} dotnet test tests ;;
  example) start; shift; dotnet run --project example -- "$@" ;;
  *) echo "usage: $0 start|stop|test|example ARGS" >&2; exit 2 ;;
esac
