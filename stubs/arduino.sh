#!/bin/sh
# Stand-in for the Arduino, which is a device: socat makes a virtual serial port
# (a raw pty with no echo) linked at the path given, /dev/ttyACM0 by default,
# and prints on standard output every byte the program writes to that port.
exec socat -u pty,raw,echo=0,link="${1:-/dev/ttyACM0}" stdout
