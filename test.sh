#!/usr/bin/env bash
# Builds the add-in, the stand-ins and the tests, then runs the tests under Mono in Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build GarneRa.slnx -c Release -nologo -v q
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
log=$(mktemp)
set +e
MONO_IOMAP=all xvfb-run -a -s "-screen 0 1280x800x24" mono "$runner" tests/bin/Release/net48/GarneRa.Tests.dll -parallel none "$@" | tee "$log"
rc=${PIPESTATUS[0]}
set -e
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$log" | tail -1 |
    while read -r total errors failed skipped; do echo "$((total - errors - failed - skipped)) passed, $((failed + errors)) failed, $skipped skipped"; done
rm -f "$log"
exit "$rc"
