#!/usr/bin/env bash
# Stand-in for the download host https://downloads.example: Debian's nginx serving a published
# site folder over TLS on 127.0.0.1:443.
#   stubs/host/host.sh start <site folder>   makes (once) a local CA and a certificate for
#                                            downloads.example, trusts the CA, maps the name to
#                                            127.0.0.1 and starts nginx
#   stubs/host/host.sh stop
# Everything it writes stays under out/host, apart from the CA store and /etc/hosts.
set -euo pipefail
name=downloads.example
state="$(cd "$(dirname "$0")/../.." && pwd)/out/host"
mkdir -p "$state/tmp"
stop() {
  if [ -f "$state/nginx.pid" ]; then
    kill "$(cat "$state/nginx.pid")" 2>/dev/null || true
    for _ in $(seq 50); do [ -f "$state/nginx.pid" ] || break; sleep 0.1; done
    rm -f "$state/nginx.pid"
  fi
}
case "${1:-}" in
  stop) stop; exit 0 ;;
  start) site="$(cd "${2:?site folder}" && pwd)" ;;
  *) echo "usage: $0 start <site folder> | stop" >&2; exit 2 ;;
esac
if [ ! -f "$state/ca.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=JALVALOR development CA" \
    -keyout "$state/ca.key" -out "$state/ca.crt" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=$name" -keyout "$state/server.key" -out "$state/server.csr" 2>/dev/null
  printf 'subjectAltName=DNS:%s\nbasicConstraints=CA:FALSE\nextendedKeyUsage=serverAuth\n' "$name" > "$state/server.ext"
  openssl x509 -req -in "$state/server.csr" -CA "$state/ca.crt" -CAkey "$state/ca.key" -CAcreateserial \
    -days 825 -extfile "$state/server.ext" -out "$state/server.crt" 2>/dev/null
fi
if ! cmp -s "$state/ca.crt" /usr/local/share/ca-certificates/jalvalor-dev-ca.crt; then
  cp "$state/ca.crt" /usr/local/share/ca-certificates/jalvalor-dev-ca.crt
  update-ca-certificates --fresh >/dev/null 2>&1
  # A CA that replaces an earlier one under the same name reaches Mono's store only this way.
  if command -v cert-sync >/dev/null; then cert-sync --quiet /etc/ssl/certs/ca-certificates.crt; fi
fi
grep -qE "^127\.0\.0\.1[[:space:]]+$name\$" /etc/hosts || echo "127.0.0.1 $name" >> /etc/hosts
cat > "$state/nginx.conf" <<CONF
user root;
worker_processes 1;
pid $state/nginx.pid;
error_log $state/error.log;
events { }
http {
  access_log $state/access.log;
  client_body_temp_path $state/tmp;
  types { application/json json; application/zip zip; }
  default_type application/octet-stream;
  server {
    listen 127.0.0.1:443 ssl;
    server_name $name;
    ssl_certificate $state/server.crt;
    ssl_certificate_key $state/server.key;
    root $site;
    location / { try_files \$uri =404; }
  }
}
CONF
stop
nginx -c "$state/nginx.conf"
