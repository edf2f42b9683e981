#!/usr/bin/env bash
# Shared by the stand-in servers' setup: a certificate for one name, signed by a private authority
# of that stand-in, and this machine (and Mono, which keeps its own store) made to trust the
# authority. Usage: trusted-cert.sh STATE_FOLDER NAME SUBJECT_ALT_NAMES LABEL
# Writes STATE_FOLDER/cert.pem and STATE_FOLDER/cert.key; run as root.
set -euo pipefail
state=$1 name=$2 alt=$3 label=$4
mkdir -p "$state"
if [ ! -f "$state/cert.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=$label CA" -keyout "$state/ca.key" -out "$state/ca.pem"
  openssl req -newkey rsa:2048 -nodes -subj "/CN=$name" -keyout "$state/cert.key" -out "$state/cert.csr"
  printf 'subjectAltName=%s\nextendedKeyUsage=serverAuth\n' "$alt" > "$state/ext.cnf"
  openssl x509 -req -in "$state/cert.csr" -CA "$state/ca.pem" -CAkey "$state/ca.key" -CAcreateserial -days 365 \
    -extfile "$state/ext.cnf" -out "$state/cert.pem"
fi
cp "$state/ca.pem" "/usr/local/share/ca-certificates/$(echo "$label" | tr ' A-Z' '-a-z').crt"
update-ca-certificates >/dev/null
cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
