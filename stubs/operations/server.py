#!/usr/bin/env python3
"""Stand-in for a Skylight Operations workspace backend, part 2: the server.

Listens on 127.0.0.1:443 with the certificate setup.sh made. A workstation is registered with
    server.py enroll ORGANIZATION_ID DEVICE_ID PUBLIC_KEY_BASE64
(the key Skylight copies with "Copy public enrollment key"). Each POST to /operations/v1/reports is
checked as the workspace would check it: a registered device of that organization, an Ed25519
signature over the envelope up to its "signature" member, and a sequence above the last one
accepted. What arrives is appended to state/received.jsonl with the verdict.
"""
import base64, json, os, sys, threading
from http.server import BaseHTTPRequestHandler
sys.path.insert(0, os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "tls"))
from serve import serve_tls  # noqa: E402
from cryptography.hazmat.primitives.asymmetric.ed25519 import Ed25519PublicKey
from cryptography.exceptions import InvalidSignature

HERE = os.path.dirname(os.path.abspath(__file__))
STATE = os.path.join(HERE, "state")
DEVICES = os.path.join(STATE, "devices.json")
RECEIVED = os.path.join(STATE, "received.jsonl")
lock = threading.Lock()


def load():
    try:
        with open(DEVICES) as f:
            return json.load(f)
    except FileNotFoundError:
        return {}


def save(devices):
    with open(DEVICES, "w") as f:
        json.dump(devices, f, indent=1)


def verdict(body):
    text = body.decode("utf-8")
    envelope = json.loads(text)
    cut = text.rfind(',"signature":')
    if cut < 0:
        return 400, "unsigned", envelope
    signed = (text[:cut] + "}").encode("utf-8")
    devices = load()
    device = devices.get(envelope.get("device_id", ""))
    if device is None or device["org_id"] != envelope.get("org_id"):
        return 403, "unknown device", envelope
    try:
        Ed25519PublicKey.from_public_bytes(base64.b64decode(device["public_key"])).verify(
            base64.b64decode(envelope["signature"]), signed)
    except (InvalidSignature, ValueError):
        return 403, "bad signature", envelope
    if envelope["sequence"] <= device.get("last_sequence", -1):
        return 409, "replayed sequence", envelope
    device["last_sequence"] = envelope["sequence"]
    save(devices)
    return 200, "verified", envelope


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        if self.path != "/operations/v1/reports":
            self.send_error(404)
            return
        body = self.rfile.read(int(self.headers.get("Content-Length", "0")))
        with lock:
            try:
                status, result, envelope = verdict(body)
            except (ValueError, KeyError) as e:
                status, result, envelope = 400, "malformed: %s" % e, None
            with open(RECEIVED, "a") as f:
                f.write(json.dumps({"status": status, "result": result, "envelope": envelope}) + "\n")
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.end_headers()
        self.wfile.write(json.dumps({"result": result}).encode())


def main():
    os.makedirs(STATE, exist_ok=True)
    if len(sys.argv) == 5 and sys.argv[1] == "enroll":
        devices = load()
        devices[sys.argv[3]] = {"org_id": sys.argv[2], "public_key": sys.argv[4]}
        save(devices)
        return
    serve_tls("127.0.0.1", Handler, STATE)


if __name__ == "__main__":
    main()
