#!/usr/bin/env bash
# Starts the example against the stand-ins in stubs/: a socat pair, the stand-in device on
# /tmp/ttyCK1 and the example on /tmp/ttyCK0; stops the pair and the device when it ends.
# Run it after the README's test command, which builds everything.
set -u
cd "$(dirname "$0")/.."
export LD_PRELOAD=$PWD/stubs/ptylines.so
socat pty,raw,echo=0,link=/tmp/ttyCK0 pty,raw,echo=0,link=/tmp/ttyCK1 &
socat_pid=$!
for _ in $(seq 50); do [ -e /tmp/ttyCK0 ] && [ -e /tmp/ttyCK1 ] && break; sleep 0.1; done
exec 3< <(mono stubs/ModbusSlave/bin/Debug/net48/ModbusSlave.exe /tmp/ttyCK1)
device_pid=$!
read -r ready <&3 && echo "$ready"
mono example/bin/Debug/net48/Example.exe /tmp/ttyCK0
rc=$?
kill "$device_pid" "$socat_pid"
exit $rc
