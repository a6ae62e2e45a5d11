#!/usr/bin/env python3
"""Stand-in for the licence server: refuses every activation, validation and deactivation (invalid_license_key)."""
import argparse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

from stub_http import answer, read_body


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        read_body(self)
        if self.path.rstrip("/").rsplit("/", 1)[-1] in ("activate", "validate", "deactivate"):
            answer(self, 403, {"error": "invalid_license_key", "message": "This license key is not valid."})
        else:
            answer(self, 404, {"error": "not_found", "message": "Unknown operation."})


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description=__doc__)
    parser.add_argument("--port", type=int, default=5170)
    port = parser.parse_args().port
    print(f"licence server stand-in on http://127.0.0.1:{port}/ (refuses everything)", flush=True)
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
