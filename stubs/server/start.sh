#!/usr/bin/env bash
# Starts the stand-in update server (nginx.conf) in the background on https://localhost:8443. The CA
# and the certificate for localhost and 127.0.0.1 are made in a scratch folder, and Mono trusts the
# CA for the current user only. Each CA gets a subject of its own: cert-sync --user drops a CA of the
# same subject from Mono's store and adds the new one only on its next run.
set -eu
here=$(cd "$(dirname "$0")" && pwd); top=$(cd "$here/../.." && pwd); run=${BRADEVO_SERVER_RUN:-/tmp/bradevo-server}
mkdir -p "$run"
if [ ! -f "$run/server.crt" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=BradeVo stand-in CA $(date +%s%N)" -keyout "$run/ca.key" -out "$run/ca.crt" 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout "$run/server.key" -out "$run/server.csr" 2>/dev/null
    printf 'subjectAltName=DNS:localhost,IP:127.0.0.1\n' > "$run/san.ext"
    openssl x509 -req -in "$run/server.csr" -CA "$run/ca.crt" -CAkey "$run/ca.key" -CAcreateserial -days 365 -extfile "$run/san.ext" -out "$run/server.crt" 2>/dev/null
fi
cert-sync --user "$run/ca.crt" >/dev/null
sed -e "s#@TOP@#$top#g" -e "s#@RUN@#$run#g" "$here/nginx.conf" > "$run/nginx.conf"
"$here/stop.sh"
nginx -p "$run" -c "$run/nginx.conf"
