#!/usr/bin/env python3
"""Stand-in for the updater's three servers, for running it on this machine: the latest-version
query (UpdateServer), the file server (FileServer) and the report upload (ReportServer).

It serves a release folder on 127.0.0.1:
  GET  /latest[?...]              the latest version and its files, computed from the folder
                                  (experimental=true answers from --experimental when given)
  GET  /files/<version>/<path>    a file of that version
  POST /report?success=...        stores the uploaded log under --reports, answers "success"
"""
import argparse
import datetime
import email
import hashlib
import json
import os
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlsplit


def release_files(folder):
    """Every file under the folder: path relative with '/', md5 in lowercase hex, size in MB."""
    files = []
    for parent, _, names in os.walk(folder):
        for name in sorted(names):
            full = os.path.join(parent, name)
            with open(full, "rb") as f:
                md5 = hashlib.md5(f.read()).hexdigest()
            files.append({
                "path": os.path.relpath(full, folder).replace(os.sep, "/"),
                "md5": md5,
                "size": os.path.getsize(full) / (1024 * 1024),
            })
    return files


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body, content_type="text/plain"):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def releases(self):
        """The folders served, by version."""
        args = self.server.args
        found = {args.version: args.folder}
        if args.experimental and args.experimental_version:
            found.setdefault(args.experimental_version, args.experimental)
        return found

    def do_GET(self):
        url = urlsplit(self.path)
        args = self.server.args
        if url.path == "/latest":
            experimental = parse_qs(url.query).get("experimental") == ["true"]
            version, folder = args.version, args.folder
            if experimental and args.experimental and args.experimental_version:
                version, folder = args.experimental_version, args.experimental
            body = json.dumps({"version": version, "files": release_files(folder)})
            return self.answer(200, body.encode(), "application/json")

        parts = unquote(url.path).split("/", 3)
        if len(parts) == 4 and parts[1] == "files" and parts[2] in self.releases():
            root = os.path.realpath(self.releases()[parts[2]])
            full = os.path.realpath(os.path.join(root, parts[3]))
            if full.startswith(root + os.sep) and os.path.isfile(full):
                with open(full, "rb") as f:
                    return self.answer(200, f.read(), "application/octet-stream")
        self.answer(404, b"not found")

    def do_POST(self):
        url = urlsplit(self.path)
        if url.path != "/report":
            return self.answer(404, b"not found")
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        form = email.message_from_bytes(
            b"Content-Type: " + self.headers["Content-Type"].encode() + b"\r\n\r\n" + body)
        log = form.get_payload(0).get_payload(decode=True) if form.is_multipart() else body
        success = parse_qs(url.query).get("success", ["unknown"])[0]
        name = "report-%s-%s.log" % (success, datetime.datetime.now().strftime("%Y-%m-%d_%H-%M-%S-%f"))
        os.makedirs(self.server.args.reports, exist_ok=True)
        with open(os.path.join(self.server.args.reports, name), "wb") as f:
            f.write(log)
        self.answer(200, b"success")


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("folder", help="the release folder, laid out as the installation")
    parser.add_argument("--version", required=True, help="the version of the release folder")
    parser.add_argument("--experimental", help="the experimental release folder")
    parser.add_argument("--experimental-version", help="its version")
    parser.add_argument("--reports", default="reports", help="where uploaded logs are stored")
    parser.add_argument("--port", type=int, default=8080)
    args = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.args = args
    print("serving %s (version %s) on http://127.0.0.1:%d/" % (args.folder, args.version, args.port))
    server.serve_forever()


if __name__ == "__main__":
    main()
