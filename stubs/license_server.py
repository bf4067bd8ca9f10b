#!/usr/bin/env python3
# Stand-in for the WellaRio licence server (not the real one): it refuses everything.
# Every activation, validation and deactivation posted to it gets a refusal, in the
# JSON protocol HttpsLicenseService speaks. It never hands out a licence key.
# Usage: python3 stubs/license_server.py PORT   (listens on 127.0.0.1 only)
# Then set Settings > Licence > Activation URL to http://127.0.0.1:PORT/

import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

REFUSALS = {
    "activate": "This licence server stand-in refuses every activation.",
    "validate": "This licence server stand-in does not know this purchase code.",
    "deactivate": "This licence server stand-in refuses every deactivation.",
}


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        try:
            action = json.loads(self.rfile.read(length) or b"{}").get("action", "")
        except (ValueError, AttributeError):
            action = ""
        answer = {
            "success": False,
            "status": "invalid",
            "license_key": None,
            "message": REFUSALS.get(action, "Unknown request."),
        }
        body = json.dumps(answer).encode("utf-8")
        self.send_response(200 if action in REFUSALS else 400)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, fmt, *args):
        sys.stderr.write("license_server: " + (fmt % args) + "\n")


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
    server = HTTPServer(("127.0.0.1", port), Handler)
    print(f"license_server: refusing every request on http://127.0.0.1:{port}/", flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
