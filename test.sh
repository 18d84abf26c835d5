#!/usr/bin/env bash
# Builds the solution and runs every test. Starts the stand-ins that the tests need first.
set -euo pipefail
cd "$(dirname "$0")"
bash stubs/mail/start.sh
trap 'bash stubs/mail/start.sh stop' EXIT
bash stubs/FmpxServer/start.sh
trap 'bash stubs/mail/start.sh stop; bash stubs/FmpxServer/start.sh stop' EXIT
dotnet test Welvarex.sln
