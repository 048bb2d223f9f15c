#!/usr/bin/env bash
# Builds everything, starts the Microsoft 365 stand-in on 127.0.0.1, points the library at it,
# runs the tests and stops the server. Exits with the tests' status.
set -u
cd "$(dirname "$0")/.."
PORT="${O365_PORT:-5391}"
BASE="http://127.0.0.1:$PORT"

dotnet build MigrationEngine.slnx -nologo -v q || exit 1

export O365_TEST_TENANT="test-tenant"
export O365_TEST_CLIENT_ID="test-client"
export O365_TEST_SECRET="test-secret"
export O365_TEST_USERS="alice@contoso.test,bob@contoso.test,carol@contoso.test"
export O365_GRAPH_URL="$BASE"
export O365_LOGIN_URL="$BASE"
export O365_EWS_URL="$BASE/EWS/Exchange.asmx"
export O365_PROBE_URL="$BASE/generate_204"

dotnet stubs/O365StandIn/bin/Debug/net10.0/O365StandIn.dll --urls "$BASE" \
  --tenant "$O365_TEST_TENANT" --client-id "$O365_TEST_CLIENT_ID" --client-secret "$O365_TEST_SECRET" \
  --users "$O365_TEST_USERS" --max-page-size 5 > /tmp/o365standin.log 2>&1 &
SERVER=$!
trap 'kill $SERVER 2>/dev/null' EXIT
for _ in $(seq 1 60); do
  curl -s -o /dev/null -w '%{http_code}' "$O365_PROBE_URL" 2>/dev/null | grep -q 204 && break
  sleep 0.5
done

dotnet test tests/Tests.csproj --no-build -nologo "$@"
