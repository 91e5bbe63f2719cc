#!/usr/bin/env bash
# Readies this machine for the sign-in server stand-in and starts it: the test domain's
# psdiscover. name points at 127.0.0.1 in /etc/hosts, and the server's certificate for it is made
# and trusted through the system's store. With --setup-only it stops there (CI and the tests start
# the server themselves).
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
host="psdiscover.jalmerix.test"
mkdir -p "$here/certs"
if [ ! -f "$here/certs/psdiscover.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=$host" -addext "subjectAltName=DNS:$host" \
    -keyout "$here/certs/psdiscover.key" -out "$here/certs/psdiscover.crt" 2>/dev/null
fi
cp "$here/certs/psdiscover.crt" /usr/local/share/ca-certificates/psdiscover-jalmerix-test.crt
update-ca-certificates --fresh >/dev/null 2>&1
grep -q " $host\$" /etc/hosts || echo "127.0.0.1 $host" >> /etc/hosts
[ "${1:-}" = "--setup-only" ] && exit 0
exec dotnet run --project "$here" -- "${1:-$here/server.sample.json}"
