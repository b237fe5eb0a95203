#!/usr/bin/env bash
# Starts the service with its stand-ins: the mount (OnStepSimulator on 127.0.0.1:4030), a serial
# bridge to it at /tmp/ttyOnStep, the ASCOM platform (found through MONO_PATH) and esptool (on PATH).
# The stand-ins stop when the service ends.
set -eu
cd "$(dirname "$0")/.."
dotnet build stubs/OnStepSimulator
dotnet build stubs/Ascom/ASCOM.DriverAccess
mkdir -p stubs/bin
gcc -shared -fPIC -O2 -o stubs/bin/pty-modem-lines.so stubs/pty-modem-lines.c

mono stubs/OnStepSimulator/bin/Debug/net48/OnStepSimulator.exe 4030 &
mount=$!
socat pty,link=/tmp/ttyOnStep,raw,echo=0 tcp:127.0.0.1:4030,retry=20,interval=0.5 &
bridge=$!
trap 'kill $bridge $mount 2>/dev/null' EXIT

PATH="$PWD/stubs:$PATH" \
MONO_PATH="$PWD/stubs/Ascom/ASCOM.DriverAccess/bin/Debug/net48" \
LD_PRELOAD="$PWD/stubs/bin/pty-modem-lines.so" \
  mono src/bin/Debug/net48/QuaroTro.Backend.exe
