#!/usr/bin/env bash
# The null-modem stand-in: two pseudo-terminals joined by socat stand for two serial ports joined
# by a null-modem cable. It prints the two port paths. A Mono program opens a port only with
# LD_PRELOAD=stubs/nullmodem/modemlines.so (built here from modemlines.c).
#   nullmodem.sh             keeps the pair until Ctrl-C
#   nullmodem.sh COMMAND...  runs COMMAND with NULLMODEM="PORT_A PORT_B" and that LD_PRELOAD,
#                            then removes the pair
set -eu
here=$(cd "$(dirname "$0")" && pwd)
[ "$here/modemlines.so" -nt "$here/modemlines.c" ] || gcc -shared -fPIC -o "$here/modemlines.so" "$here/modemlines.c" -ldl
dir=$(mktemp -d)
socat pty,raw,echo=0,link="$dir/A" pty,raw,echo=0,link="$dir/B" &
socat_pid=$!
trap 'kill $socat_pid 2>/dev/null; rm -rf "$dir"' EXIT
while [ ! -e "$dir/A" ] || [ ! -e "$dir/B" ]; do sleep 0.1; done
echo "$dir/A $dir/B"
[ $# -gt 0 ] || { wait $socat_pid; exit; }
NULLMODEM="$dir/A $dir/B" LD_PRELOAD="$here/modemlines.so" "$@"
