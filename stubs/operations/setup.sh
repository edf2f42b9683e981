#!/usr/bin/env bash
# Stand-in for a Skylight Operations workspace backend, part 1: its certificate. Makes a private
# certificate authority and a certificate for "localhost" signed by it (in ./state), and makes this
# machine trust that authority: the system store and Mono's own. Run once, as root, before server.py.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p state
if [ ! -f state/localhost.pem ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=Skylight Operations stand-in CA" \
    -keyout state/ca.key -out state/ca.pem
  openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout state/localhost.key -out state/localhost.csr
  printf 'subjectAltName=DNS:localhost,IP:127.0.0.1\nextendedKeyUsage=serverAuth\n' > state/ext.cnf
  openssl x509 -req -in state/localhost.csr -CA state/ca.pem -CAkey state/ca.key -CAcreateserial -days 365 \
    -extfile state/ext.cnf -out state/localhost.pem
fi
cp state/ca.pem /usr/local/share/ca-certificates/skylight-operations-stand-in.crt
update-ca-certificates >/dev/null
# Mono keeps its own store of trusted authorities.
cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
