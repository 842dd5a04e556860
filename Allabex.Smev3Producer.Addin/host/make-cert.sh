#!/usr/bin/env bash
# Makes the test certificate the SMEV3 channel signs with (serial 5E3A0001, as bushost.xml names it)
# and puts it with its private key into Mono's LocalMachine/My store; does nothing when it is there.
set -euo pipefail
# certmgr lists the serial bytes in reverse order; grep reads all of its output (no -q: pipefail).
certmgr -list -c -m My 2>/dev/null | grep "Serial Number: 01003A5E" >/dev/null && exit 0
dir=$(mktemp -d)
openssl req -x509 -newkey rsa:2048 -nodes -keyout "$dir/key.pem" -out "$dir/cert.pem" -days 3650 \
  -subj "/CN=SMEV3 test producer" -set_serial 0x5E3A0001 2>/dev/null
openssl pkcs12 -export -in "$dir/cert.pem" -inkey "$dir/key.pem" -out "$dir/cert.pfx" -passout pass:test \
  -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1
certmgr -add -c -m -p test My "$dir/cert.pfx" >/dev/null
rm -rf "$dir"
