#!/usr/bin/env bash
# Stand-in for the signing token and the Windows certificate store, which can't be had here:
# a SoftHSM2 token (label NorleBex, user PIN 1234) holding a test certificate, and the same
# certificate with its private key in Mono's CurrentUser "My" store. Safe to run again.
set -euo pipefail
LIB=/usr/lib/softhsm/libsofthsm2.so
PIN=1234
DIR="$HOME/.norlebex-token"
mkdir -p "$DIR"
cd "$DIR"
softhsm2-util --delete-token --token NorleBex > /dev/null 2>&1 || true
softhsm2-util --init-token --free --label NorleBex --so-pin 5678 --pin "$PIN" > /dev/null
# the code signs with a store certificate whose subject holds a comma
[ -f cert.pem ] || openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -keyout key.pem -out cert.pem \
  -subj "/C=EG/O=NorleBex Test/CN=NorleBex Test Signer" 2> /dev/null
openssl x509 -in cert.pem -outform DER -out cert.cer
pkcs11-tool --module "$LIB" --token-label NorleBex --login --pin "$PIN" --write-object cert.cer \
  --type cert --id 01 --label NorleBex > /dev/null 2>&1
# Mono reads only the legacy PKCS#12 encryption
openssl pkcs12 -export -in cert.pem -inkey key.pem -out cert.pfx -passout pass:test \
  -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1
certmgr -add -c My cert.cer > /dev/null
certmgr -importKey -c -p test My cert.pfx > /dev/null
touch "$HOME/app.properties"
sed -i '/^dllFilePath=/d' "$HOME/app.properties"
echo "dllFilePath=$LIB" >> "$HOME/app.properties"
echo "Token ready: label NorleBex, user PIN $PIN, library $LIB"
