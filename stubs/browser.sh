#!/usr/bin/env bash
# Stands in for the browser: its part of native messaging and no more. It sends its argument, one JSON
# message, to the bridge behind a 4-byte length in machine byte order, and prints the answer's body.
perl -e 'print pack("L", length $ARGV[0]), $ARGV[0]' "$1" |
  mono "$(dirname "$0")/../out/bridge/Bridge.exe" "${ORIGIN-chrome-extension://ddblgbnnjnglimlannpjjkehikebmjlo/}" |
  perl -e 'read(STDIN, $n, 4) == 4 or exit 1; read(STDIN, $body, unpack("L", $n)); print $body'
