#!/usr/bin/env bash
# Starts the viewer in its phone-host stand-in together with the WebServer and relay stand-ins,
# all on 127.0.0.1. Account: demo@example.com / demo. Machines: 123456789 (no password) and
# 987654321 (session password 4321). Phone data (preferences) is kept in ${PHONE_DATA:-/tmp/phonehost}.
set -euo pipefail
cd "$(dirname "$0")/.."
for p in PhoneHost EViewWebServer EViewRelay; do dotnet build "stubs/$p/$p.csproj" -v q -nologo >/dev/null; done
dotnet run --no-build --project stubs/EViewWebServer -- --port 8101 --user demo@example.com:demo >/tmp/eview-webserver.log 2>&1 &
web=$!
trap 'kill $web ${relay:-} 2>/dev/null || true' EXIT
for _ in $(seq 50); do curl -fs http://127.0.0.1:8101/api/v1/health >/dev/null 2>&1 && break; sleep 0.2; done
# The relay reports its machines online to the WebServer, so it starts once the server answers.
dotnet run --no-build --project stubs/EViewRelay -- --port 8102 --machine 123456789 --machine 987654321:4321 --api http://127.0.0.1:8101 < /dev/null >/tmp/eview-relay.log 2>&1 &
relay=$!
sleep 1
EVIEW_API_URL=http://127.0.0.1:8101 EVIEW_RELAY_HOSTS=127.0.0.1 EVIEW_RELAY_PORT=8102 \
  dotnet run --no-build --project stubs/PhoneHost -- "${PHONE_DATA:-/tmp/phonehost}"
