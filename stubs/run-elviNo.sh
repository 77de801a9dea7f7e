#!/bin/bash
# Starts the elviNo service under mono-service (the stand-in for the Windows service control manager)
# with the gateway stand-in, a Mono registry and an event log of its own in the run folder.
# Usage: stubs/run-elviNo.sh [RUN_FOLDER]   (default: run/ at the root; build first: dotnet build Security.sln)
# Ctrl-C or SIGTERM stops the service through OnStop.
set -e
root="$(cd "$(dirname "$0")/.." && pwd)"
run="$(mkdir -p "${1:-$root/run}" && cd "${1:-$root/run}" && pwd)"
exe="$root/001_elviNo/src/bin/Debug/net48/elviNo.exe"
[ -f "$exe" ] || { echo "build first: dotnet build Security.sln" >&2; exit 1; }

if [ ! -d "$run/registry" ]; then
    cp -r "$root/stubs/registry" "$run/registry"
    # the content folder (CA bundle, cert folder) is the run folder
    sed -i "s|</values>|<value name=\"InstBaseContentDirectory\" type=\"string\">$run/</value>\n</values>|" \
        "$run/registry/LocalMachine/software/lanlevo/veldezo/parameters/values.xml"
fi
mkdir -p "$run/eventlog"
export MONO_REGISTRY_PATH="$run/registry"
export MONO_EVENTLOG_TYPE="local:$run/eventlog"
export PATH="$root/stubs/bin:$PATH"

# the gateway's certificate, made once and trusted by Mono for the current user
if [ ! -f "$run/gateway.crt" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=localhost/O=elviNo gateway stand-in $(date +%s%N)" \
        -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" \
        -keyout "$run/gateway.key" -out "$run/gateway.crt" 2>/dev/null
    cert-sync --quiet --user "$run/gateway.crt"
fi

python3 "$root/stubs/gateway.py" --cert "$run/gateway.crt" --keyfile "$run/gateway.key" &
gateway=$!
trap 'kill $gateway 2>/dev/null' EXIT

mono-service --no-daemon -l:"$run/elviNo.lock" -d:"$run" "$exe" &
service=$!
trap 'kill -TERM $service 2>/dev/null' INT TERM
echo "elviNo service started (pid $service); log: $run/eventlog/Application/"
while kill -0 $service 2>/dev/null; do
    wait $service || true
done
