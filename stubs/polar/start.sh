#!/usr/bin/env bash
# Starts the stand-in for Polar's license-key API (server.py), which always refuses. Once: makes a
# self-signed certificate for sandbox-api.polar.sh and api.polar.sh, has Mono trust it
# (cert-sync --user) and maps both names to this machine in /etc/hosts.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
state=${XDG_DATA_HOME:-$HOME/.local/share}/polar-stand-in
mkdir -p "$state"
if [ ! -f "$state/cert.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 825 -subj "/CN=sandbox-api.polar.sh" \
    -addext "subjectAltName=DNS:sandbox-api.polar.sh,DNS:api.polar.sh" \
    -keyout "$state/key.pem" -out "$state/cert.pem" 2>/dev/null
fi
cert-sync --user "$state/cert.pem" >/dev/null
grep -q "sandbox-api.polar.sh" /etc/hosts || echo "127.0.0.1 sandbox-api.polar.sh api.polar.sh" >> /etc/hosts
exec python3 "$here/server.py" "$state/cert.pem" "$state/key.pem"
