#!/usr/bin/env bash
# bash run.sh test    installs what is missing, builds everything and runs all tests under Xvfb
# bash run.sh start   starts the device stand-ins and the console (on $DISPLAY, else under Xvfb)
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
cd "$here"

install() {
    local missing=""
    command -v mono >/dev/null && command -v mcs >/dev/null || missing="$missing mono-devel"
    command -v Xvfb >/dev/null || missing="$missing xvfb"
    command -v xauth >/dev/null || missing="$missing xauth"
    command -v socat >/dev/null || missing="$missing socat"
    command -v make >/dev/null && command -v gcc >/dev/null || missing="$missing make gcc"
    if [ -n "$missing" ]; then
        apt-get update -qq
        DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
    fi
    dotnet restore Bmars3.slnx -v q
}

# Mono opens the stand-in ptys through the serial shim; kernel32's recovery calls come from its stand-in.
preload="$here/stubs/bin/libserialshim.so $here/stubs/bin/libkernel32.so"
export MONO_IOMAP=all

case "${1:-}" in
test)
    install
    dotnet build Bmars3.slnx -v q --no-restore
    LD_PRELOAD="$preload" xvfb-run -a -s "-screen 0 1280x1024x24" dotnet test Bmars3.slnx --no-build
    ;;
start)
    exe="$here/src/Bmars3Console/bin/Debug/net48/Bmars3Console.exe"
    [ -f "$exe" ] || { install; dotnet build src/Bmars3Console/Bmars3Console.csproj -v q --no-restore; }
    # The console's settings point at the stand-in lines: cells on /dev/ttyUSB0, main board on /dev/ttyUSB1.
    settings="${XDG_CONFIG_HOME:-$HOME/.config}/Bmars3Console/settings.json"
    mkdir -p "$(dirname "$settings")"
    python3 - "$settings" <<'PY'
import json, os, sys
path = sys.argv[1]
try:
    s = json.load(open(path))
except Exception:
    s = {}
s.update(SerialPortName="/dev/ttyUSB0", DeviceSerialPort="/dev/ttyUSB1", DevicIPAddress="127.0.0.1")
json.dump(s, open(path, "w"), indent=2)
PY
    devices=""
    if [ -e /dev/ttyUSB0 ]; then
        echo "device stand-ins already running"
    else
        stubs/devices/start.sh & devices=$!
    fi
    xvfb=""
    if [ -z "${DISPLAY:-}" ]; then
        Xvfb :77 -screen 0 1280x1024x24 >/dev/null 2>&1 & xvfb=$!
        export DISPLAY=:77
    fi
    trap 'kill $devices $xvfb 2>/dev/null || true; wait' EXIT
    sleep 2
    cd "$(dirname "$exe")" && LD_PRELOAD="$preload" mono "$exe"
    ;;
*)
    sed -n 2,3p "$0"
    exit 2
    ;;
esac
