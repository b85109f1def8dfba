#!/usr/bin/env python3
"""Stand-in for the update server (App.Session.InstallGate).

Answers from the releases in its own folder (--dir): release archives named <name>-<version>.zip.
A GET of a file name the folder holds sends that file; any other GET answers with the newest release
as JSON {"PhienBanMoi": "<version>", "TepTai": "<file name>"}, or {} when the folder has none.
Usage: update_server.py [--port N] [--dir D]   (prints "PORT <n>" once listening on 127.0.0.1)
"""
import json, os, re
from http.server import BaseHTTPRequestHandler
from urllib.parse import unquote, urlparse
from serve import answer, serve

RELEASE = re.compile(r"^.+-(\d+(?:\.\d+){1,3})\.zip$")


class Releases(BaseHTTPRequestHandler):
    def do_GET(self):
        folder = self.server.folder
        name = os.path.basename(unquote(urlparse(self.path).path))
        path = os.path.join(folder, name)
        if name and os.path.isfile(path):
            with open(path, "rb") as f:
                data = f.read()
            return answer(self, 200, "application/zip", data)
        found = []
        for f in os.listdir(folder):
            m = RELEASE.match(f)
            if m:
                found.append((tuple(int(x) for x in m.group(1).split(".")), m.group(1), f))
        newest = max(found) if found else None
        body = {"PhienBanMoi": newest[1], "TepTai": newest[2]} if newest else {}
        answer(self, 200, "application/json", json.dumps(body).encode())

    def log_message(self, *a):
        pass


if __name__ == "__main__":
    serve(Releases, make_dir=False)
