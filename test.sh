#!/usr/bin/env bash
# Builds the solution and runs every test. Starts the stand-ins that the tests need first.
set -euo pipefail
cd "$(dirname "$0")"
dotnet test Welvarex.sln
