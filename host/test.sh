#!/usr/bin/env bash
# Builds the solution, starts the server on loopback (host/start.sh), runs the tests against it
# and stops the server again.
set -eu
top=$(cd "$(dirname "$0")/.." && pwd)
cd "$top"

dotnet build FlyComet.slnx

host/start.sh > /tmp/flycomet-server.log 2>&1 &
server=$!
trap 'kill $server; wait $server || :' EXIT
for i in $(seq 60); do
    curl -sf -o /dev/null http://localhost:49999/FlyCometHandler.ashx && break
    sleep 1
done

dotnet test FlyComet.slnx --no-build
