#!/usr/bin/python3
"""Stand-in SMTP server for Welvarex tests and tries (Debian's python3-aiosmtpd).

Listens on 127.0.0.1, allows AUTH PLAIN/LOGIN without TLS (loopback only), checks the login
against the same users file as the IMAP stand-in, and delivers each accepted message into the
Maildir INBOX of every local recipient, so IMAP sync sees what was sent. Other recipients are
accepted and dropped. Usage: smtp_server.py ROOT PORT
"""
import os
import socket
import sys
import time

from aiosmtpd.controller import Controller
from aiosmtpd.smtp import AuthResult, LoginPassword

ROOT, PORT = sys.argv[1], int(sys.argv[2])


def users():
    """login -> (password, uid, gid) from the passwd-file the IMAP stand-in reads."""
    result = {}
    with open(os.path.join(ROOT, "users")) as f:
        for line in f:
            parts = line.strip().split(":")
            if len(parts) >= 4:
                result[parts[0].lower()] = (parts[1].removeprefix("{PLAIN}"), int(parts[2]), int(parts[3]))
    return result


def authenticate(server, session, envelope, mechanism, auth_data):
    if isinstance(auth_data, LoginPassword):
        known = users().get(auth_data.login.decode().lower())
        if known and known[0] == auth_data.password.decode():
            return AuthResult(success=True)
    return AuthResult(success=False, handled=False)


class Deliver:
    async def handle_RCPT(self, server, session, envelope, address, rcpt_options):
        envelope.rcpt_tos.append(address)
        return "250 OK"

    async def handle_DATA(self, server, session, envelope):
        known = users()
        for rcpt in envelope.rcpt_tos:
            user = known.get(rcpt.lower())
            if user is None:
                print(f"dropped message for non-local {rcpt}", flush=True)
                continue
            local, domain = rcpt.lower().split("@", 1)
            box = os.path.join(ROOT, "mail", domain, local)
            name = f"{time.time():.6f}.{os.getpid()}_{os.urandom(4).hex()}.{socket.gethostname()}"
            for sub in ("tmp", "new", "cur"):
                os.makedirs(os.path.join(box, sub), exist_ok=True)
                os.chown(os.path.join(box, sub), user[1], user[2])
            os.chown(box, user[1], user[2])
            tmp = os.path.join(box, "tmp", name)
            with open(tmp, "wb") as f:
                f.write(envelope.original_content.replace(b"\r\n", b"\n"))
            os.chown(tmp, user[1], user[2])
            os.rename(tmp, os.path.join(box, "new", name))
            print(f"delivered to {rcpt}", flush=True)
        return "250 Message accepted"


controller = Controller(Deliver(), hostname="127.0.0.1", port=PORT, authenticator=authenticate,
                        auth_required=True, auth_require_tls=False)
controller.start()
print(f"SMTP stand-in on 127.0.0.1:{PORT}", flush=True)
try:
    while True:
        time.sleep(3600)
except KeyboardInterrupt:
    controller.stop()
