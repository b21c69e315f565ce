#!/usr/bin/env python3
"""Stand-in for the dashboard server's update API, on 127.0.0.1:PORT.

GET /api_check_update.php?v=X answers whether LATEST is newer than X, with the changelog and the
address of /patch.zip; GET /patch.zip zips PATCH_FOLDER as it is at that moment.

Usage: server.py PORT LATEST PATCH_FOLDER [CHANGELOG]
"""
import http.server
import io
import json
import os
import sys
import urllib.parse
import zipfile

port, latest, folder = int(sys.argv[1]), sys.argv[2], sys.argv[3]
changelog = sys.argv[4] if len(sys.argv) > 4 else ""


def version(text):
    return tuple(int(part) for part in text.split("."))


def zipped(path):
    buffer = io.BytesIO()
    with zipfile.ZipFile(buffer, "w") as archive:
        for root, _, files in os.walk(path):
            for name in files:
                archive.write(os.path.join(root, name), os.path.relpath(os.path.join(root, name), path))
    return buffer.getvalue()


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        url = urllib.parse.urlparse(self.path)
        if url.path == "/api_check_update.php":
            current = urllib.parse.parse_qs(url.query).get("v", ["0"])[0]
            body = json.dumps({
                "hasUpdate": version(latest) > version(current),
                "latestVersion": latest,
                "downloadUrl": f"http://127.0.0.1:{port}/patch.zip",
                "changelog": changelog,
                "forceUpdate": False,
            }).encode()
            kind = "application/json"
        elif url.path == "/patch.zip":
            body, kind = zipped(folder), "application/zip"
        else:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


http.server.HTTPServer(("127.0.0.1", port), Handler).serve_forever()
