#!/usr/bin/env python3
"""Stand-in for the fiscal printer, which this machine lacks: writes one frame (header 2A 08 41 0A
and the bytes given in hex, 01 02 03 04 05 by default) on the printer side of the socat pty pair
and prints in hex what the service writes back within five seconds."""
import os
import select
import sys
import termios
import tty

port = sys.argv[1] if len(sys.argv) > 1 else "/tmp/printer"
body = bytes.fromhex(" ".join(sys.argv[2:]) or "01 02 03 04 05")
fd = os.open(port, os.O_RDWR | os.O_NOCTTY)
tty.setraw(fd, termios.TCSANOW)
os.write(fd, bytes([0x2A, 0x08, 0x41, 0x0A]) + body)
reply = b""
while select.select([fd], [], [], 1 if reply else 5)[0]:
    reply += os.read(fd, 4096)
print("reply " + reply.hex(" "))
sys.exit(0 if reply else 1)
