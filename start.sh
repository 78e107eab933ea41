#!/usr/bin/env bash
# ./start.sh PROGRAM: the set-up of test.sh, then starts PROGRAM as its users run it.
set -euo pipefail
cd "$(dirname "$0")"
./setup.sh
export MONO_IOMAP=all
case "${1:-}" in
  *) echo "usage: $0 PROGRAM (no program is in the build yet)"; exit 2 ;;
esac
