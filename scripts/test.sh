#!/usr/bin/env bash
# The one test command: builds everything, starts MariaDB and the stand-ins, runs every test
# (net10.0 and, under Mono, net48) with an X display, then stops what it started.
set -u
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
cd "$ROOT"
dotnet build BackEnd.sln || exit 1
scripts/services.sh start || { scripts/services.sh stop; exit 1; }
xvfb-run -a dotnet test BackEnd.sln --no-build
rc=$?
scripts/services.sh stop
exit $rc
