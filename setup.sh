#!/bin/sh
# Installs with apt-get the Debian packages that the build, the tests and the start need.
set -e
need=""
for p in mono-runtime mono-devel libmono-system-windows-forms4.0-cil libmono-system-web-extensions4.0-cil libgdiplus xvfb openvpn openssl; do
    dpkg -s "$p" >/dev/null 2>&1 || need="$need $p"
done
if [ -n "$need" ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y $need
fi
