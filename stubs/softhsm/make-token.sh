#!/usr/bin/env bash
# Stand-in for the e-signature card: a SoftHSM2 token (Debian's softhsm2, a real PKCS#11 module)
# holding an RSA key and a certificate for the test identity (serialNumber=10000000146), under the
# test PIN 123456. Usage: bash stubs/softhsm/make-token.sh [DIR ...]
# Each DIR is a build folder (beside PridaTix.exe) whose appsettings.json gets the one module
# setting "Pkcs11Modules": {"softhsm": "/usr/lib/softhsm/libsofthsm2.so"}.
# Run the client with SOFTHSM2_CONF=stubs/softhsm/token/softhsm2.conf (absolute path).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
token="$here/token"
module=/usr/lib/softhsm/libsofthsm2.so
rm -rf "$token" && mkdir -p "$token/store"
printf 'directories.tokendir = %s/store\nobjectstore.backend = file\nlog.level = ERROR\n' "$token" > "$token/softhsm2.conf"
export SOFTHSM2_CONF="$token/softhsm2.conf"
openssl req -x509 -newkey rsa:2048 -nodes -utf8 -days 365 -keyout "$token/key.pem" -out "$token/cert.pem" \
  -subj "/C=TR/serialNumber=10000000146/CN=Ayşe Yılmaz" 2>/dev/null
openssl pkcs8 -topk8 -nocrypt -in "$token/key.pem" -out "$token/key.p8"
openssl x509 -in "$token/cert.pem" -outform der -out "$token/cert.der"
softhsm2-util --init-token --free --label PridaTix --pin 123456 --so-pin 12345678 >/dev/null
softhsm2-util --import "$token/key.p8" --token PridaTix --label login --id 01 --pin 123456 >/dev/null
pkcs11-tool --module "$module" --token-label PridaTix --login --pin 123456 \
  --write-object "$token/cert.der" --type cert --id 01 --label login >/dev/null
rm -f "$token/key.pem" "$token/key.p8"
for dir in "$@"; do
  python3 - "$dir/appsettings.json" "$module" <<'PY'
import json, sys
path, module = sys.argv[1], sys.argv[2]
settings = json.load(open(path, encoding="utf-8"))
settings["Pkcs11Modules"] = {"softhsm": module}
json.dump(settings, open(path, "w", encoding="utf-8"), indent=2)
PY
done
echo "SoftHSM token ready: SOFTHSM2_CONF=$SOFTHSM2_CONF"
