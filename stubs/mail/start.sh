#!/usr/bin/env bash
# Starts the mail stand-ins: Debian's dovecot-imapd (IMAP) and a python3-aiosmtpd script (SMTP),
# both on 127.0.0.1, with mailboxes under a scratch folder. `start.sh stop` stops them.
# Environment: WELVAREX_MAIL_ROOT (default /tmp/welvarex-mail), WELVAREX_IMAP_PORT (10143),
# WELVAREX_SMTP_PORT (10025). Users (password "secret"): alice@example.test, bob@example.test.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
. "$here/../lib.sh"
root="${WELVAREX_MAIL_ROOT:-/tmp/welvarex-mail}"
imap_port="${WELVAREX_IMAP_PORT:-10143}"
smtp_port="${WELVAREX_SMTP_PORT:-10025}"

stop() {
  stop_pid "$root/smtp.pid"
  # Dovecot refuses to start while the old master runs, so its exit is awaited.
  [ -f "$root/run/master.pid" ] && pid=$(cat "$root/run/master.pid") && kill "$pid" 2>/dev/null \
    && while kill -0 "$pid" 2>/dev/null; do sleep 0.1; done || true
}
if [ "${1:-}" = stop ]; then stop; exit 0; fi
stop
sleep 0.5

uid=$(id -u mail) gid=$(id -g mail)
mkdir -p "$root/run" "$root/state" "$root/mail"
: > "$root/users"
for user in alice bob; do
  echo "$user@example.test:{PLAIN}secret:$uid:$gid::$root/mail/example.test/$user::" >> "$root/users"
  mkdir -p "$root/mail/example.test/$user"
done
chown -R mail:mail "$root/mail"
chmod 755 "$root" "$root/mail"
sed -e "s|@ROOT@|$root|g" -e "s|@IMAP_PORT@|$imap_port|g" "$here/dovecot.conf" > "$root/dovecot.conf"
dovecot -c "$root/dovecot.conf"
nohup /usr/bin/python3 "$here/smtp_server.py" "$root" "$smtp_port" > "$root/smtp.log" 2>&1 &
echo $! > "$root/smtp.pid"
wait_port 50 "$imap_port" "$smtp_port"
echo "IMAP stand-in on 127.0.0.1:$imap_port, SMTP stand-in on 127.0.0.1:$smtp_port"
echo "users: alice@example.test, bob@example.test (password: secret); mail under $root"
