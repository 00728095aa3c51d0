#!/bin/bash
# Builds and starts the site on port $PORT (or 8080), runs the tests against it, then stops it.
cd "$(dirname "$0")"
port=${PORT:-8080}
mkdir -p .run
setsid ./start.sh "$port" > .run/site.log 2>&1 &
site=$!
for i in $(seq 300); do
    curl -s -o /dev/null -f "http://127.0.0.1:$port/Account/Login" && break
    sleep 1
done
SITE_URL="http://127.0.0.1:$port/" dotnet test tests
result=$?
kill -- -$site
exit $result
