#!/usr/bin/env bash
# Runs one command with the bootloader stand-in (stubs/bootloader) as the serial port /dev/ttyUSB0,
# listed among the serial ports; a plain stand-in for a board, which this machine lacks.
# Usage: stubs/with-bootloader.sh <FLASH_IMAGE> [PAGE_SIZE FLASH_SIZE [GARBLED_READ]] --
#        <COMMAND> [ARGS...]
# Needs root (a private mount namespace), socat, and the stand-in built (dotnet build stubs/bootloader).
# Exits with the command's code. The stand-in writes its flash to FLASH_IMAGE on reset.
set -u
if [ -z "${WITH_BOOTLOADER_NS:-}" ]; then
    WITH_BOOTLOADER_NS=1 exec unshare --mount "$0" "$@"
fi

stub=("$(cd "$(dirname "$0")" && pwd)/bootloader/bin/Debug/net10.0/bootloader.dll")
while [ $# -gt 0 ] && [ "$1" != "--" ]; do
    stub+=("$1")
    shift
done
shift

# SerialPort.GetPortNames() on Linux lists /sys/class/tty/<name> that hold device/tty.
mount -t tmpfs tmpfs /sys/class/tty || exit 1
mkdir -p /sys/class/tty/ttyUSB0/device/tty

socat pty,raw,echo=0,link=/dev/ttyUSB0 EXEC:"dotnet ${stub[*]}" &
socat_pid=$!
for _ in $(seq 100); do
    [ -e /dev/ttyUSB0 ] && break
    sleep 0.1
done

"$@"
code=$?

# After a reset the stand-in saves its flash and ends, and socat with it; else stop it.
for _ in $(seq 20); do
    kill -0 "$socat_pid" 2>/dev/null || break
    sleep 0.1
done
kill "$socat_pid" 2>/dev/null
wait "$socat_pid" 2>/dev/null
exit "$code"
