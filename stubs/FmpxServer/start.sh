#!/usr/bin/env bash
# Stand-in for the FMPX server (the vendor's own server, which can't be had): makes a self-signed
# certificate for localhost with openssl, puts it into the system trust store, builds the server of
# this folder and starts it in the background. `start.sh stop` stops it.
# Environment: WELVAREX_FMPX_PORT (default 8443), WELVAREX_FMPX_ROOT (default /tmp/welvarex-fmpx:
# certificate, log, the running copy, and the control file "paid" that only tests write: a login
# listed there has an active subscription, an order or registration id listed there is paid).
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
. "$here/../lib.sh"
root="${WELVAREX_FMPX_ROOT:-/tmp/welvarex-fmpx}"
port="${WELVAREX_FMPX_PORT:-8443}"

stop_pid "$root/server.pid"
if [ "${1:-}" = stop ]; then exit 0; fi
mkdir -p "$root" /usr/local/share/ca-certificates
rm -f "$root/paid"

if [ ! -s "$root/cert.pem" ] || [ ! -s "$root/key.pem" ]; then
  openssl req -x509 -newkey ec -pkeyopt ec_paramgen_curve:prime256v1 -nodes -days 3650 \
    -subj "/CN=localhost" -addext "subjectAltName=DNS:localhost,IP:127.0.0.1,IP:::1" \
    -keyout "$root/key.pem" -out "$root/cert.pem" 2>/dev/null
fi
# One trusted file per root, so stand-ins with other roots (side by side) keep their certificates trusted.
trusted="/usr/local/share/ca-certificates/welvarex-fmpx-$(printf %s "$root" | md5sum | cut -c1-8).crt"
if ! cmp -s "$root/cert.pem" "$trusted"; then
  cp "$root/cert.pem" "$trusted"
  update-ca-certificates >/dev/null 2>&1
fi

# Runs from a copy, so a later build of the solution never rewrites the files of the running server.
dotnet build "$here/FmpxServer.csproj" -v quiet -nologo > "$root/build.log" || { cat "$root/build.log"; exit 1; }
rm -rf "$root/run" && cp -r "$here/bin/Debug/net10.0" "$root/run"
WELVAREX_FMPX_PORT="$port" WELVAREX_FMPX_ROOT="$root" \
  nohup dotnet "$root/run/FmpxServer.dll" "$here/users.json" > "$root/server.log" 2>&1 &
echo $! > "$root/server.pid"
wait_port 100 "$port"
kill -0 "$(cat "$root/server.pid")" 2>/dev/null || { cat "$root/server.log"; exit 1; }
echo "FMPX stand-in on localhost:$port (TLS, certificate in the system trust store); log $root/server.log"
echo "users: carol@, dave@, erin@, frank@welvarex.test (password: secret)"
