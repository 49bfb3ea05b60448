#!/usr/bin/env bash
# Stand-in for a UHF RFID reader on a serial port: runs stubs/ReaderStub under Mono behind a
# pseudo-terminal made by socat, so that PATH behaves as the reader's serial port.
#   bash stubs/reader.sh start PATH   builds the stand-in, the library and modemlines.so, then
#                                     starts socat in the background
#   bash stubs/reader.sh stop         stops the socat that start started
# Mono processes that open PATH need LD_PRELOAD=stubs/modemlines.so (see modemlines.c).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
pidfile="$here/reader.pid"
case "${1:-}" in
  start)
    [ -n "${2:-}" ] || { echo "usage: $0 start PATH | stop" >&2; exit 2; }
    dotnet build "$here/ReaderStub" -nologo -v quiet
    gcc -shared -fPIC -o "$here/modemlines.so" "$here/modemlines.c" -ldl
    socat "PTY,link=$2,raw,echo=0" "EXEC:mono $here/ReaderStub/bin/Debug/net48/ReaderStub.exe" &
    echo $! > "$pidfile"
    for _ in $(seq 50); do [ -e "$2" ] && exit 0; sleep 0.1; done
    echo "the stand-in reader did not start" >&2; exit 1 ;;
  stop)
    [ -f "$pidfile" ] && kill "$(cat "$pidfile")" 2>/dev/null || true
    rm -f "$pidfile" ;;
  *)
    echo "usage: $0 start PATH | stop" >&2; exit 2 ;;
esac
