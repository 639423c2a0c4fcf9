#!/bin/bash
# Set-up of this machine for the start and the test commands (as root): installs the Debian
# packages they need that are missing (the one list of both), maps the host names the program and
# the API-keys answer use to 127.0.0.1 in /etc/hosts (each line only when missing), makes a
# throwaway CA and a server certificate for them, and has the system and Mono trust that CA.
set -e
packages="mono-complete ca-certificates-mono libgdiplus xvfb trayer ffmpeg espeak-ng pocketsphinx-en-us openssl"
missing=$(for p in $packages; do dpkg-query -W -f='${Status}' "$p" 2>/dev/null | grep -q "ok installed" || echo "$p"; done)
if [ -n "$missing" ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y $missing
fi

state=${STUBS_STATE:-/tmp/cydania-stubs}
hosts="www.cydania.example cydania.example updates.example api.anthropic.com api.openai.com api.deepgram.com api.mistral.ai s3.eu-central-003.backblazeb2.com"
for host in $hosts; do
  grep -qE "^127\.0\.0\.1[[:space:]]+$host([[:space:]]|\$)" /etc/hosts || echo "127.0.0.1 $host" >> /etc/hosts
done

tls=$state/tls
trusted=/usr/local/share/ca-certificates/cydania-stand-in-ca.crt
mkdir -p "$tls"
if [ ! -f "$tls/server.crt" ] || ! cmp -s "$tls/ca.crt" "$trusted"; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=cydania stand-in CA" \
    -keyout "$tls/ca.key" -out "$tls/ca.crt" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=cydania stand-ins" \
    -keyout "$tls/server.key" -out "$tls/server.csr" 2>/dev/null
  { printf 'subjectAltName='; printf 'DNS:%s,' $hosts | sed 's/,$//'; printf '\nbasicConstraints=CA:FALSE\nextendedKeyUsage=serverAuth\n'; } > "$tls/ext.cnf"
  openssl x509 -req -days 825 -in "$tls/server.csr" -CA "$tls/ca.crt" -CAkey "$tls/ca.key" -CAcreateserial \
    -extfile "$tls/ext.cnf" -out "$tls/server.crt" 2>/dev/null
  cp "$tls/ca.crt" "$trusted"
  update-ca-certificates >/dev/null
  cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
fi
