#!/usr/bin/env python3
"""Stand-in for the licence server LicenseManager posts sign-in and refresh requests to.

A loopback HTTP server that refuses every request: 403 with a JSON error code. It issues no token,
makes no key and signs nothing, so the program's licence check never passes through it. The field
is named as this build's StringTable names LicenseManager's error-code key.
The program reaches it only in developer mode, through LicenseManager's base-URL override:
    python3 stubs/licence-server/server.py [port]          (default 8790)
    GetString547=GetString530 GetString4571=http://127.0.0.1:8790/licence mono DraraNex.exe
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

ERROR_CODE_FIELD = "GetString4322"


class Refuse(BaseHTTPRequestHandler):
    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        body = json.dumps({ERROR_CODE_FIELD: "refused"}).encode()
        self.send_response(403)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8790
    print(f"licence stand-in refusing on http://127.0.0.1:{port}/", flush=True)
    ThreadingHTTPServer(("127.0.0.1", port), Refuse).serve_forever()
