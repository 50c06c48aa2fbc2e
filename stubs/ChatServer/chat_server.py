#!/usr/bin/env python3
"""Stand-in for the box chat server of the sync service, which cannot be had here.

Serves over HTTPS on this machine what TortaRex calls:
  PUT  /webapp/rest/boxes/{box}/_chat             stores the message, answers it with its new Id and Time
  GET  /webapp/rest/boxes/{box}/_chat?limit=&offset=  answers that page of the box's messages, newest first
  GET  /webapp/rest/boxes/{box}/_chat/{id}        answers one message; an unknown one is 404
  GET  /webapp/notifications?id=..                the login URL: keeps the response open, writes a line
                                                  "NEGOTIATED", then one notification line per stored
                                                  message, in the short-key form {"ID", "P": {"B", "A", "IT"}}
Messages live in memory. Usage: chat_server.py PORT CERTFILE KEYFILE
"""
import itertools
import json
import queue
import re
import ssl
import sys
import threading
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

CHAT = re.compile(r"^/webapp/rest/boxes/([^/]+)/_chat(?:/([^/]+))?$")
LOGIN = "/webapp/notifications"

lock = threading.Lock()
messages = {}          # box id -> list of messages, oldest first
ids = itertools.count(1)
listeners = []         # one queue per open notification stream


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def answer(self, status, body=None):
        data = json.dumps(body).encode() if body is not None else b""
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_PUT(self):
        match = CHAT.match(urlparse(self.path).path)
        if not match or match.group(2):
            return self.answer(404)
        box = match.group(1)
        message = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        with lock:
            message["Id"] = str(next(ids))
            message["Time"] = datetime.now(timezone.utc).isoformat()
            messages.setdefault(box, []).append(message)
            for listener in listeners:
                listener.put({"ID": message["Id"], "P": {"B": box, "A": "CHAT", "IT": message["Id"]}})
        self.answer(200, message)

    def do_GET(self):
        url = urlparse(self.path)
        if url.path == LOGIN:
            return self.stream()
        match = CHAT.match(url.path)
        if not match:
            return self.answer(404)
        box, message_id = match.groups()
        with lock:
            box_messages = list(messages.get(box, []))
        if message_id:
            found = [m for m in box_messages if m["Id"] == message_id]
            return self.answer(200, found[0]) if found else self.answer(404)
        query = parse_qs(url.query)
        limit = int(query.get("limit", ["20"])[0])
        offset = int(query.get("offset", ["0"])[0])
        self.answer(200, list(reversed(box_messages))[offset:offset + limit])

    def stream(self):
        events = queue.Queue()
        with lock:
            listeners.append(events)
        self.send_response(200)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Transfer-Encoding", "chunked")
        self.end_headers()
        try:
            self.chunk("NEGOTIATED")
            while True:
                self.chunk(json.dumps(events.get()))
        except OSError:
            pass
        finally:
            with lock:
                listeners.remove(events)

    def chunk(self, line):
        data = (line + "\n").encode()
        self.wfile.write(b"%x\r\n%s\r\n" % (len(data), data))
        self.wfile.flush()

    def log_message(self, format, *args):
        sys.stderr.write("chat server: " + format % args + "\n")


def main():
    port, cert, key = int(sys.argv[1]), sys.argv[2], sys.argv[3]
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    server.daemon_threads = True
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
