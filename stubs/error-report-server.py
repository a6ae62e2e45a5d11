#!/usr/bin/env python3
"""Stand-in for the error-report server: stores each well-formed report it is sent as a file and answers success."""
import argparse
import json
import os
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

FOLDER = "."


def read_body(handler):
    """The request body, whether it comes with a Content-Length or in chunks."""
    if handler.headers.get("Transfer-Encoding", "").lower() != "chunked":
        return handler.rfile.read(int(handler.headers.get("Content-Length") or 0))
    body = b""
    while (size := int(handler.rfile.readline().split(b";")[0], 16)) > 0:
        body += handler.rfile.read(size)
        handler.rfile.readline()
    handler.rfile.readline()
    return body


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = read_body(self)
        try:
            report = json.loads(body)
        except ValueError:
            report = None
        if not isinstance(report, dict) or not isinstance(report.get("report"), str) or not report["report"].strip() \
                or not all(isinstance(report.get(k, ""), str) for k in ("comment", "email")):
            return self.answer(400, {"error": "malformed report"})
        name = f"report-{time.strftime('%Y%m%d-%H%M%S')}-{time.monotonic_ns()}.json"
        with open(os.path.join(FOLDER, name), "w", encoding="utf-8") as f:
            json.dump(report, f, indent=2)
        print(f"stored {name}", flush=True)
        self.answer(200, {"id": name})

    def answer(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description=__doc__)
    parser.add_argument("--port", type=int, default=5171)
    parser.add_argument("--dir", default="error-reports")
    args = parser.parse_args()
    FOLDER = args.dir
    os.makedirs(FOLDER, exist_ok=True)
    print(f"error-report server stand-in on http://127.0.0.1:{args.port}/ storing in {os.path.abspath(FOLDER)}", flush=True)
    ThreadingHTTPServer(("127.0.0.1", args.port), Handler).serve_forever()
