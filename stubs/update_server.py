#!/usr/bin/env python3
# Stand-in for the update server that UpdateAPI asks, which can't be had here: a small
# http.server on 127.0.0.1 that answers update checks and serves packages from a folder.
#   python3 stubs/update_server.py --port 8731 --root DIR
# DIR/<software id>/<version>/ holds one package file and optionally a readme.html beside it.
import argparse
import os
import re
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, quote, unquote, urlsplit
from xml.sax.saxutils import escape

DOTTED = re.compile(r"^\d+(\.\d+)*$")
README = "readme.html"


def numbers(version):
    """The version's numbers without trailing zeros, so that lists compare as versions do."""
    parts = [int(n) for n in version.split(".")]
    while parts and parts[-1] == 0:
        parts.pop()
    return parts


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        parts = urlsplit(self.path)
        if parts.path == "/download/update.asp":
            self.check(parse_qs(parts.query))
        elif parts.path.startswith("/files/"):
            self.send_package(unquote(parts.path[len("/files/"):]))
        else:
            self.send_error(404)

    def check(self, query):
        swid = query.get("swid", [""])[0]
        ver = query.get("ver", [""])[0]
        answer = {"status": "500"}
        if swid and DOTTED.match(ver):
            folder = os.path.join(self.server.root, swid)
            versions = []
            if os.path.isdir(folder):
                versions = [v for v in os.listdir(folder) if DOTTED.match(v)]
            if not versions:
                answer["status"] = "400"
            else:
                newest = max(versions, key=numbers)
                answer = self.offer(swid, newest) if numbers(newest) > numbers(ver) else {"status": "300"}
        body = "<body>" + "".join("<{0}>{1}</{0}>".format(name, escape(answer.get(name, "")))
                                  for name in ("status", "version", "size", "url", "readme", "alert")) + "</body>"
        self.send_bytes(200, body.encode("utf-8"), "text/xml; charset=utf-8")

    def offer(self, swid, version):
        folder = os.path.join(self.server.root, swid, version)
        files = sorted(f for f in os.listdir(folder) if os.path.isfile(os.path.join(folder, f)))
        packages = [f for f in files if f != README]
        base = "http://{0}/files/{1}/{2}/".format(self.headers.get("Host"), quote(swid), quote(version))
        return {"status": "200", "version": version,
                "size": str(os.path.getsize(os.path.join(folder, packages[0]))),
                "url": base + quote(packages[0]),
                "readme": base + README if README in files else ""}

    def send_package(self, relative):
        path = os.path.join(self.server.root, relative)
        if not os.path.isfile(path):
            self.send_error(404)
            return
        with open(path, "rb") as package:
            data = package.read()
        kind = "text/html" if path.endswith(".html") else "application/octet-stream"
        start = re.match(r"^bytes=(\d+)-$", self.headers.get("Range", "").strip())
        if not start:
            self.send_bytes(200, data, kind)
        else:
            offset = int(start.group(1))
            self.send_bytes(206, data[offset:], kind,
                            {"Content-Range": "bytes {0}-{1}/{2}".format(offset, len(data) - 1, len(data))})

    def send_bytes(self, code, data, kind, headers=None):
        self.send_response(code)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        for name, value in (headers or {}).items():
            self.send_header(name, value)
        self.end_headers()
        self.wfile.write(data)


def main():
    parser = argparse.ArgumentParser(description="Stand-in update server for WDUpdateUI")
    parser.add_argument("--port", type=int, default=8731)
    parser.add_argument("--root", required=True)
    args = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.root = args.root
    print("update server on http://127.0.0.1:{0}/ serving {1}".format(args.port, args.root), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
