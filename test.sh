#!/usr/bin/env bash
# Builds the program, the stand-ins in stubs/ and the tests, then runs the tests under Mono, on a
# virtual display for the window tests.
set -euo pipefail
here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
source "$here/stubs/env.sh"
dotnet build "$here/tests" -c Release -nologo -v q
xvfb-run -a mono "$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" \
  "$here/tests/bin/Release/net48/DiskSpeedTest.Tests.dll" -noshadow
