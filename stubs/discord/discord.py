#!/usr/bin/env python3
"""Stand-in for the Discord client's local IPC, which the DiscordRichPresence package talks to: a
Unix socket at $XDG_RUNTIME_DIR/discord-ipc-0 (else /tmp). A frame is a 4-byte little-endian
opcode, a 4-byte little-endian length and that many bytes of UTF-8 JSON. It answers the handshake
(op 0) with READY, each command (op 1) with the same cmd and nonce, and a ping (op 3) with a pong
(op 4), and prints every frame it receives.
"""
import json
import os
import socket
import struct
import threading

READY = {"cmd": "DISPATCH", "evt": "READY", "data": {
    "v": 1,
    "config": {"cdn_host": "cdn.discordapp.com", "api_endpoint": "//discord.com/api", "environment": "production"},
    "user": {"id": "1", "username": "stand-in", "discriminator": "0001", "avatar": None},
}}


def send(connection, op, payload):
    body = json.dumps(payload).encode()
    connection.sendall(struct.pack("<II", op, len(body)) + body)


def receive(connection, size):
    data = b""
    while len(data) < size:
        chunk = connection.recv(size - len(data))
        if not chunk:
            raise EOFError
        data += chunk
    return data


def serve(connection):
    try:
        while True:
            op, length = struct.unpack("<II", receive(connection, 8))
            payload = json.loads(receive(connection, length) or b"null")
            print(f"op {op} {json.dumps(payload)}", flush=True)
            if op == 0:
                send(connection, 1, READY)
            elif op == 1:
                reply = {"cmd": payload["cmd"], "nonce": payload.get("nonce"), "evt": None,
                         "data": (payload.get("args") or {}).get("activity")}
                send(connection, 1, reply)
            elif op == 3:
                send(connection, 4, payload)
            elif op == 2:
                break
    except (EOFError, ConnectionError):
        pass
    print("closed", flush=True)
    connection.close()


path = os.path.join(os.environ.get("XDG_RUNTIME_DIR") or "/tmp", "discord-ipc-0")
if os.path.exists(path):
    os.remove(path)
server = socket.socket(socket.AF_UNIX, socket.SOCK_STREAM)
server.bind(path)
server.listen()
print("listening on " + path, flush=True)
while True:
    threading.Thread(target=serve, args=(server.accept()[0],), daemon=True).start()
