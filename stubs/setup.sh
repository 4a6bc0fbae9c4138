#!/usr/bin/env bash
# Sets this machine up for the stand-in of the DORVOLIN server (stubs/Server), as root; safe to run again:
# Mono, a certificate for the server's three names that the system and Mono trust, and those names on 127.0.0.1.
set -e
cd "$(dirname "$0")"
if ! command -v mono >/dev/null; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y mono-devel
fi
mkdir -p cert
if [ ! -f cert/server.crt ] || [ ! -f cert/server.key ]; then
  # a subject of its own, so that Mono's store, which files certificates by subject, does not drop it for an older one
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=DORVOLIN stand-in $(date +%s%N)" \
    -addext "subjectAltName=DNS:playserver.example,DNS:portal.example,DNS:download.portal.example" \
    -keyout cert/server.key -out cert/server.crt
fi
if ! cmp -s cert/server.crt /usr/local/share/ca-certificates/dorvolin-stand-in.crt; then
  cp cert/server.crt /usr/local/share/ca-certificates/dorvolin-stand-in.crt
  update-ca-certificates
fi
grep -q "download.portal.example" /etc/hosts || echo "127.0.0.1 playserver.example portal.example download.portal.example" >> /etc/hosts
