#!/usr/bin/env bash
# Installs what is missing, starts PostgreSQL with the "Lanlara" DSN, builds, and runs every test under Mono
# and xvfb-run. The exit code is the result. Arguments go to the xunit console runner (e.g. -class NAME).
set -euo pipefail
cd "$(dirname "$0")"
./setup.sh
export MONO_IOMAP=all
RUNNER=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
RESULTS=$(mktemp -d)
status=0
run() {
  local rc=0 out
  out="$RESULTS/$(ls "$RESULTS" | wc -l).xml"
  timeout 1200 xvfb-run -a mono "$RUNNER" tests/Lanlara.Tests/bin/Debug/Lanlara.Tests.dll -noappdomain -parallel none \
    -xml "$out" "$@" || rc=$?
  # Mono's X11 driver can hang now and then in a window's message loop: a run that hangs is run once more
  if [ $rc = 124 ] && [ -z "${RETRIED:-}" ]; then rm -f "$out"; RETRIED=1 run "$@"; return; fi
  [ $rc = 0 ] || status=$rc
}
if [ $# -gt 0 ]; then
  run "$@"
else
  # The POS emulator runs its window on a thread of its own: its tests get a process (and X connection) of their own
  run -noclass Lanlara.Tests.ComPosTests
  run -class Lanlara.Tests.ComPosTests
fi
python3 - "$RESULTS" <<'PY'
import sys, glob, xml.etree.ElementTree as ET
passed = failed = skipped = 0
for f in glob.glob(sys.argv[1] + '/*.xml'):
    for a in ET.parse(f).getroot().iter('assembly'):
        passed += int(a.get('passed')); failed += int(a.get('failed')) + int(a.get('errors', 0)); skipped += int(a.get('skipped'))
print(f"Tests: {passed} passed, {failed} failed, {skipped} skipped")
PY
exit $status
