#!/usr/bin/env python3
"""Stand-in for the crash-report server (FlashTool.CrashReporter.UploadPendingReports).

Stores what is posted: each POST body goes to <dir>/<n>.json. It answers with the posted JSON object
itself plus "accepted": true under the key given by --accept-key (the reporter checks that the answer
carries its own report id back and an acceptance flag).
Usage: report_server.py [--port N] [--dir D] [--accept-key K]   (prints "PORT <n>" on 127.0.0.1)
"""
import json, os
from http.server import BaseHTTPRequestHandler
from serve import answer as reply, serve


class Store(BaseHTTPRequestHandler):
    def do_POST(self):
        n = int(self.headers.get("Content-Length") or 0)
        data = self.rfile.read(n)
        folder = self.server.folder
        count = len([f for f in os.listdir(folder) if f.endswith(".json")])
        with open(os.path.join(folder, f"{count + 1}.json"), "wb") as f:
            f.write(data)
        try:
            answer = json.loads(data)
            if not isinstance(answer, dict):
                answer = {}
        except ValueError:
            answer = {}
        answer = {k: v for k, v in answer.items() if isinstance(v, (str, bool))}
        answer[self.server.accept_key] = True
        reply(self, 200, "application/json", json.dumps(answer).encode())

    def log_message(self, *a):
        pass


if __name__ == "__main__":
    serve(Store, extra=[("--accept-key", "accepted")])
