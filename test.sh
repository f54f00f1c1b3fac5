#!/usr/bin/env bash
# Builds Welvavel and DalriFen (and what they reference) and runs the tests under Mono.
# Usage: bash test.sh      (results: tests/Welvavel.Tests/bin/results.xml)
set -euo pipefail
cd "$(dirname "$0")"
# WinForms (pano) testleri bir ekran ister: yoksa Xvfb altında yeniden başlar
if [ -z "${DISPLAY:-}" ] && [ -z "${WV_XVFB:-}" ] && command -v xvfb-run >/dev/null; then WV_XVFB=1 exec xvfb-run -a bash "$0" "$@"; fi
# The native Win32 stand-in that the programs' .exe.config dllmap entries name.
gcc -shared -fPIC -O2 -o stubs/native/libwin32.so stubs/native/win32.c
dotnet build DalriFen/DalriFen.csproj -nologo -v:q
# Yerel yedek (Mono'da Windows çağrıları için): stubs/native
gcc -shared -fPIC -O2 -o stubs/native/libwin32io.so stubs/native/win32io.c
dotnet build tests/Welvavel.Tests -nologo -v:q
runner="$(ls "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)"
export WELVAVEL_DATA_DIR="${WELVAVEL_DATA_DIR:-$(mktemp -d)}"   # test verisi geçici klasörde
mono "$runner" tests/Welvavel.Tests/bin/Debug/net48/Welvavel.Tests.dll -noshadow -xml tests/Welvavel.Tests/bin/results.xml
