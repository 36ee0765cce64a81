#!/usr/bin/env bash
# The start: builds, starts the provisioning backend stand-in beside the service, puts the engine
# stand-in's provider blob where the payment provider reads it, and runs the service until
# Ctrl+C or SIGTERM. Settings: SecurityService/App.config and stubs/Backend/App.config.
set -e
cd "$(dirname "$0")"
dotnet build Security.sln -nologo -v q
# a culture with a name: the backend posts send it as Accept-Language
export MONO_IOMAP=all LANG=en_US.UTF-8
blobs="/usr/share/Intel/Intel(R) Security Assist"
mkdir -p "$blobs" && cp -n stubs/Engine/SgxProvision.blob "$blobs/" || true
mono stubs/Backend/bin/Debug/net48/ProvisioningBackend.exe &
backend=$!
trap 'kill $backend 2>/dev/null' EXIT
trap 'kill -TERM $service 2>/dev/null' INT TERM
mono SecurityService/bin/Debug/net48/SecurityService.exe &
service=$!
wait $service || wait $service
