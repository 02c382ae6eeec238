#!/usr/bin/env python3
"""Stand-in for the licence and update server that ServerConfig names; not the real server.

Usage: python3 stubs/activation_server.py PORT [LATEST_JSON]
Binds 127.0.0.1:PORT; point the program at it with WMT_ACTIVATION_SERVER_URL=http://127.0.0.1:PORT.

It always refuses a licence: POST /api/activate answers {"status": "invalid"} and
POST /api/validate answers {"status": "not_found"}. GET /api/app/latest answers the
AppVersionInfo read from LATEST_JSON (see app_latest.json beside this file), 404 without one.
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

REFUSALS = {"/api/activate": "invalid", "/api/validate": "not_found"}
LATEST = sys.argv[2] if len(sys.argv) > 2 else None


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        self.read_body()
        if self.path in REFUSALS:
            self.answer(200, {"status": REFUSALS[self.path]})
        else:
            self.answer(404, {"error": "not found"})

    def do_GET(self):
        if self.path == "/api/app/latest" and LATEST:
            with open(LATEST, encoding="utf-8") as f:
                self.answer(200, json.load(f))
        else:
            self.answer(404, {"error": "not found"})

    def read_body(self):
        if self.headers.get("Transfer-Encoding", "").lower() != "chunked":
            return self.rfile.read(int(self.headers.get("Content-Length") or 0))
        body = b""
        while True:
            size = int(self.rfile.readline().split(b";")[0], 16)
            body += self.rfile.read(size)
            self.rfile.readline()
            if size == 0:
                return body

    def answer(self, code, body):
        data = json.dumps(body).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
