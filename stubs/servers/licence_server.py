#!/usr/bin/env python3
"""Stand-in for the licence server (App.Session.CanBridge, MelviRo.Lic.MiroviaLic).

It refuses every request, always: any method, any path, with 401 and a JSON body naming the refusal.
No key, token or licence is made or accepted. Each request is appended to <dir>/requests.log
(method, path and headers, one line) so a test can see that a request reached it.
Usage: licence_server.py [--port N] [--dir D]   (prints "PORT <n>" once listening on 127.0.0.1)
"""
import json, os
from http.server import BaseHTTPRequestHandler
from serve import answer, serve


class Refuse(BaseHTTPRequestHandler):
    def __getattr__(self, name):
        if name.startswith("do_"):
            return self.refuse
        raise AttributeError(name)

    def refuse(self):
        n = int(self.headers.get("Content-Length") or 0)
        if n:
            self.rfile.read(n)
        with open(os.path.join(self.server.folder, "requests.log"), "a") as f:
            f.write(f"{self.command} {self.path} {json.dumps(dict(self.headers))}\n")
        answer(self, 401, "application/json", json.dumps({"loi": "refused"}).encode())

    def log_message(self, *a):
        pass


if __name__ == "__main__":
    serve(Refuse)
