#!/usr/bin/env bash
# Starts what the app needs on this machine, blob storage (Azurite, from npm) and the mobile service
# stand-in (stubs/MobileService), then either the app or the tests:
#   ./dev.sh start    the app, with the sign-in account from MOBILE_SERVICE_ACCOUNT; data kept in .dev/
#   ./dev.sh test     the tests, on fresh data, under their own Xvfb when DISPLAY is not set
# Run as root: blob storage serves HTTPS on port 443 and its name goes into /etc/hosts.
set -euo pipefail
cd "$(dirname "$0")"
mode=${1:?start or test}
state=$PWD/.dev
data=$state/data
[ "$mode" = test ] && data=$(mktemp -d)
mkdir -p "$state" "$data"

# Blob storage answers at the production-style address that the page builds.
blobhost=devstoreaccount1.blob.localhost
if [ ! -f "$state/cert.pem" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=$blobhost" \
        -addext "subjectAltName=DNS:$blobhost" -keyout "$state/key.pem" -out "$state/cert.pem" 2>/dev/null
    echo "devstoreaccount1:$(openssl rand -base64 64 | tr -d '\n')" > "$state/account"
fi
grep -q "$blobhost" /etc/hosts || echo "127.0.0.1 $blobhost" >> /etc/hosts
cat /etc/ssl/certs/ca-certificates.crt "$state/cert.pem" > "$state/ca.pem"
export SSL_CERT_FILE=$state/ca.pem AZURITE_ACCOUNTS=$(cat "$state/account")
export MOBILE_SERVICE_URL=http://127.0.0.1:5080/

[ -d node_modules ] || npm ci --no-audit --no-fund
dotnet build tests -v q -nologo

pids=()
stop() { kill "${pids[@]}" 2>/dev/null || true; wait 2>/dev/null || true; }
trap stop EXIT
node_modules/.bin/azurite-blob --blobHost 127.0.0.1 --blobPort 443 --cert "$state/cert.pem" --key "$state/key.pem" \
    --location "$data/blobs" --skipApiVersionCheck --loose --silent &
pids+=($!)
dotnet stubs/MobileService/bin/Debug/net10.0/MobileService.dll --urls "$MOBILE_SERVICE_URL" --DataDir "$data" --Logging:LogLevel:Default=Warning \
    --Storage "DefaultEndpointsProtocol=https;AccountName=devstoreaccount1;AccountKey=${AZURITE_ACCOUNTS#*:};EndpointSuffix=localhost" &
pids+=($!)
until curl -so /dev/null "$MOBILE_SERVICE_URL" && curl -so /dev/null --cacert "$state/cert.pem" "https://$blobhost/"; do sleep 0.5; done

if [ "$mode" = start ]; then
    XDG_CURRENT_DESKTOP=GNOME dbus-run-session -- dotnet src/bin/Debug/net10.0/mykleinanzeigeapp.dll
else
    if [ -z "${DISPLAY:-}" ]; then
        Xvfb :57 -screen 0 1280x800x24 & pids+=($!)
        export DISPLAY=:57
    fi
    XDG_DATA_HOME=$data dotnet test tests --no-build
fi
