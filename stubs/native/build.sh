#!/bin/sh
# Builds the native stand-ins for the Windows libraries into out/ beside this script: the service's
# in out/, the client's in out/client/. Each file is made in a folder of its own and then moved in
# place, so the service's and the client's builds may run this at the same time.
set -e
cd "$(dirname "$0")"
tmp="out/.build.$$"
mkdir -p out/client "$tmp"
trap 'rm -rf "$tmp"' EXIT
for lib in kernel32 wtsapi32 advapi32 msi; do
    gcc -shared -fPIC -O2 -Wall -pthread -o "$tmp/lib$lib.so" "$lib.c"
    mv -f "$tmp/lib$lib.so" out/
done
# Mono finds "MeldaRix.Client.Windows.Ipc.dll" as libMeldaRix.Client.Windows.Ipc.so beside the assembly.
gcc -shared -fPIC -O2 -Wall -pthread -o "$tmp/libMeldaRix.Client.Windows.Ipc.so" ipc.c
mv -f "$tmp/libMeldaRix.Client.Windows.Ipc.so" out/client/
# The client's start calls kernel32 (a copy of the service's) and user32.
cp out/libkernel32.so "$tmp/"
mv -f "$tmp/libkernel32.so" out/client/
gcc -shared -fPIC -O2 -Wall -pthread -o "$tmp/libuser32.so" user32.c
mv -f "$tmp/libuser32.so" out/client/
cp msiexec.exe "$tmp/"
mv -f "$tmp/msiexec.exe" out/
