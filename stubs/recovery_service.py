#!/usr/bin/env python3
"""Stand-in for the recovery service behind EVRETIXServices, which can't be had here; see README.md.

Serves a folder of image files per device type: FOLDER/<type>/, where <type> is the first four
characters of the device ID in lower case, holds the images under the settings' default names.
GET /recovery?deviceId=<id> answers with a ZCL whose FirmwareUpdate statement gives this
service's URL of each image of that device's type (no statement when FOLDER has no such type);
GET /images/<type>/<name> serves that file with its Content-Length; anything else is 404.

usage: recovery_service.py FOLDER [PORT]   (listens on 127.0.0.1, port 8642 by default)
"""
import os
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlparse

IMAGES = {"firmwareUrl": "vmlinux.srr.e", "filesystemUrl": "initrd.srr.e",
          "platformUrl": "ZAP.tar.gz.e", "platformSignatureUrl": "ZAP.tar.gz.sig"}


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlparse(self.path)
        parts = url.path.split("/")
        if url.path == "/recovery":
            device_type = parse_qs(url.query).get("deviceId", [""])[0][:4].lower()
            zcl = ""
            if device_type and os.path.isdir(os.path.join(FOLDER, device_type)):
                host, port = self.server.server_address
                zcl = "FirmwareUpdate\n" + "".join(
                    f"{parameter}=http://{host}:{port}/images/{device_type}/{name}\n"
                    for parameter, name in IMAGES.items())
            self.answer(zcl.encode())
        elif len(parts) == 4 and parts[1] == "images" and parts[3] in IMAGES.values() \
                and os.path.isfile(os.path.join(FOLDER, parts[2], parts[3])) and ".." not in parts:
            with open(os.path.join(FOLDER, parts[2], parts[3]), "rb") as image:
                self.answer(image.read())
        else:
            self.send_error(404)

    def answer(self, body):
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    FOLDER = sys.argv[1]
    HTTPServer(("127.0.0.1", int(sys.argv[2]) if len(sys.argv) > 2 else 8642), Handler).serve_forever()
