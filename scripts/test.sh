#!/bin/bash
# Installs what is missing, builds, starts MariaDB and the site, runs every test, then stops the site.
set -e
root="$(cd "$(dirname "$0")/.." && pwd)"
"$root/scripts/install.sh"
dotnet build "$root/src/AmsServer.csproj" -nologo -v q
"$root/scripts/start.sh"
set +e
AMS_URL="http://127.0.0.1:${AMS_PORT:-8080}/" dotnet test "$root/tests/AmsServer.Tests/AmsServer.Tests.csproj" -nologo
rc=$?
"$root/scripts/stop.sh"
exit $rc
