#!/bin/sh
# Stand-in for the online progress service: makes a throwaway certificate, has Mono trust it for this HOME, runs the service.
# Usage: sh stubs/sync-service/start.sh   (address from TYPOVELLE_CLOUD_ORIGIN, default https://localhost:8443; the app needs the same value)
set -e
here=$(cd "$(dirname "$0")" && pwd)
origin=${TYPOVELLE_CLOUD_ORIGIN:-https://localhost:8443}
exe=$here/bin/Debug/net48/SyncService.exe
[ -f "$exe" ] || dotnet build "$here" -nologo -v q >&2
cert=$here/bin/cert
if [ ! -f "$cert/server.pfx" ]; then
  mkdir -p "$cert"
  openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=Typovelle sync stand-in CA $(date +%s)" -keyout "$cert/ca.key" -out "$cert/ca.crt" \
    -addext basicConstraints=critical,CA:TRUE -addext keyUsage=critical,keyCertSign,cRLSign 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout "$cert/server.key" -out "$cert/server.csr" 2>/dev/null
  printf 'subjectAltName=DNS:localhost,IP:127.0.0.1\nbasicConstraints=CA:FALSE\nextendedKeyUsage=serverAuth\n' > "$cert/server.ext"
  openssl x509 -req -in "$cert/server.csr" -CA "$cert/ca.crt" -CAkey "$cert/ca.key" -CAcreateserial -days 30 -extfile "$cert/server.ext" -out "$cert/server.crt" 2>/dev/null
  openssl pkcs12 -export -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -passout pass:stand-in -inkey "$cert/server.key" -in "$cert/server.crt" -out "$cert/server.pfx"
fi
cert-sync --user "$cert/ca.crt" >&2
exec mono "$exe" "$origin" "$cert/server.pfx" stand-in
