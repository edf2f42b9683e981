#!/usr/bin/env python3
"""Stand-in for Skylight's update service, part 2: the feed and its package.

    server.py publish BUILD_FOLDER BUILD VERSION   make the package from a built Skylight folder
    server.py                                      serve https://updates.example on 127.0.0.2:443

The package is a zip of the folder under Skylight/ with skylight-build.txt set to BUILD. It is
signed with a key this stand-in makes for itself: the program pins the real service's key, which
no stand-in has, so the program downloads the package and refuses it.
"""
import base64, hashlib, io, json, os, sys, zipfile
from http.server import BaseHTTPRequestHandler
sys.path.insert(0, os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "tls"))
from serve import serve_tls  # noqa: E402
from cryptography.hazmat.primitives.asymmetric.ed25519 import Ed25519PrivateKey

STATE = os.path.join(os.path.dirname(os.path.abspath(__file__)), "state")


def publish(folder, build, version):
    data = io.BytesIO()
    with zipfile.ZipFile(data, "w", zipfile.ZIP_DEFLATED) as z:
        for root, _, files in os.walk(folder):
            for name in files:
                path = os.path.join(root, name)
                rel = os.path.relpath(path, folder).replace(os.sep, "/")
                if rel != "skylight-build.txt":
                    z.write(path, "Skylight/" + rel)
        z.writestr("Skylight/skylight-build.txt", str(build))
    package = data.getvalue()
    with open(os.path.join(STATE, "skylight.zip"), "wb") as f:
        f.write(package)
    signature = base64.b64encode(Ed25519PrivateKey.generate().sign(package)).decode()
    entry = {"url": "https://updates.example/updates/skylight.zip", "length": len(package),
             "sha256": hashlib.sha256(package).hexdigest().upper(), "edSignature": signature}
    feed = {"version": version, "build": int(build), "packages": {"x64": entry, "x86": entry}}
    with open(os.path.join(STATE, "windows.json"), "w") as f:
        json.dump(feed, f, indent=1)


class Handler(BaseHTTPRequestHandler):
    FILES = {"/updates/windows.json": ("windows.json", "application/json"),
             "/updates/skylight.zip": ("skylight.zip", "application/zip")}

    def do_GET(self):
        if self.path not in self.FILES:
            self.send_error(404)
            return
        name, kind = self.FILES[self.path]
        with open(os.path.join(STATE, name), "rb") as f:
            body = f.read()
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


def main():
    os.makedirs(STATE, exist_ok=True)
    if len(sys.argv) == 5 and sys.argv[1] == "publish":
        publish(sys.argv[2], sys.argv[3], sys.argv[4])
        return
    serve_tls("127.0.0.2", Handler, STATE)


if __name__ == "__main__":
    main()
