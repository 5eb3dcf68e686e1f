#!/usr/bin/env bash
# Starts the portal stand-in on https://localhost (port 443) as root: builds it, makes a
# self-signed certificate for localhost, puts it (with its key, as a PKCS#12 file) where the server
# and Mono's trust store find it, and runs the server in the foreground.
# Usage: bash stubs/portal/start.sh [client_id] [client_secret]
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
client_id=${1:-local.bi_data}
client_secret=${2:-bi_data_secret}
dotnet build -nologo -v q "$here/Portal.csproj" -o "$here/bin/portal" >&2
cert=/usr/local/share/ca-certificates/bi-data-portal.crt
listener=~/.config/.mono/httplistener
if [ ! -f "$cert" ] || [ ! -f "$listener/443.pfx" ]; then
  tmp=$(mktemp -d)
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost" \
    -addext "subjectAltName=DNS:localhost" -keyout "$tmp/key.pem" -out "$tmp/cert.pem" 2>/dev/null
  mkdir -p "$listener"
  # Mono's own 443.cer/443.pvk pair, made by earlier versions, fails the handshake for some keys
  rm -f "$listener/443.cer" "$listener/443.pvk"
  openssl pkcs12 -export -in "$tmp/cert.pem" -inkey "$tmp/key.pem" -out "$listener/443.pfx" -passout pass: \
    -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1
  cp "$tmp/cert.pem" "$cert"
  update-ca-certificates >&2
  # The hook drops a new certificate from Mono's store when an older one of the same subject was there
  cert-sync /etc/ssl/certs/ca-certificates.crt >&2
  rm -rf "$tmp"
fi
cp "$here/data.json" "$here/bin/portal/data.json"
exec mono "$here/bin/portal/Portal.exe" "$client_id" "$client_secret"
