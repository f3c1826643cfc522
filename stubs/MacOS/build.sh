#!/bin/bash
# Builds the macOS stand-ins into stubs/MacOS/bin/: libCoreFoundation.so and libIOKit.so, each with its
# framework's path as soname so that, preloaded (LD_PRELOAD), they answer the service's DllImport of
# that path; and the Info.plist of the service's bundle, from the Product, Version and Copyright of its
# project, which the service's build copies beside the program. Run from the repository root.
set -e
cd stubs/MacOS
mkdir -p bin
gcc -shared -fPIC -O2 -Wall -o bin/libCoreFoundation.so CoreFoundation.c -lpthread \
	-Wl,-soname,/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation
gcc -shared -fPIC -O2 -Wall -o bin/libIOKit.so IOKit.c \
	-Wl,-soname,/System/Library/Frameworks/IOKit.framework/IOKit

project=../../projects/LensControlService/LensControlService.csproj
property() { sed -n "s:.*<$1>\(.*\)</$1>.*:\1:p" "$project" | head -n 1; }
version=$(property Version)
IFS=. read -r major minor patch build <<< "$version"
{
	echo '<?xml version="1.0" encoding="UTF-8"?>'
	echo '<!DOCTYPE plist PUBLIC "-//Apple//DTD PLIST 1.0//EN" "http://www.apple.com/DTDs/PropertyList-1.0.dtd">'
	echo '<plist version="1.0">'
	echo '<dict>'
	echo "	<key>CFBundleName</key>"
	echo "	<string>$(property Product)</string>"
	echo "	<key>CFBundleShortVersionString</key>"
	echo "	<string>${major:-0}.${minor:-0}.${patch:-0}</string>"
	echo "	<key>CFBundleVersion</key>"
	echo "	<string>${build:-0}</string>"
	if [ -n "$(property Copyright)" ]; then
		echo "	<key>NSHumanReadableCopyright</key>"
		echo "	<string>$(property Copyright)</string>"
	fi
	echo '</dict>'
	echo '</plist>'
} > bin/Info.plist
