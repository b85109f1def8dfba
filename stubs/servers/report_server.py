#!/usr/bin/env python3
"""Stand-in for the crash-report server (FlashTool.CrashReporter.UploadPendingReports).

Stores what is posted: each POST body goes to <dir>/<n>.json. It answers with the posted JSON object
itself plus "accepted": true under the key given by --accept-key (the reporter checks that the answer
carries its own report id back and an acceptance flag).
Usage: report_server.py [--port N] [--dir D] [--accept-key K]   (prints "PORT <n>" on 127.0.0.1)
"""
import argparse, json, os
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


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
        body = json.dumps(answer).encode()
        self.send_response(200)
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
    p.add_argument("--accept-key", default="accepted")
    a = p.parse_args()
    os.makedirs(a.dir, exist_ok=True)
    s = ThreadingHTTPServer(("127.0.0.1", a.port), Store)
    s.folder, s.accept_key = a.dir, a.accept_key
    print("PORT", s.server_address[1], flush=True)
    s.serve_forever()


if __name__ == "__main__":
    main()
