#!/usr/bin/env bash
# Stand-in for the Welvarex update feed: serves this folder (info.json, a version newer than the
# built client, with release notes and a Windows package address that is never downloaded here)
# with python3 -m http.server on 127.0.0.1, in the background. `start.sh stop` stops it.
# Environment: WELVAREX_UPDATE_PORT (default 10080). Point the program at it with the
# WELVAREX_UPDATE_FEED line it prints.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
. "$here/../lib.sh"
port="${WELVAREX_UPDATE_PORT:-10080}"
pidfile="/tmp/welvarex-updates-$port.pid"

stop_pid "$pidfile"
if [ "${1:-}" = stop ]; then exit 0; fi
nohup python3 -m http.server "$port" --bind 127.0.0.1 --directory "$here" > "/tmp/welvarex-updates-$port.log" 2>&1 &
echo $! > "$pidfile"
wait_port 50 "$port"
echo "update feed stand-in on http://127.0.0.1:$port/info.json"
echo "WELVAREX_UPDATE_FEED=http://127.0.0.1:$port/info.json"
