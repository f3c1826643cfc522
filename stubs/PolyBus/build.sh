#!/bin/bash
# Builds the stand-in for the device library into stubs/PolyBus/bin/PolyBus.dll: a Linux shared library (ELF) under
# the name the service imports, which the service's build copies to its output as clockwork/PolyBus.dll, beside the
# sample state file clockwork/PolyBus.state.json. Needs gcc and json-c (Debian: libjson-c-dev). Run from the
# repository root.
set -e
cd stubs/PolyBus
mkdir -p bin
gcc -shared -fPIC -O2 -Wall -o bin/PolyBus.dll PolyBus.c -ljson-c -lpthread
