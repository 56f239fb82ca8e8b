#!/usr/bin/env bash
# Builds everything and runs all tests on Linux under Mono, against the stand-ins in stubs/:
# lib_dfu.so for the vendor's lib_dfu.dll, and a socat pty pair for the module's serial line.
set -euo pipefail
cd "$(dirname "$0")/.."
out="$PWD/tests/bin/Debug/net48"

dotnet build src/Melody_DFU.csproj
dotnet build tests/Melody_DFU.Tests.csproj
gcc -shared -fPIC -pthread -o "$out/lib_dfu.so" stubs/lib_dfu.c
gcc -shared -fPIC -o "$out/pty_shim.so" stubs/pty_shim.c -ldl

socat pty,raw,echo=0,link=/dev/ttyUSB-stub pty,raw,echo=0,link=/tmp/melody-module &
trap 'kill $!' EXIT
for i in $(seq 50); do
    [ -e /dev/ttyUSB-stub ] && [ -e /tmp/melody-module ] && break
    sleep 0.1
done

export LD_PRELOAD="$out/pty_shim.so"
dotnet test tests/Melody_DFU.Tests.csproj --no-build
