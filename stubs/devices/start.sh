#!/bin/sh
# Stand-in for the cell monitors and the main board: links two socat pty pairs as the console's
# serial ports (cells line, main-board line) and runs devices.py on their other ends and on TCP.
# Environment: DEVICES_VALUES (values file), DEVICES_STATE_DIR (log, firmware), DEVICES_TCP_PORT,
# CELLS_TTY, BOARD_TTY (console-side links). Stop with Ctrl-C or SIGTERM.
here=$(cd "$(dirname "$0")" && pwd)
export DEVICES_VALUES="${DEVICES_VALUES:-$here/values.txt}"
export DEVICES_STATE_DIR="${DEVICES_STATE_DIR:-/tmp/bmars3-devices}"
export DEVICES_TCP_PORT="${DEVICES_TCP_PORT:-502}"
CELLS_TTY="${CELLS_TTY:-/dev/ttyUSB0}"
BOARD_TTY="${BOARD_TTY:-/dev/ttyUSB1}"
st="$DEVICES_STATE_DIR"
mkdir -p "$st" || exit 1
pids=""

stop() {
    trap - INT TERM
    kill $pids 2>/dev/null
    wait
    rm -f "$CELLS_TTY" "$BOARD_TTY" "$st/cells-dev" "$st/board-dev"
    echo "devices stopped"
    exit 0
}
trap stop INT TERM

socat pty,link="$CELLS_TTY",raw,echo=0 pty,link="$st/cells-dev",raw,echo=0 & pids="$pids $!"
socat pty,link="$BOARD_TTY",raw,echo=0 pty,link="$st/board-dev",raw,echo=0 & pids="$pids $!"
for i in 1 2 3 4 5 6 7 8 9 10 11 12 13 14 15 16 17 18 19 20; do
    [ -e "$st/cells-dev" ] && [ -e "$st/board-dev" ] && break
    sleep 0.1
done
echo "cells line: $CELLS_TTY  main-board line: $BOARD_TTY  Modbus TCP: 127.0.0.1:$DEVICES_TCP_PORT"
echo "values: $DEVICES_VALUES  log: $st/devices.log"
python3 "$here/devices.py" "$st/cells-dev" "$st/board-dev" & pids="$pids $!"
wait $!
stop
