#!/usr/bin/env bash
# Builds the ZoomClientSdk.dll stand-in libZoomClientSdk.so; CallControlApp's project copies it to its output.
set -e
cd "$(dirname "$0")"
mkdir -p bin
gcc -shared -fPIC -O2 -Wall -o bin/libZoomClientSdk.so zoom_client_sdk.c -lpthread
