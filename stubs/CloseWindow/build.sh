#!/usr/bin/env bash
# Builds close-window, which sends WM_CLOSE (as X11 WM_DELETE_WINDOW) to a window by its title.
set -e
cd "$(dirname "$0")"
mkdir -p bin
gcc -O2 -Wall -o bin/close-window close_window.c -lX11
