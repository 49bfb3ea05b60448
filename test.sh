#!/usr/bin/env bash
# Builds the library and its tests, starts the stand-in reader (stubs/reader.sh), then runs the
# tests under Mono (the dialog under Xvfb) and stops the stand-in again.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests -nologo -v quiet
export RCP_READER_PORT=/tmp/peldevia-reader-$$
trap 'bash stubs/reader.sh stop' EXIT
bash stubs/reader.sh start "$RCP_READER_PORT"
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
xvfb-run -a env LD_PRELOAD="$PWD/stubs/modemlines.so" mono "$runner" tests/bin/Debug/net48/Peldevia.Rcp.Tests.dll -parallel none | tee test.log
# The runner's summary, as the plain 'N passed, N failed' line.
grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*' test.log |
  awk -F'[:,] ' '{ print "tests: " $2 - $4 - $6 " passed, " $4 + $6 " failed" }'
