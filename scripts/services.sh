#!/usr/bin/env bash
# Brings up on loopback, at their default ports, the servers that the tests and the example use.
# Run as root; safe to run twice.
set -euo pipefail
cd "$(dirname "$0")/.."

up() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
wait_for() {
  for _ in $(seq 120); do up "$1" && return; sleep 1; done
  echo "nothing answers on port $1" >&2
  exit 1
}

if ! command -v redis-server >/dev/null || ! command -v rabbitmq-server >/dev/null; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y redis-server rabbitmq-server
fi

up 5432 || pg_ctlcluster 15 main start
up 6379 || redis-server --bind 127.0.0.1 --dir /tmp --daemonize yes
up 5672 || rabbitmq-server -detached
wait_for 5432
su postgres -c "psql -qc \"ALTER USER postgres PASSWORD 'postgres'\""
wait_for 6379
wait_for 5672

# The MongoDB stand-in (stubs/mongo): one server with a user and two databases, one empty.
dotnet build -v q stubs/mongo
up 27017 || setsid nohup dotnet run --no-build --project stubs/mongo -- 27017 app secret orders users >/tmp/mongo-27017.log 2>&1 &
up 27018 || setsid nohup dotnet run --no-build --project stubs/mongo -- 27018 app secret >/tmp/mongo-27018.log 2>&1 &
wait_for 27017
wait_for 27018
