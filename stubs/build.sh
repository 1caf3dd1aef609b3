#!/usr/bin/env bash
# Builds the launcher and the stand-ins it runs with: libUser32.so beside the launcher exe,
# and the profile editor stand-in in the stand-in update server's folder.
set -e
cd "$(dirname "$0")/.."
dotnet build src -nologo -v q
gcc -shared -fPIC -o src/bin/Debug/net48/libUser32.so stubs/User32.c -lX11
mcs -out:stubs/NESYSRevivalProject/Program/bg4NESYSProfileEditor.exe stubs/ProfileEditor.cs
