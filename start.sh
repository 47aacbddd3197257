#!/bin/bash
# Builds the launcher and starts it with mono against the stand-in update server over
# stubs/server on 127.0.0.1:8765; the server stops when the launcher closes. The stand-ins for
# the game (stubs/ragexe.exe) and for user32 (stubs/user32.c) go beside the launcher first.
set -e
cd "$(dirname "$0")"
dotnet build src -nologo -v q
cp -p stubs/ragexe.exe src/bin/Debug/net48/
gcc -shared -fPIC -o src/bin/Debug/net48/libuser32.so stubs/user32.c
python3 -m http.server 8765 --bind 127.0.0.1 --directory stubs/server > /dev/null 2>&1 &
SERVER=$!
trap 'kill $SERVER' EXIT
sleep 0.5
export UPDATER_BASE_URL=http://127.0.0.1:8765 UPDATER_FALLBACK_URL=http://127.0.0.1:8765
cd src/bin/Debug/net48
if [ -n "$DISPLAY" ]; then mono GardaTra.exe; else xvfb-run -a mono GardaTra.exe; fi
