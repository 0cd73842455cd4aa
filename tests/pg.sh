# Sourced by tests/run.sh: starts a throwaway PostgreSQL cluster on a free port of
# 127.0.0.1, with a role that may create databases, and exports
# PGHOST, PGPORT, PGUSER and PGPASSWORD for it; pg_stop removes it. Unless PGHOST is set already:
# then that server is used as it is.
PG_BIN=${PG_BIN:-/usr/lib/postgresql/15/bin}

pg_start() {
  if [ -n "${PGHOST:-}" ]; then PG_OWN=; return 0; fi
  PG_OWN=$(mktemp -d /tmp/agentpg.XXXXXX)
  chown postgres "$PG_OWN"
  local port=5433
  while (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; do port=$((port + 1)); done
  runuser -u postgres -- "$PG_BIN/initdb" -D "$PG_OWN/data" --auth-local=trust --auth-host=scram-sha-256 -E UTF8 >/dev/null
  runuser -u postgres -- "$PG_BIN/pg_ctl" -D "$PG_OWN/data" -l "$PG_OWN/log" -w \
    -o "-p $port -k $PG_OWN -c listen_addresses=127.0.0.1" start >/dev/null
  runuser -u postgres -- "$PG_BIN/psql" -h "$PG_OWN" -p "$port" -d postgres -q \
    -c "CREATE ROLE agent LOGIN CREATEDB PASSWORD 'agent'"
  export PGHOST=127.0.0.1 PGPORT=$port PGUSER=agent PGPASSWORD=agent
}

pg_stop() {
  [ -n "${PG_OWN:-}" ] || return 0
  runuser -u postgres -- "$PG_BIN/pg_ctl" -D "$PG_OWN/data" -m fast -w stop >/dev/null || true
  rm -rf "$PG_OWN"
}
