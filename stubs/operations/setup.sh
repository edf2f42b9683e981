#!/usr/bin/env bash
# Stand-in for a Skylight Operations workspace backend, part 1: its certificate, for "localhost",
# trusted by this machine (see ../tls/trusted-cert.sh). Run once, as root, before server.py.
set -euo pipefail
cd "$(dirname "$0")"
../tls/trusted-cert.sh state localhost "DNS:localhost,IP:127.0.0.1" "Skylight Operations stand-in"
