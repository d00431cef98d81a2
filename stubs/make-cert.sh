#!/usr/bin/env bash
# Makes the self-signed certificate of the DorbeVio API stand-in (stubs/DorbeVioServer) for
# 127.0.0.1 and localhost, if there is none, and adds it to this machine's trust store, so that the
# app's plain HttpClient trusts the stand-in. Needs root (update-ca-certificates). The files in
# stubs/certs/ are not committed.
set -euo pipefail
certs="$(cd "$(dirname "$0")" && pwd)/certs"
mkdir -p "$certs"
if [[ ! -f $certs/localhost.crt || ! -f $certs/localhost.key ]]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 825 -subj "/CN=localhost" \
    -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" -addext "extendedKeyUsage=serverAuth" \
    -keyout "$certs/localhost.key" -out "$certs/localhost.crt" 2>/dev/null
fi
trusted=/usr/local/share/ca-certificates/dorbevio-stub.crt
if ! cmp -s "$certs/localhost.crt" "$trusted"; then
  cp "$certs/localhost.crt" "$trusted"
  update-ca-certificates >/dev/null
fi
