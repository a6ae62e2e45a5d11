#!/usr/bin/env python3
"""Stand-in for the update server: serves the latest-release manifest from the version and download address it is started with."""
import argparse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

from stub_http import answer

MANIFEST = {}


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        answer(self, 200, MANIFEST)


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description=__doc__)
    parser.add_argument("--port", type=int, default=5172)
    parser.add_argument("--version", required=True)
    parser.add_argument("--download-url", required=True)
    args = parser.parse_args()
    MANIFEST = {"version": args.version, "downloadUrl": args.download_url}
    print(f"update server stand-in on http://127.0.0.1:{args.port}/latest.json: {MANIFEST}", flush=True)
    ThreadingHTTPServer(("127.0.0.1", args.port), Handler).serve_forever()
