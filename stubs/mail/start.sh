#!/bin/sh
# Starts the stand-in for the error-report mail server (server.py; not a real
# mail relay) on 127.0.0.1:2525 with STARTTLS, in the background.
# Makes a self-signed cert for localhost (if missing) and makes Mono trust it
# (cert-sync --user, from ca-certificates-mono; adds it to ~/.config/.mono).
#   start: stubs/mail/start.sh        stop: stubs/mail/start.sh stop
# Env: MAIL_STUB_STATE (cert, pid, log; default /tmp/mail-stub),
#      MAIL_STUB_DIR (where .eml files land; default $MAIL_STUB_STATE/mails),
#      MAIL_STUB_PORT (default 2525).
set -e
here=$(cd "$(dirname "$0")" && pwd)
state=${MAIL_STUB_STATE:-/tmp/mail-stub}
export MAIL_STUB_DIR=${MAIL_STUB_DIR:-$state/mails}
port=${MAIL_STUB_PORT:-2525}
pidfile=$state/server.pid
up() { /usr/bin/python3 -c "import socket; socket.create_connection(('127.0.0.1', $port), 1).close()" 2>/dev/null; }

if [ "$1" = stop ]; then
    [ -f "$pidfile" ] && kill "$(cat "$pidfile")" 2>/dev/null || true
    rm -f "$pidfile"
    exit 0
fi

if up; then echo "port $port already in use (stop it first: $0 stop)" >&2; exit 1; fi
mkdir -p "$state/cert" "$MAIL_STUB_DIR"
export MAIL_STUB_CERT=$state/cert/cert.pem MAIL_STUB_KEY=$state/cert/key.pem
if [ ! -s "$MAIL_STUB_CERT" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost \
        -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" \
        -keyout "$MAIL_STUB_KEY" -out "$MAIL_STUB_CERT" 2>/dev/null
fi
cert-sync --user "$MAIL_STUB_CERT" >/dev/null   # idempotent

/usr/bin/python3 "$here/server.py" "$MAIL_STUB_DIR" >"$state/server.log" 2>&1 &
echo $! >"$pidfile"
for _ in $(seq 100); do
    if up; then
        echo "mail stub up (pid $(cat "$pidfile")), mails -> $MAIL_STUB_DIR"
        exit 0
    fi
    kill -0 "$(cat "$pidfile")" 2>/dev/null || break
    sleep 0.1
done
echo "mail stub failed to start; see $state/server.log" >&2
exit 1
