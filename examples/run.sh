#!/usr/bin/env bash
# Builds the example and runs it against the stand-in reader (stubs/), e.g.
#   bash examples/run.sh 03 00
# on a copy of its build output, whose saved config points at the stand-in's port.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build examples/RcpExample -nologo -v quiet
dir=$(mktemp -d)
port=/tmp/peldevia-reader-$$
trap 'bash stubs/reader.sh stop; rm -rf "$dir"' EXIT
cp -r examples/RcpExample/bin/Debug/net48/. "$dir"
printf '<SioConfig><Port>%s</Port><Baud>115200</Baud></SioConfig>\n' "$port" > "$dir/SioConfig.xml"
bash stubs/reader.sh start "$port"
LD_PRELOAD="$PWD/stubs/modemlines.so" mono "$dir/RcpExample.exe" "$@"
