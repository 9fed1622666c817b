#!/usr/bin/env bash
# Builds and runs the library example: serves data/ (with Setup.cs compiled to setup.exe) on
# 127.0.0.1:$PORT, makes a pty pair for the serial port, runs the example under mono.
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

python3 -m http.server --bind 127.0.0.1 "$PORT" --directory "$tmp/www" >"$tmp/http.log" 2>&1 &
pids+=($!)
socat pty,link="$tmp/tty-a",raw,echo=0 pty,link="$tmp/tty-b",raw,echo=0 &
pids+=($!)
sleep 1

run=()
[ -n "${DISPLAY:-}" ] || run=(xvfb-run -a)
# The update folder goes under XDG_CONFIG_HOME (Mono's ApplicationData), here inside $tmp.
env LD_PRELOAD="$repo/stubs/bin/libserialshim.so" MONO_IOMAP=all XDG_CONFIG_HOME="$tmp/config" \
    "${run[@]}" mono "$here/bin/Debug/net48/LibraryExample.exe" \
    "http://127.0.0.1:$PORT/info.xml" "http://127.0.0.1:$PORT/info.json" "$here/data/board.hex" "$tmp/tty-a"
