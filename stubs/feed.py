# Stand-in for the operator's release feed (update service), for trying the launcher on loopback.
# Serves RELEASE_DIR/manifest.json as published (with whatever Signature it carries; no key is made
# here) and the release files at their Path, behind a download queue with one slot.
# Usage: python3 stubs/feed.py RELEASE_DIR PORT
import json, os, secrets, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

SLOTS = 1
release = sys.argv[1]
line = []  # tickets in join order; the first SLOTS are active


class Feed(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def send(self, code, body=b"", headers=()):
        self.send_response(code)
        for k, v in headers:
            self.send_header(k, v)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def route(self, method):
        url = urlsplit(self.path)
        ticket = parse_qs(url.query).get("ticket", [""])[0]
        manifest_path = os.path.join(release, "manifest.json")
        if method == "GET" and url.path == "/manifest":
            return self.send(200, open(manifest_path, "rb").read(), [("Content-Type", "application/json")])
        if method == "POST" and url.path == "/join":
            line.append(secrets.token_hex(16))
            return self.send(200, json.dumps({"token": line[-1]}).encode())
        if method == "POST" and url.path == "/leave":
            if ticket in line:
                line.remove(ticket)
            return self.send(200, b"{}")
        if ticket not in line:
            return self.send(403)
        place = line.index(ticket)
        if method == "GET" and url.path == "/status":
            return self.send(200, json.dumps({"active": place < SLOTS, "position": max(0, place - SLOTS + 1)}).encode())
        if method == "GET" and url.path.startswith("/objects/"):
            if place >= SLOTS:
                return self.send(403)
            files = {f["Hash"].lower(): f["Path"] for f in json.load(open(manifest_path))["Files"]}
            path = files.get(url.path[len("/objects/"):].lower())
            if path is None:
                return self.send(404)
            data = open(os.path.join(release, path), "rb").read()
            ranged = self.headers.get("Range", "")
            if ranged.startswith("bytes=") and ranged.endswith("-"):
                start = int(ranged[6:-1])
                return self.send(206, data[start:], [("Content-Range", "bytes %d-%d/%d" % (start, len(data) - 1, len(data)))])
            return self.send(200, data)
        self.send(404)

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")


ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2])), Feed).serve_forever()
