#!/usr/bin/env bash
# ./start.sh PROGRAM: the set-up of test.sh, then starts PROGRAM as its users run it.
set -euo pipefail
cd "$(dirname "$0")"
./setup.sh
export MONO_IOMAP=all
# Under the display when there is one, else under xvfb-run
run() { if [ -n "${DISPLAY:-}" ]; then exec mono "$@"; else exec xvfb-run -a mono "$@"; fi; }
case "${1:-}" in
  ConfigManager) run Lanlara.ConfigMaster/bin/Debug/ConfigManager.exe ;;
  ConfigManagerServer) exec mono-service --no-daemon -l:/tmp/ConfigManagerServer.lock -d:"$PWD/Lanlara.ConfigManagerServer/bin/Debug" "$PWD/Lanlara.ConfigManagerServer/bin/Debug/ConfigManagerServer.exe" ;;
  DownloadServer) exec mono-service --no-daemon -l:/tmp/DownloadServer.lock -d:"$PWD/Lanlara.PublishLoadingService/bin/Debug" "$PWD/Lanlara.PublishLoadingService/bin/Debug/DownloadServer.exe" ;;
  COM_POS) run COM_POS/example/bin/Debug/COM_POS.Example.exe ;;
  *) echo "usage: $0 ConfigManager|ConfigManagerServer|DownloadServer|COM_POS"; exit 2 ;;
esac
