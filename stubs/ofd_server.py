#!/usr/bin/env python3
"""Stand-in for the OFD server, which this machine lacks: a TCP server on 127.0.0.1 (the port
given, 19086 by default, as App.config's OFDPort) that answers each received block with
"OFD:" followed by the bytes it received, and prints both in hex."""
import socket
import sys

port = int(sys.argv[1]) if len(sys.argv) > 1 else 19086
server = socket.create_server(("127.0.0.1", port))
print("OFD stand-in listening on 127.0.0.1:%d" % port, flush=True)
while True:
    connection, _ = server.accept()
    with connection:
        data = connection.recv(65536)
        if data:
            print("received " + data.hex(" "), flush=True)
            reply = b"OFD:" + data
            connection.sendall(reply)
            print("replied  " + reply.hex(" "), flush=True)
