#!/bin/sh
# Builds the native stand-ins for the Windows libraries the service calls into out/ beside this script.
set -e
cd "$(dirname "$0")"
mkdir -p out
for lib in kernel32 wtsapi32 advapi32 msi; do
    gcc -shared -fPIC -O2 -Wall -o "out/lib$lib.so" "$lib.c"
done
cp msiexec.exe out/
