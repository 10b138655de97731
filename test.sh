#!/usr/bin/env bash
# Builds and runs every test. The Redis test needs a server at CHANGESBUS_REDIS (127.0.0.1:6379 when
# unset); when that is unset and nothing answers there, Debian's redis-server is started there.
set -euo pipefail
cd "$(dirname "$0")"
if [ -z "${CHANGESBUS_REDIS:-}" ] && ! redis-cli -h 127.0.0.1 -p 6379 ping >/dev/null 2>&1; then
  redis-server --bind 127.0.0.1 --port 6379 --save '' --appendonly no --daemonize yes
  for _ in $(seq 50); do redis-cli -h 127.0.0.1 -p 6379 ping >/dev/null 2>&1 && break; sleep 0.1; done
fi
dotnet test
