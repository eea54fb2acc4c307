#!/usr/bin/env bash
# Places the Win32 stand-in next to a built ThreeClientLauncher.exe (outside Windows only):
# builds stubs/win32.c into libwin32stub.so and writes the exe's .exe.config whose dllmap
# sends user32.dll and gdi32.dll to it. Usage: place.sh OUTPUT_DIR
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
gcc -shared -fPIC -O2 -o "$1/libwin32stub.so" "$here/win32.c"
cat > "$1/ThreeClientLauncher.exe.config" <<'XML'
<?xml version="1.0" encoding="utf-8"?>
<configuration>
  <dllmap dll="user32.dll" target="libwin32stub.so" os="!windows" />
  <dllmap dll="gdi32.dll" target="libwin32stub.so" os="!windows" />
</configuration>
XML
