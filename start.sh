#!/bin/bash
# Builds the launcher, lays the stand-ins of stubs/ beside the built CyriFen.exe and starts it
# under Mono on $DISPLAY.
set -e
here="$(cd "$(dirname "$0")" && pwd)"
out="$here/src/bin/Debug/net48"
dotnet build "$here/src/CyriFen.csproj"
mkdir -p "$out/runtime" "$out/public" "$out/data"
cp "$here/stubs/server.js" "$out/"
cp "$here/stubs/node.exe" "$out/runtime/"
cp "$here/stubs/logo.png" "$out/public/"
gcc -shared -fPIC -o "$out/user32.dll" "$here/stubs/user32.c" -lX11
# cmd.exe comes from PATH; FindAppBrowser finds chrome.exe under XDG_DATA_HOME.
export PATH="$here/stubs:$PATH" XDG_DATA_HOME="$here/stubs"
cd "$out"
exec mono CyriFen.exe
