#!/usr/bin/env bash
# Starts the stand-in for the Studio web service (server.py) on 127.0.0.1:443 in the background,
# with a self-signed certificate that Mono trusts and studio.obvilia.example pointed at this
# machine in /etc/hosts. Safe to run twice: it does only what is not done yet.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
host=studio.obvilia.example
if [ ! -f "$here/cert.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=$host" -addext "subjectAltName=DNS:$host" \
    -keyout "$here/key.pem" -out "$here/cert.pem" 2>/dev/null
fi
# Mono's BTLS store names a certificate by its subject, so an older one for the same name would stay.
rm -f ~/.config/.mono/new-certs/Trust/"$(openssl x509 -subject_hash -noout -in "$here/cert.pem")".0
cert-sync --quiet --user "$here/cert.pem"
grep -q "[[:space:]]$host\$" /etc/hosts || echo "127.0.0.1 $host" >> /etc/hosts
answers() { curl -s -o /dev/null --cacert "$here/cert.pem" "https://$host/api/products"; }
if ! answers; then
  nohup python3 "$here/server.py" > "$here/server.log" 2>&1 &
  for _ in $(seq 50); do answers && break; sleep 0.2; done
  answers
fi
