#!/usr/bin/env bash
# Starts DiskSpeedTest under Mono with the stand-ins from stubs/, building it first when a source is
# newer than the program. Arguments are passed on: none opens the main window, --selftest etc. run the
# command-line jobs.
set -euo pipefail
here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
source "$here/stubs/env.sh"
exe="$here/src/bin/Release/net48/DiskSpeedTest.exe"
if [ ! -f "$exe" ] || [ -n "$(find "$here/src" \( -name bin -o -name obj \) -prune -o -type f -newer "$exe" -print -quit)" ]; then
  log=$(dotnet build "$here/src" -c Release -nologo -v q 2>&1) || { echo "$log" >&2; exit 1; }
fi
exec mono "$exe" "$@"
