#!/usr/bin/env bash
# Makes a SoftHSM2 token that stands in for the trader's smart card: one RSA key and its self-signed
# certificate, in DIR with its own softhsm2.conf. Usage: stubs/make-test-card.sh DIR
set -euo pipefail
dir=$(realpath -m "${1:?usage: make-test-card.sh DIR}")
module=/usr/lib/softhsm/libsofthsm2.so
pin=1234
rm -rf "$dir" && mkdir -p "$dir/tokens"
printf 'directories.tokendir = %s/tokens\nobjectstore.backend = file\nlog.level = ERROR\n' "$dir" > "$dir/softhsm2.conf"
export SOFTHSM2_CONF="$dir/softhsm2.conf"
softhsm2-util --init-token --free --label "G2B test card" --so-pin 12345678 --pin "$pin" > /dev/null
tmp=$(mktemp -d)
trap 'rm -rf "$tmp"' EXIT
openssl req -x509 -newkey rsa:2048 -nodes -days 365 -keyout "$tmp/key.pem" -out "$tmp/cert.pem" \
	-subj "/CN=Test Trader/O=Test Trading Ltd" -addext "keyUsage=critical,digitalSignature,nonRepudiation,keyEncipherment" 2> /dev/null
openssl pkcs8 -topk8 -nocrypt -in "$tmp/key.pem" -outform DER -out "$tmp/key.der"
openssl x509 -in "$tmp/cert.pem" -outform DER -out "$tmp/cert.der"
card=(pkcs11-tool --module "$module" --token-label "G2B test card" --login --pin "$pin" --id 01 --label "Test Trader")
"${card[@]}" --write-object "$tmp/key.der" --type privkey --usage-sign --sensitive > /dev/null
"${card[@]}" --write-object "$tmp/cert.der" --type cert > /dev/null
echo "export SOFTHSM2_CONF=$dir/softhsm2.conf"
echo "PIN: $pin"
