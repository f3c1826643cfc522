#!/bin/bash
# Builds the native stand-ins for Msi.dll and Impersonation.dll into stubs/BravoTiaWindowsInstaller/bin/,
# from where BravoTia's build copies them beside the program. Run from the repository root.
set -e
cd stubs/BravoTiaWindowsInstaller
mkdir -p bin
gcc -shared -fPIC -O2 -Wall -o bin/Msi.dll Msi.c
gcc -shared -fPIC -O2 -Wall -o bin/Impersonation.dll Impersonation.c
