#!/usr/bin/env bash
# Stand-in for Skylight's update service, part 1: its name and certificate. Points updates.example
# at 127.0.0.2 in /etc/hosts (a machine setting, not a code change) and makes a certificate for
# that name trusted by this machine (see ../tls/trusted-cert.sh). Run once, as root, before server.py.
set -euo pipefail
cd "$(dirname "$0")"
grep -q "updates.example" /etc/hosts || echo "127.0.0.2 updates.example" >> /etc/hosts
../tls/trusted-cert.sh state updates.example "DNS:updates.example" "Skylight updates stand-in"
