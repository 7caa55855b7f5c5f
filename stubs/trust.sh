#!/bin/sh
# Part of the stand-in servers: makes a test CA and a server certificate for the hosts that
# stubs/server.py stands in for (once, in CERTS), and adds the CA to Mono's user store under the
# config folder CONFIG (XDG_CONFIG_HOME, which is also where Config.Home lies).
# Usage: stubs/trust.sh CERTS CONFIG
set -e
certs=$1; mkdir -p "$certs" "$2"
if [ ! -f "$certs/server.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=Landaren test CA" \
    -keyout "$certs/ca.key" -out "$certs/ca.pem" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=launcher-site.example" \
    -keyout "$certs/server.key" -out "$certs/server.csr" 2>/dev/null
  printf 'subjectAltName=DNS:launcher-site.example,DNS:piston-meta.mojang.com,DNS:piston-data.mojang.com,DNS:soltatec.github.io,DNS:github.com,DNS:elsewhere.example\n' > "$certs/san.ext"
  openssl x509 -req -in "$certs/server.csr" -CA "$certs/ca.pem" -CAkey "$certs/ca.key" -CAcreateserial \
    -days 30 -extfile "$certs/san.ext" -out "$certs/server.pem" 2>/dev/null
fi
XDG_CONFIG_HOME=$2 cert-sync --quiet --user "$certs/ca.pem"
