#!/usr/bin/env bash
# Starts the stand-in mediation server on https://localhost:7443 and then the host, whose standard input
# and output are its screen. The localhost certificate is made once and trusted in the system store.
#   stubs/starte.sh [ANGEBOTSORDNER]          server in the background (log: stubs/vermittlung.log), host in front
#   stubs/starte.sh server [ANGEBOTSORDNER]   the server alone, in front
#   stubs/starte.sh zertifikat                only the certificate (the tests' family API uses it too)
set -e
cd "$(dirname "$0")/.."
zert=/usr/local/share/ca-certificates/elvavik-standin.crt
schluessel=/etc/ssl/private/elvavik-standin.key
if [ ! -f "$zert" ] || [ ! -f "$schluessel" ]; then
    command -v openssl >/dev/null && command -v update-ca-certificates >/dev/null \
        || { apt-get update -qq && apt-get install -y -qq openssl ca-certificates >/dev/null; }
    mkdir -p "$(dirname "$schluessel")"
    openssl req -x509 -newkey rsa:2048 -nodes -days 825 -subj "/CN=localhost" \
        -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" -keyout "$schluessel" -out "$zert" 2>/dev/null
    chmod 600 "$schluessel"
    update-ca-certificates >/dev/null
fi
[ "$1" = zertifikat ] && exit 0
export Kestrel__Certificates__Default__Path="$zert" Kestrel__Certificates__Default__KeyPath="$schluessel"
if [ "$1" = server ]; then
    shift
    exec dotnet run --project stubs/Vermittlung -- "$@"
fi
dotnet build -v q stubs/Vermittlung >/dev/null
dotnet build -v q src >/dev/null
dotnet run --no-build --project stubs/Vermittlung -- "$@" > stubs/vermittlung.log 2>&1 &
server=$!
trap 'kill $server 2>/dev/null' EXIT
for _ in $(seq 50); do curl -s -o /dev/null https://localhost:7443/__down?bytes=1 && break; sleep 0.2; done
ELVAVIK_DURCHSATZPROBE=https://localhost:7443/ dotnet run --no-build --project src
