#!/usr/bin/env bash
# Installs what is missing, starts PostgreSQL with the "Lanlara" DSN, builds, and runs every test under Mono
# and xvfb-run. The exit code is the result.
set -euo pipefail
cd "$(dirname "$0")"
./setup.sh
export MONO_IOMAP=all
RUNNER=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
RESULT=$(mktemp --suffix=.xml)
status=0
xvfb-run -a mono "$RUNNER" tests/Lanlara.Tests/bin/Debug/Lanlara.Tests.dll -noappdomain -parallel none -xml "$RESULT" "$@" || status=$?
python3 - "$RESULT" <<'PY'
import sys, xml.etree.ElementTree as ET
a = ET.parse(sys.argv[1]).getroot().find('assembly')
print(f"Tests: {int(a.get('passed'))} passed, {int(a.get('failed')) + int(a.get('errors', 0))} failed, {int(a.get('skipped'))} skipped")
PY
exit $status
