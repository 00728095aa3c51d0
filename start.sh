#!/bin/bash
# Builds the site and serves it on 127.0.0.1, port $1 (or $PORT, or 8080), until stopped:
# nginx in front of fastcgi-mono-server4, which listens on the next port.
set -e
cd "$(dirname "$0")"
port=${1:-${PORT:-8080}}
dotnet build src -nologo -v q
mkdir -p .run
sed -e "s|@RUN@|$PWD/.run|g; s|@PORT@|$port|; s|@SITE@|$PWD/src|; s|@FASTCGI@|$((port + 1))|" nginx.conf > .run/nginx.conf
fastcgi-mono-server4 /applications=/:"$PWD/src" /socket=tcp:127.0.0.1:$((port + 1)) &
trap 'kill $!' EXIT
nginx -p .run -c "$PWD/.run/nginx.conf"
