#!/usr/bin/env bash
# Serves the FlyComet handlers at http://localhost:49999/ : nginx on 127.0.0.1:49999 passes every
# request to fastcgi-mono-server4 on 127.0.0.1:9000, which hosts FlyComet. Runs in the
# foreground; Ctrl-C (or a TERM to this script) stops both. Build first: dotnet build FlyComet.slnx
set -eu
top=$(cd "$(dirname "$0")/.." && pwd)
export MONO_IOMAP=all

nginx -p "$top/" -c "$top/host/nginx.conf"
fastcgi-mono-server4 /applications=/:"$top/FlyComet" /socket=tcp:127.0.0.1:9000 &
trap 'nginx -p "$top/" -c "$top/host/nginx.conf" -s stop; kill $! 2>/dev/null || :' EXIT
trap 'exit 0' INT TERM
wait $!
