#!/bin/sh
# Stand-in for serial hardware on Linux: .NET's SerialPort.GetPortNames() lists only ports with sysfs
# entries, so a socat pseudo-terminal linked as /dev/ttyUSB<n> is not listed. With /sys/class hidden
# in a mount namespace of its own it scans /dev (ttyS*, ttyUSB*, ttyACM*) instead. Runs "$@" there.
exec unshare -m sh -c 'mount -t tmpfs none /sys/class && exec "$@"' sh "$@"
