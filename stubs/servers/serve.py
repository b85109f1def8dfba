"""Shared by the HTTP stand-ins in this folder: the reply, and the start on 127.0.0.1 with
--port N (0: any free port) and --dir D, printing "PORT <n>" once listening."""
import argparse, os
from http.server import ThreadingHTTPServer


def answer(handler, code, kind, data):
    handler.send_response(code)
    handler.send_header("Content-Type", kind)
    handler.send_header("Content-Length", str(len(data)))
    handler.end_headers()
    handler.wfile.write(data)


def serve(handler_class, make_dir=True, extra=()):
    """extra: (option, default) pairs; each value is set on the server under the option's name."""
    p = argparse.ArgumentParser()
    p.add_argument("--port", type=int, default=0)
    p.add_argument("--dir", default=".")
    for option, default in extra:
        p.add_argument(option, default=default)
    a = vars(p.parse_args())
    if make_dir:
        os.makedirs(a["dir"], exist_ok=True)
    s = ThreadingHTTPServer(("127.0.0.1", a["port"]), handler_class)
    s.folder = a["dir"]
    for option, _ in extra:
        name = option.lstrip("-").replace("-", "_")
        setattr(s, name, a[name])
    print("PORT", s.server_address[1], flush=True)
    s.serve_forever()
