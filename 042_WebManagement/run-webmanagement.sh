#!/usr/bin/env bash
# Starts the management web app under Mono: fastcgi-mono-server4 hosts this folder (bin/ built by
# `dotnet build 042_WebManagement/Web.Management.csproj`), nginx serves it over TLS on
# https://localhost:8445/ with a self-signed certificate made for the run. Stops both on exit.
set -euo pipefail
app=$(cd "$(dirname "$0")" && pwd)
run=$(mktemp -d)
openssl req -x509 -newkey rsa:2048 -nodes -subj /CN=localhost -days 30 -keyout "$run/web.key" -out "$run/web.crt" 2>/dev/null
cp "$app/nginx.conf" "$run/" && mkdir "$run/tmp"
MONO_IOMAP=all fastcgi-mono-server4 /applications=/:"$app" /socket=tcp:127.0.0.1:9042 &
fcgi=$!
trap 'kill $fcgi 2>/dev/null; rm -rf "$run"' EXIT
nginx -p "$run" -c "$run/nginx.conf"
