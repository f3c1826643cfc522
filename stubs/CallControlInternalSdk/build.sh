#!/usr/bin/env bash
# Builds the headset SDK stand-in libcall_control_internal_sdk.so; CallControlApp's project copies it to its output.
set -e
cd "$(dirname "$0")"
mkdir -p bin
gcc -shared -fPIC -O2 -Wall -o bin/libcall_control_internal_sdk.so call_control_internal_sdk.c -lpthread
