#!/usr/bin/env bash
# Builds the ZoomClientSdk.dll stand-in libZoomClientSdk.so; CallControlApp's project copies it to its output.
set -e
cd "$(dirname "$0")"
mkdir -p bin
# nodelete: its polling thread runs until the process ends, so the library stays mapped when Mono unloads it on exit
gcc -shared -fPIC -O2 -Wall -Wl,-z,nodelete -o bin/libZoomClientSdk.so zoom_client_sdk.c -lpthread
