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
# the token's certificate, and in the store beside it another one with its key that is not on the token
for NAME in cert:"/CN=NorleBex Test Signer" other:"/C=EG/O=Other/CN=Other Signer"; do
  F=${NAME%%:*}
  [ -f $F.key ] || openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -keyout $F.key -out $F.pem \
    -subj "${NAME#*:}" 2> /dev/null
  openssl x509 -in $F.pem -outform DER -out $F.cer
  # Mono reads only the legacy PKCS#12 encryption
  openssl pkcs12 -export -in $F.pem -inkey $F.key -out $F.pfx -passout pass:test \
    -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1
  certmgr -add -c My $F.cer > /dev/null
  certmgr -importKey -c -p test My $F.pfx > /dev/null
done
pkcs11-tool --module "$LIB" --token-label NorleBex --login --pin "$PIN" --write-object cert.cer \
  --type cert --id 01 --label NorleBex > /dev/null 2>&1
touch "$HOME/app.properties"
sed -i '/^dllFilePath=/d' "$HOME/app.properties"
echo "dllFilePath=$LIB" >> "$HOME/app.properties"
echo "Token ready: label NorleBex, user PIN $PIN, library $LIB"
