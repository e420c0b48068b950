#!/usr/bin/env bash
# Readies this machine for the licence server stand-in (server.py) and starts it in the background:
# a TLS certificate for wbkiz-license.example made here and trusted by the system and Mono,
# wbkiz-license.example pointed at 127.0.0.1, HTTPS on 127.0.0.1:443. Run as root; run again, it adds nothing twice.
set -euo pipefail
host=wbkiz-license.example
dir=/var/lib/wbkiz-license-stand-in
trusted=/usr/local/share/ca-certificates/$host.crt
mkdir -p "$dir"
if [ ! -f "$dir/cert.pem" ] || [ ! -f "$dir/key.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=$host" -addext "subjectAltName=DNS:$host" \
    -keyout "$dir/key.pem" -out "$dir/cert.pem" 2>/dev/null
fi
if ! cmp -s "$dir/cert.pem" "$trusted"; then
  cp "$dir/cert.pem" "$trusted"
  update-ca-certificates >/dev/null 2>&1
fi
grep -qE "^127\.0\.0\.1[[:space:]]+$host\$" /etc/hosts || echo "127.0.0.1 $host" >> /etc/hosts
up() { (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null; }
if ! up; then
  nohup python3 "$(dirname "$0")/server.py" "$dir/cert.pem" "$dir/key.pem" >"$dir/server.log" 2>&1 &
  for _ in $(seq 50); do up && break; sleep 0.2; done
  up || { cat "$dir/server.log"; exit 1; }
fi
echo "licence stand-in: https://$host on 127.0.0.1:443"
