#!/usr/bin/env bash
# Stand-in for Skylight's update service, part 1: its name and certificate. Points updates.example
# at 127.0.0.2 in /etc/hosts (a machine setting, not a code change), makes a certificate for that
# name from a private authority (in ./state), and makes this machine and Mono trust the authority.
# Run once, as root, before server.py.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p state
grep -q "updates.example" /etc/hosts || echo "127.0.0.2 updates.example" >> /etc/hosts
if [ ! -f state/updates.pem ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=Skylight updates stand-in CA" \
    -keyout state/ca.key -out state/ca.pem
  openssl req -newkey rsa:2048 -nodes -subj "/CN=updates.example" -keyout state/updates.key -out state/updates.csr
  printf 'subjectAltName=DNS:updates.example\nextendedKeyUsage=serverAuth\n' > state/ext.cnf
  openssl x509 -req -in state/updates.csr -CA state/ca.pem -CAkey state/ca.key -CAcreateserial -days 365 \
    -extfile state/ext.cnf -out state/updates.pem
fi
cp state/ca.pem /usr/local/share/ca-certificates/skylight-updates-stand-in.crt
update-ca-certificates >/dev/null
cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
