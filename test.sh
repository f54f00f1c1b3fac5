#!/usr/bin/env bash
# Builds Welvavel (and what it references) and runs the tests under Mono.
# Usage: bash test.sh      (results: tests/Welvavel.Tests/bin/results.xml)
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/Welvavel.Tests -nologo -v:q
runner="$(ls "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)"
export WELVAVEL_DATA_DIR="${WELVAVEL_DATA_DIR:-$(mktemp -d)}"   # test verisi geçici klasörde
mono "$runner" tests/Welvavel.Tests/bin/Debug/net48/Welvavel.Tests.dll -noshadow -xml tests/Welvavel.Tests/bin/results.xml
