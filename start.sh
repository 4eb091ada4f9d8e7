#!/bin/sh
# Builds the site and starts it on 127.0.0.1:$PORT (8080 unless told otherwise): nginx in front of
# fastcgi-mono-server4 serving src/ on $PORT+1 and the WebSocket host stand-in on $PORT+2.
set -e
cd "$(dirname "$0")"
PORT=${PORT:-8080}
dotnet build stubs/WebSocketHost -nologo -v q
pkill -f "fastcgi-mono-server4|WebSocketHost.exe" || true
[ -f /tmp/web-nginx.pid ] && nginx -c /tmp/web-nginx.conf -s quit && sleep 1 || true
fastcgi-mono-server4 /applications=/:"$PWD/src" /socket=tcp:127.0.0.1:$((PORT+1)) > /tmp/web-fastcgi.log 2>&1 &
mono stubs/WebSocketHost/bin/Debug/net48/WebSocketHost.exe $((PORT+2)) > /tmp/web-host.log 2>&1 &
sed "s/8080/$PORT/; s/8081/$((PORT+1))/; s/8082/$((PORT+2))/" stubs/nginx.conf > /tmp/web-nginx.conf
nginx -c /tmp/web-nginx.conf
until curl -sf -o /dev/null http://127.0.0.1:$PORT/; do sleep 1; done
echo "started: http://127.0.0.1:$PORT/"
