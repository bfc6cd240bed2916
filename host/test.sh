#!/usr/bin/env bash
# Builds the solution, starts the broker (host/broker.sh) and the server (host/start.sh) on
# loopback, runs the tests against them and stops again what it started.
set -eu
top=$(cd "$(dirname "$0")/.." && pwd)
cd "$top"

dotnet build FlyComet.slnx

(exec 3<>/dev/tcp/127.0.0.1/61613) 2>/dev/null && broker=running || broker=stopped
host/broker.sh
host/start.sh > /tmp/flycomet-server.log 2>&1 &
server=$!
trap 'kill $server; wait $server || :; [ $broker = running ] || /etc/init.d/activemq stop' EXIT
for i in $(seq 60); do
    curl -sf -o /dev/null http://localhost:49999/FlyCometHandler.ashx && break
    sleep 1
done

dotnet test FlyComet.slnx --no-build
