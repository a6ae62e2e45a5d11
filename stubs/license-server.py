#!/usr/bin/env python3
"""Stand-in for the licence server: refuses every activation, validation and deactivation (invalid_license_key)."""
import argparse
import json
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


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
        read_body(self)
        if self.path.rstrip("/").rsplit("/", 1)[-1] in ("activate", "validate", "deactivate"):
            self.answer(403, {"error": "invalid_license_key", "message": "This license key is not valid."})
        else:
            self.answer(404, {"error": "not_found", "message": "Unknown operation."})

    def answer(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description=__doc__)
    parser.add_argument("--port", type=int, default=5170)
    port = parser.parse_args().port
    print(f"licence server stand-in on http://127.0.0.1:{port}/ (refuses everything)", flush=True)
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
