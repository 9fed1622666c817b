#!/usr/bin/env bash
# Builds and runs the library example: serves data/ (with Setup.cs compiled to setup.exe) over HTTPS
# on 127.0.0.1:$PORT with a throwaway self-signed certificate, which only the example's run trusts
# (its Mono user store, under XDG_CONFIG_HOME), makes a pty pair for the serial port, runs the
# example under mono.
# The info files name the setup at 127.0.0.1:15042: change them with PORT.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
repo=$(cd "$here/../.." && pwd)
PORT=${PORT:-15042}
tmp=$(mktemp -d /tmp/lm-example.XXXXXX)
pids=()
cleanup() { for p in "${pids[@]}"; do kill "$p" 2>/dev/null || true; done; rm -rf "$tmp"; }
trap cleanup EXIT

dotnet build -nologo -v q "$here/LibraryExample.csproj" >/dev/null
cp -r "$here/data" "$tmp/www"
mcs -nologo -out:"$tmp/www/setup.exe" "$tmp/www/Setup.cs"

openssl req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=127.0.0.1 -addext subjectAltName=IP:127.0.0.1 \
    -keyout "$tmp/key.pem" -out "$tmp/cert.pem" 2>/dev/null
XDG_CONFIG_HOME="$tmp/config" cert-sync --quiet --user "$tmp/cert.pem" >/dev/null
python3 -c '
import functools, http.server, ssl, sys
port, root, cert, key = sys.argv[1:]
server = http.server.ThreadingHTTPServer(("127.0.0.1", int(port)), functools.partial(http.server.SimpleHTTPRequestHandler, directory=root))
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
' "$PORT" "$tmp/www" "$tmp/cert.pem" "$tmp/key.pem" >"$tmp/http.log" 2>&1 &
pids+=($!)
socat pty,link="$tmp/tty-a",raw,echo=0 pty,link="$tmp/tty-b",raw,echo=0 &
pids+=($!)
sleep 1

run=()
[ -n "${DISPLAY:-}" ] || run=(xvfb-run -a)
# The update folder and Mono's user certificate store (trusting the certificate above) go under
# XDG_CONFIG_HOME (Mono's ApplicationData), here inside $tmp.
env LD_PRELOAD="$repo/stubs/bin/libserialshim.so" MONO_IOMAP=all XDG_CONFIG_HOME="$tmp/config" \
    "${run[@]}" mono "$here/bin/Debug/net48/LibraryExample.exe" \
    "https://127.0.0.1:$PORT/info.xml" "https://127.0.0.1:$PORT/info.json" "$here/data/board.hex" "$tmp/tty-a"
