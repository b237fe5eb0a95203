#!/usr/bin/env bash
# Builds everything and runs all the tests: the serial tests need socat and the pty-modem-lines
# preload (stubs/), the firmware tests the esptool stand-in on PATH.
set -eu
cd "$(dirname "$0")/.."
mkdir -p stubs/bin
gcc -shared -fPIC -O2 -o stubs/bin/pty-modem-lines.so stubs/pty-modem-lines.c
PATH="$PWD/stubs:$PATH" LD_PRELOAD="$PWD/stubs/bin/pty-modem-lines.so" dotnet test tests/QuaroTro.Backend.Tests "$@"
