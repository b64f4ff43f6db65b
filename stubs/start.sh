#!/usr/bin/env bash
# Starts the program against the mainboard stand-in: builds both, joins two pseudo-terminals with
# socat (the virtual serial cable; the program's end is $PORT, /dev/ttyUSB0 by default), runs
# ModbusSlave on the other end, then the program, both with the pty ioctl preload. What it started
# is stopped when the program closes. Headless: xvfb-run -a bash stubs/start.sh
set -eu
cd "$(dirname "$0")/.."
PORT=${PORT:-/dev/ttyUSB0}
DEV=/tmp/welvonex-device
dotnet build src -nologo -v q
dotnet build stubs -nologo -v q
gcc -shared -fPIC -o stubs/ptyioctl.so stubs/ptyioctl.c -ldl
export LD_PRELOAD=$PWD/stubs/ptyioctl.so
cable=; slave=
trap 'kill $slave $cable 2>/dev/null' EXIT
socat pty,raw,echo=0,link="$PORT" pty,raw,echo=0,link="$DEV" & cable=$!
for i in $(seq 50); do [ -e "$PORT" ] && [ -e "$DEV" ] && break; sleep 0.1; done
mono stubs/bin/Debug/net48/ModbusSlave.exe "$DEV" 1 & slave=$!
mono src/bin/Debug/net48/WelvoNex.exe
