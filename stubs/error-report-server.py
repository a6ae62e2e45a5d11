#!/usr/bin/env python3
"""Stand-in for the error-report server: stores each well-formed report it is sent as a file and answers success."""
import argparse
import json
import os
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

from stub_http import answer, read_body

FOLDER = "."


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = read_body(self)
        try:
            report = json.loads(body)
        except ValueError:
            report = None
        if not isinstance(report, dict) or not isinstance(report.get("report"), str) or not report["report"].strip() \
                or not all(isinstance(report.get(k, ""), str) for k in ("comment", "email")):
            return answer(self, 400, {"error": "malformed report"})
        name = f"report-{time.strftime('%Y%m%d-%H%M%S')}-{time.monotonic_ns()}.json"
        with open(os.path.join(FOLDER, name), "w", encoding="utf-8") as f:
            json.dump(report, f, indent=2)
        print(f"stored {name}", flush=True)
        answer(self, 200, {"id": name})


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description=__doc__)
    parser.add_argument("--port", type=int, default=5171)
    parser.add_argument("--dir", default="error-reports")
    args = parser.parse_args()
    FOLDER = args.dir
    os.makedirs(FOLDER, exist_ok=True)
    print(f"error-report server stand-in on http://127.0.0.1:{args.port}/ storing in {os.path.abspath(FOLDER)}", flush=True)
    ThreadingHTTPServer(("127.0.0.1", args.port), Handler).serve_forever()
