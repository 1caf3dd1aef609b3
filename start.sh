#!/usr/bin/env bash
# Builds and starts the launcher under Mono with its stand-ins (see README.md); flags are passed through.
set -e
cd "$(dirname "$0")"
stubs/build.sh
port=${UPDATE_SERVER_PORT:-8731}
if ! python3 -c "import socket; socket.create_connection(('127.0.0.1', $port))" 2> /dev/null; then
    python3 -m http.server "$port" --bind 127.0.0.1 --directory stubs > /dev/null 2>&1 &
    sleep 1
fi
sed -i "s|<value>.*</value>|<value>http://127.0.0.1:$port/NESYSRevivalProject/Program</value>|" src/bin/Debug/net48/NESYSRevivalLauncher.exe.config
[ -e /drivers/etc/hosts ] || { mkdir -p /drivers/etc && cp /etc/hosts /drivers/etc/hosts; }
PATH="$PWD/stubs:$PATH" MONO_IOMAP=all exec mono src/bin/Debug/net48/NESYSRevivalLauncher.exe "$@"
