"""Shared by the stand-in servers: an HTTPS server on ADDRESS:443 with the certificate
trusted-cert.sh made in STATE."""
import os, ssl
from http.server import ThreadingHTTPServer


def serve_tls(address, handler, state):
    server = ThreadingHTTPServer((address, 443), handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(os.path.join(state, "cert.pem"), os.path.join(state, "cert.key"))
    server.socket = context.wrap_socket(server.socket, server_side=True)
    server.serve_forever()
