#!/usr/bin/env bash
# Starts the stand-in push server and the stand-in SQL Server (with 002_PushDirector/schema.sql, in
# metrics.db), runs the example against them (key=value arguments override its App.config), then
# stops both.
set -euo pipefail
cd "$(dirname "$0")/.."
port=9100
dotnet build Push.slnx -v q -nologo
dotnet stubs/PushServer/bin/Debug/net10.0/PushServer.dll "$port" > push-server.log 2>&1 &
server=$!
rm -f metrics.db
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll 14330 metrics.db 002_PushDirector/schema.sql > sql-server.log 2>&1 &
sql=$!
trap 'kill $server $sql 2>/dev/null || true' EXIT
sleep 2
dotnet run --no-build --project example -- port="$port" "$@"
