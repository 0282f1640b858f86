#!/usr/bin/env bash
# Starts the stand-in push server, runs the example against it (key=value arguments override its
# App.config), then stops the server.
set -euo pipefail
cd "$(dirname "$0")/.."
port=9100
dotnet build Push.slnx -v q -nologo
dotnet run --no-build --project stubs/PushServer -- "$port" > push-server.log 2>&1 &
server=$!
trap 'kill $server 2>/dev/null || true' EXIT
sleep 2
dotnet run --no-build --project example -- port="$port" "$@"
