#!/usr/bin/env python3
# Stand-in for the backend's discovery answer, which no part of this tree holds: on 127.0.0.1:3334
# it answers the ESP tool's and the ESP's search "JUNO-FIND1" + 4-byte token with "JUNO-HERE1" +
# the same token + the host listener's machine port (little-endian). Usage: backend_discovery.py PORT
import socket, struct, sys

port = int(sys.argv[1]) if len(sys.argv) > 1 else 3333
server = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
server.bind(("127.0.0.1", 3334))
while True:
    data, peer = server.recvfrom(64)
    if len(data) == 14 and data[:10] == b"JUNO-FIND1":
        server.sendto(b"JUNO-HERE1" + data[10:14] + struct.pack("<H", port), peer)
