#!/usr/bin/env python3
"""Stand-in for the update server UpdateManager asks for a newer version.

A loopback HTTP server that answers from the packages it holds (a folder, empty by default):
DraraNex-<version>-*.zip files. With none newer than the version asked about it replies, in the
form UpdateManager reads, that there is no notice and no update. It holds no signing key, so a
newer package cannot be offered as the signed manifest the program requires: that is a 503.
Field names are this build's StringTable key names. The program reaches it only in developer mode:
    python3 stubs/update-server/server.py [port] [packages folder]   (default 8791, ./packages)
    GetString547=GetString530 GetUpdateServerVariable=http://127.0.0.1:8791/update mono DraraNex.exe
"""
import json
import os
import re
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PACKAGE = re.compile(r"^DraraNex-(\d+(?:\.\d+){1,3})-.*\.zip$")


def version(text):
    return tuple(int(part) for part in text.split("."))


class Answer(BaseHTTPRequestHandler):
    def do_POST(self):
        request = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"{}")
        current = version(str(request.get("GetVersionRequestKey", "0.0")))
        newer = [name for name in os.listdir(self.server.packages)
                 if PACKAGE.match(name) and version(PACKAGE.match(name).group(1)) > current]
        if newer:
            self.reply(503, {"error": "no signing key for " + max(newer, key=lambda name: version(PACKAGE.match(name).group(1)))})
        else:
            self.reply(200, {"GetNoticeFlagKey": False, "GetAvailableFlagKey": False})

    def reply(self, status, data):
        body = json.dumps(data).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8791
    server = ThreadingHTTPServer(("127.0.0.1", port), Answer)
    server.packages = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "packages")
    os.makedirs(server.packages, exist_ok=True)
    print(f"update stand-in on http://127.0.0.1:{port}/ serving {server.packages}", flush=True)
    server.serve_forever()
