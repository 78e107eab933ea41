#!/usr/bin/env bash
# ./start.sh PROGRAM: the set-up of test.sh, then starts PROGRAM as its users run it.
set -euo pipefail
cd "$(dirname "$0")"
./setup.sh
export MONO_IOMAP=all
# Under the display when there is one, else under xvfb-run
run() { if [ -n "${DISPLAY:-}" ]; then exec mono "$@"; else exec xvfb-run -a mono "$@"; fi; }
case "${1:-}" in
  ConfigManager) run 007_Lanlara/bin/Debug/ConfigManager.exe ;;
  ConfigManagerServer) exec mono-service --no-daemon -l:/tmp/ConfigManagerServer.lock -d:"$PWD/002_LanlaraConfigManagerServer/bin/Debug" "$PWD/002_LanlaraConfigManagerServer/bin/Debug/ConfigManagerServer.exe" ;;
  DownloadServer) exec mono-service --no-daemon -l:/tmp/DownloadServer.lock -d:"$PWD/018_Lanlara/bin/Debug" "$PWD/018_Lanlara/bin/Debug/DownloadServer.exe" ;;
  COM_POS) run 001_COMPOS/example/bin/Debug/COM_POS.Example.exe ;;
  *) echo "usage: $0 ConfigManager|ConfigManagerServer|DownloadServer|COM_POS"; exit 2 ;;
esac
