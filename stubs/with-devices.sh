#!/usr/bin/env bash
# Runs the command given with the Modbus device stand-ins up, then stops them:
#   TCP device on 127.0.0.1:5020; RTU device at 9600 baud behind a socat pty pair, whose end
#   /tmp/modbus-rtu0 the program opens as its COM port (with ptyshim.c preloaded).
set -u
here=$(cd "$(dirname "$0")" && pwd)
work=$(mktemp -d)
values=(--co 1,0,1,1,0,0,0,1,0,1 --di 0,1,1,0,1,0,0,0,1,1
        --hr 16256,0,1234,65535,4660,22136,0,10,20,30 --ir 11,22,33,44,55,66,77,88,99,100)

gcc -shared -fPIC -o "$work/ptyshim.so" "$here/ptyshim.c" -ldl || exit 1
pids=()
trap 'kill "${pids[@]}" 2>/dev/null; wait 2>/dev/null; rm -rf "$work"' EXIT

socat pty,raw,echo=0,link=/tmp/modbus-rtu0 pty,raw,echo=0,link=/tmp/modbus-rtu1 & pids+=($!)
/usr/bin/python3 "$here/device.py" --tcp 127.0.0.1:5020 "${values[@]}" & pids+=($!)
for _ in $(seq 50); do [ -e /tmp/modbus-rtu1 ] && break; sleep 0.1; done
/usr/bin/python3 "$here/device.py" --rtu /tmp/modbus-rtu1 --baud 9600 "${values[@]}" & pids+=($!)
for _ in $(seq 100); do (exec 3<>/dev/tcp/127.0.0.1/5020) 2>/dev/null && break; sleep 0.1; done
sleep 0.5

LD_PRELOAD="$work/ptyshim.so" "$@"
