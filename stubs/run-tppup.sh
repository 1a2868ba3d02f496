#!/usr/bin/env bash
# Builds the updater and the T++ stand-in, lays out the install folder FOLDER (else a new temporary one) with
# them, and runs the updater there against the update server stand-in serving stubs/update-server.
# Usage: stubs/run-tppup.sh [FOLDER]; it needs a display: xvfb-run -a stubs/run-tppup.sh [FOLDER]
set -eu
root=$(cd "$(dirname "$0")/.." && pwd)
dir=${1:-$(mktemp -d)}
mkdir -p "$dir"
dir=$(cd "$dir" && pwd)
dotnet build "$root/tpp.slnx" -nologo -v q >/dev/null
cp "$root"/tppup/bin/Debug/net48/* "$root/stubs/tpp/bin/Debug/net48/tpp.exe" "$dir"
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
python3 "$root/stubs/update_server.py" "$root/stubs/update-server" "$port" &
trap "kill $!" EXIT
until (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; do sleep 0.1; done
(cd "$dir" && MONO_IOMAP=all MONO_PATH="$dir" http_proxy="http://127.0.0.1:$port" mono tppup.exe)
ls -R "$dir"
