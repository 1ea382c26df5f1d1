#!/bin/sh
# Start script of the stand-in host: prepares the device folder ($PAPA_DEVICE, else ./device), puts the update
# tool's stand-in where c:\windows\system32\ApplyUpdate.exe maps, and runs the built program on the console.
here=$(cd "$(dirname "$0")/.." && pwd)
export PAPA_DEVICE="${PAPA_DEVICE:-$PWD/device}"
for folder in Documents LocalState TempState Removable Packages C/windows/system32; do mkdir -p "$PAPA_DEVICE/$folder"; done
install -m 755 "$here/stubs/ApplyUpdate.sh" "$PAPA_DEVICE/C/windows/system32/ApplyUpdate.exe"
exec dotnet "$here/src/bin/Debug/net10.0/Papa.dll" "$@"
