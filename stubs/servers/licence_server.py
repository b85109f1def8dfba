#!/usr/bin/env python3
"""Stand-in for the licence server (App.Session.CanBridge, MelviRo.Lic.MiroviaLic).

It refuses every request, always: any method, any path, with 401 and a JSON body naming the refusal.
No key, token or licence is made or accepted. Each request is appended to <dir>/requests.log
(method and path) so a test can see that a request reached it.
Usage: licence_server.py [--port N] [--dir D]   (prints "PORT <n>" once listening on 127.0.0.1)
"""
import argparse, json, os, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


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
            f.write(f"{self.command} {self.path}\n")
        body = json.dumps({"loi": "refused"}).encode()
        self.send_response(401)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *a):
        pass


def main():
    p = argparse.ArgumentParser()
    p.add_argument("--port", type=int, default=0)
    p.add_argument("--dir", default=".")
    a = p.parse_args()
    s = ThreadingHTTPServer(("127.0.0.1", a.port), Refuse)
    s.folder = a.dir
    os.makedirs(a.dir, exist_ok=True)
    print("PORT", s.server_address[1], flush=True)
    s.serve_forever()


if __name__ == "__main__":
    main()
