#!/usr/bin/env bash
# Makes the certificate of the stand-in for GitHub's REST API (a test stand-in, not GitHub): self-signed
# for 127.0.0.1 and localhost, as certs/localhost.pfx (no password) and certs/localhost.crt, and trusted
# system-wide, so .NET's HttpClient and curl accept it. Run as root; running it again changes nothing.
set -euo pipefail
dir="$(cd "$(dirname "$0")" && pwd)/certs"
trusted=/usr/local/share/ca-certificates/beltatra-standin.crt

if ! command -v openssl >/dev/null || ! command -v update-ca-certificates >/dev/null; then
  apt-get update -qq && apt-get install -y -qq openssl ca-certificates
fi

mkdir -p "$dir"
# A new pair only when one is missing or the certificate ends within a day.
if [ ! -s "$dir/localhost.pfx" ] || ! openssl x509 -checkend 86400 -noout -in "$dir/localhost.crt" >/dev/null 2>&1; then
  openssl req -x509 -newkey rsa:2048 -sha256 -days 825 -nodes -subj "/CN=localhost" \
    -keyout "$dir/localhost.key" -out "$dir/localhost.crt" \
    -addext "subjectAltName=IP:127.0.0.1,DNS:localhost" -addext "basicConstraints=critical,CA:FALSE" \
    -addext "keyUsage=critical,digitalSignature,keyEncipherment" -addext "extendedKeyUsage=serverAuth" 2>/dev/null
  openssl pkcs12 -export -inkey "$dir/localhost.key" -in "$dir/localhost.crt" -out "$dir/localhost.pfx" -passout pass:
fi

if ! cmp -s "$dir/localhost.crt" "$trusted"; then
  cp "$dir/localhost.crt" "$trusted"
  update-ca-certificates >/dev/null
fi
echo "stand-in certificate: $dir/localhost.pfx (trusted as $trusted)"
