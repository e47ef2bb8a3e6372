#!/usr/bin/env bash
# Stand-in for Amazon S3 and Cloudflare R2: runs COMMAND... against an S3-compatible server on
# 127.0.0.1 (server.js, @20minutes/s3rver). Installs the package when missing, makes a self-signed
# certificate, starts the server, points AWSSDK at it through AWS_ENDPOINT_URL_S3 and lets .NET trust
# it through SSL_CERT_FILE, runs the command, stops the server and exits with the command's status.
# Usage: stubs/s3/run.sh COMMAND...
set -eu
here=$(cd "$(dirname "$0")" && pwd)
[ -d "$here/node_modules" ] || (cd "$here" && npm ci --no-audit --no-fund --loglevel=error)
mkdir -p "$here/cert"
if [ ! -f "$here/cert/cert.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=127.0.0.1" \
    -addext "subjectAltName=IP:127.0.0.1" -keyout "$here/cert/key.pem" -out "$here/cert/cert.pem" 2>/dev/null
  cat /etc/ssl/certs/ca-certificates.crt "$here/cert/cert.pem" > "$here/cert/bundle.pem"
fi
data=$(mktemp -d)
export S3_BUCKETS=${S3_BUCKETS:-storage,r2-storage,ACME,GLOBEX}
# The legacy provider: a truncated listing's continuation token is DES, which OpenSSL 3 keeps there.
node --openssl-legacy-provider "$here/server.js" "$data/objects" "$here/cert/key.pem" "$here/cert/cert.pem" "$data/port" &
server=$!
trap 'kill $server 2>/dev/null; rm -rf "$data"' EXIT
for _ in $(seq 100); do [ -s "$data/port" ] && break; sleep 0.1; done
[ -s "$data/port" ] || { echo "S3 stand-in did not start" >&2; exit 1; }
export AWS_ENDPOINT_URL_S3="https://127.0.0.1:$(cat "$data/port")"
export SSL_CERT_FILE="$here/cert/bundle.pem"
"$@"
