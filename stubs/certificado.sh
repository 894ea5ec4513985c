#!/bin/bash
# Stand-in for the user's installed certificate: makes a test CA and a user certificate issued by
# it with openssl, and installs them into Mono's CurrentUser store (the CA as trusted, the user's
# certificate with its private key in My). Does nothing when the certificate is already there.
set -e
loja=~/.config/.mono
if certmgr -list -c My 2>/dev/null | grep -q "DeskTAD Teste"; then exit 0; fi
pasta=$(mktemp -d)
cd "$pasta"
openssl req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.pem -days 3650 -subj "/CN=DeskTAD CA Teste" 2>/dev/null
openssl req -newkey rsa:2048 -nodes -keyout usuario.key -out usuario.csr -subj "/CN=DeskTAD Teste" 2>/dev/null
echo "keyUsage=digitalSignature,nonRepudiation" > extensoes
openssl x509 -req -in usuario.csr -CA ca.pem -CAkey ca.key -CAcreateserial -days 730 -extfile extensoes -out usuario.pem 2>/dev/null
openssl pkcs12 -export -in usuario.pem -inkey usuario.key -out usuario.pfx -passout pass:teste \
  -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1
mkdir -p "$loja/new-certs/Trust" "$loja/certs"
cp ca.pem "$loja/new-certs/Trust/$(openssl x509 -hash -noout -in ca.pem).0"
certmgr -add -c -p teste My usuario.pfx > /dev/null
ln -sfn My "$loja/certs/MY"
rm -rf "$pasta"
