#!/usr/bin/env python3
"""Stand-in for the game server, which cannot be had here: listens on 127.0.0.1 at the
config.ini PORT (5995) and at 5997, the two ports the launcher's reachability check connects to,
and accepts and closes each connection."""
import selectors, socket

selector = selectors.DefaultSelector()
for port in (5995, 5997):
    server = socket.create_server(("127.0.0.1", port))
    selector.register(server, selectors.EVENT_READ)
while True:
    for key, _ in selector.select():
        connection, _ = key.fileobj.accept()
        connection.close()
