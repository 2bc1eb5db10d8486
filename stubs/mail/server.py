#!/usr/bin/python3
# Stand-in for the mail server the program sends its error report to.
# NOT a real mail relay: it accepts any login, never forwards anything, and
# only writes each received message to <maildir>/<time_ns>-<n>.eml (raw, with
# X-Stub-* envelope headers on top) plus <time_ns>-<n>.body.txt (decoded text
# body; written before the .eml appears) for tests to read.
#
# Usage: /usr/bin/python3 server.py [MAILDIR]   (Debian's python3-aiosmtpd)
# Env:   MAIL_STUB_DIR (if no arg), MAIL_STUB_CERT / MAIL_STUB_KEY (PEM files;
#        STARTTLS is offered only when given), MAIL_STUB_HOST (127.0.0.1),
#        MAIL_STUB_PORT (2525). Stops on SIGTERM / SIGINT.
import asyncio, email, email.policy, itertools, logging, os, signal, ssl, sys, time, warnings
from aiosmtpd.smtp import SMTP, AuthResult

maildir = sys.argv[1] if len(sys.argv) > 1 else os.environ.get("MAIL_STUB_DIR")
if not maildir:
    sys.exit("usage: server.py MAILDIR  (or set MAIL_STUB_DIR)")
os.makedirs(maildir, exist_ok=True)
host = os.environ.get("MAIL_STUB_HOST", "127.0.0.1")
port = int(os.environ.get("MAIL_STUB_PORT", "2525"))
counter = itertools.count(1)
warnings.simplefilter("ignore", DeprecationWarning)  # TLSv1 is deprecated, but needed
logging.getLogger("mail.log").addFilter(lambda r: "login_data" not in r.getMessage())  # aiosmtpd-internal noise


class Handler:
    async def handle_DATA(self, server, session, envelope):
        base = os.path.join(maildir, "%d-%04d" % (time.time_ns(), next(counter)))
        tls_ver = (session.ssl or {}).get("ssl_object")
        tls_ver = tls_ver.version() if tls_ver else "none"
        login = getattr(session.auth_data, "login", b"") or b""
        head = "X-Stub-Mail-From: %s\r\nX-Stub-Rcpt-To: %s\r\nX-Stub-Login: %s\r\nX-Stub-TLS: %s\r\n" % (
            envelope.mail_from, ", ".join(envelope.rcpt_tos), login.decode(errors="replace"), tls_ver)
        msg = email.message_from_bytes(envelope.original_content, policy=email.policy.default)
        texts = [p.get_content() for p in msg.walk() if p.get_content_maintype() == "text"]
        with open(base + ".body.txt", "w", encoding="utf-8") as f:  # decoded text body
            f.write("\n".join(texts))
        with open(base + ".eml.tmp", "wb") as f:  # raw mail; rename => never seen half-written
            f.write(head.encode() + envelope.original_content)
        os.rename(base + ".eml.tmp", base + ".eml")
        print("stored", base + ".eml", "(TLS: %s)" % tls_ver, flush=True)
        return "250 OK stored"


def accept_any_login(server, session, envelope, mechanism, auth_data):
    print("login accepted:", mechanism, getattr(auth_data, "login", b"").decode(), flush=True)
    return AuthResult(success=True, auth_data=auth_data)


tls = None
cert, key = os.environ.get("MAIL_STUB_CERT"), os.environ.get("MAIL_STUB_KEY")
if cert:
    tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    # Mono's SmtpClient asks for SslProtocols.Default (SSL3|TLS 1.0), so allow
    # TLS 1.0; OpenSSL 3 only does TLS 1.0 (SHA1 signatures) at SECLEVEL=0.
    tls.minimum_version = ssl.TLSVersion.TLSv1
    tls.set_ciphers("DEFAULT:@SECLEVEL=0")
    tls.load_cert_chain(cert, key or None)


async def main():
    loop = asyncio.get_running_loop()
    stop = loop.create_future()
    for sig in (signal.SIGTERM, signal.SIGINT):
        loop.add_signal_handler(sig, lambda: stop.done() or stop.set_result(None))
    srv = await loop.create_server(
        lambda: SMTP(Handler(), hostname="localhost", tls_context=tls,
                     authenticator=accept_any_login, auth_require_tls=tls is not None),
        host, port)
    print("mail stub listening on %s:%d, mails -> %s" % (host, port, maildir), flush=True)
    await stop
    srv.close()
    await srv.wait_closed()


asyncio.run(main())
