#!/usr/bin/env python3
"""STAND-IN for the station's broadcast server, which can't be had outside the station.

Serves a folder (default: stubs/data) over HTTP on 127.0.0.1 with Basic authentication
(wrong or missing credentials: 401), so that <tjeneste>/<format>/[<samplerate>/]<tjeneste>.xml
and the file its <url> names can be fetched; "{server}" in an XML file is replaced by this
server's address. A POST to /generer (the Generer setting) with stationname, now, next, seconds,
username and password is answered with JSON {"success": true} when the credentials are right
and "now" is given, else {"success": false}.

    python3 stubs/server.py [--port 8080] [--user demo] [--password demo] [--root stubs/data]
"""
import argparse
import base64
import json
import os
import urllib.parse
from functools import partial
from http.server import SimpleHTTPRequestHandler, ThreadingHTTPServer


class Handler(SimpleHTTPRequestHandler):
    def authorized(self):
        expected = base64.b64encode(f"{args.user}:{args.password}".encode()).decode()
        if self.headers.get("Authorization", "") == "Basic " + expected:
            return True
        self.send_response(401)
        self.send_header("WWW-Authenticate", 'Basic realm="broadcast"')
        self.send_header("Content-Length", "0")
        self.end_headers()
        return False

    def send_body(self, status, content_type, data):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        if not self.authorized():
            return
        path = self.translate_path(self.path)
        if not os.path.isfile(path):
            self.send_error(404)
            return
        with open(path, "rb") as f:
            data = f.read()
        if path.endswith(".xml"):
            data = data.replace(b"{server}", f"http://127.0.0.1:{args.port}".encode())
        self.send_body(200, self.guess_type(path), data)

    def do_POST(self):
        if urllib.parse.urlsplit(self.path).path.rstrip("/") != "/generer":
            self.send_error(404)
            return
        length = int(self.headers.get("Content-Length", "0"))
        form = urllib.parse.parse_qs(self.rfile.read(length).decode("utf-8"))
        field = lambda name: form.get(name, [""])[0]
        success = field("username") == args.user and field("password") == args.password and field("now") != ""
        print("Generer:", {k: field(k) for k in ("stationname", "now", "next", "seconds")}, "success:", success, flush=True)
        self.send_body(200, "application/json", json.dumps({"success": success}).encode())


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description="Stand-in broadcast server")
    parser.add_argument("--port", type=int, default=8080)
    parser.add_argument("--user", default="demo")
    parser.add_argument("--password", default="demo")
    parser.add_argument("--root", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "data"))
    args = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), partial(Handler, directory=args.root))
    print(f"Stand-in broadcast server on http://127.0.0.1:{args.port}/ serving {args.root}", flush=True)
    server.serve_forever()
