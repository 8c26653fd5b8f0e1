#!/usr/bin/env bash
# Starts the in-memory MongoDB stand-in (server.js) in the background on 127.0.0.1:$MONGO_STUB_PORT
# (default 27017) and waits until it accepts connections. Succeeds at once if the port already does.
# Pid file: $MONGO_STUB_PIDFILE (default /tmp/mongo-stub-PORT.pid); log: $MONGO_STUB_LOG (/tmp/mongo-stub-PORT.log).
set -euo pipefail
cd "$(dirname "${BASH_SOURCE[0]}")"
PORT="${MONGO_STUB_PORT:-27017}"
PIDFILE="${MONGO_STUB_PIDFILE:-/tmp/mongo-stub-$PORT.pid}"
LOG="${MONGO_STUB_LOG:-/tmp/mongo-stub-$PORT.log}"

listening() { (exec 3<>"/dev/tcp/127.0.0.1/$PORT") 2>/dev/null; }

if listening; then
  echo "mongo stub: something already listens on 127.0.0.1:$PORT"
  exit 0
fi
if [ ! -d node_modules/bson ] || [ ! -d node_modules/mingo ]; then
  npm ci --no-audit --no-fund >&2
fi
MONGO_STUB_PORT="$PORT" nohup node server.js </dev/null >"$LOG" 2>&1 &
pid=$!
echo "$pid" >"$PIDFILE"
for _ in $(seq 1 100); do   # up to 20 s
  if listening; then
    echo "mongo stub: listening on 127.0.0.1:$PORT (pid $pid, log $LOG)"
    exit 0
  fi
  if ! kill -0 "$pid" 2>/dev/null; then break; fi
  sleep 0.2
done
echo "mongo stub: did not start on 127.0.0.1:$PORT; log follows" >&2
cat "$LOG" >&2 || true
kill "$pid" 2>/dev/null || true
exit 1
