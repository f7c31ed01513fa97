#!/usr/bin/env bash
# Starts DiskSpeedTest under Mono with the stand-ins from stubs/, building what is out of date first.
# Arguments are passed on: none opens the main window, --selftest etc. run the command-line jobs.
set -euo pipefail
here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
source "$here/stubs/env.sh"
log=$(dotnet build "$here/src" -c Release -nologo -v q 2>&1) || { echo "$log" >&2; exit 1; }
exec mono "$here/src/bin/Release/net48/DiskSpeedTest.exe" "$@"
