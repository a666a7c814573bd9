#!/usr/bin/env bash
# Starts the MirageApi service under Mono: fastcgi-mono-server4 hosts this folder (bin/ built by
# `dotnet build 043_WebManagementMirageApi/Web.Management.MirageApi.csproj`), nginx serves it on
# http://localhost:8446/MitService.svc. Stops both on exit.
set -euo pipefail
app=$(cd "$(dirname "$0")" && pwd)
run=$(mktemp -d)
cp "$app/nginx.conf" "$run/" && mkdir "$run/tmp"
MONO_IOMAP=all fastcgi-mono-server4 /applications=/:"$app" /socket=tcp:127.0.0.1:9043 &
fcgi=$!
trap 'kill $fcgi 2>/dev/null; rm -rf "$run"' EXIT
nginx -p "$run" -c "$run/nginx.conf"
