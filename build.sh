#!/bin/bash
# Builds everything: WeltAdbTransfer.dll, the adb.exe and kernel32 stand-ins, the helper jar, the
# payload zip, TalleTor.exe and the tests. `bash build.sh test` also runs the tests inside the rig.
set -euo pipefail
cd "$(dirname "$0")"
out=build
mkdir -p "$out/tools" "$out/helper"
dotnet build WeltAdbTransfer/WeltAdbTransfer.csproj -c Release -o "$out/tools" -nologo -v q
dotnet build stubs/adb-exe/adb.csproj -c Release -o "$out/tools" -nologo -v q
javac --release 8 -d "$out/helper" TalleTor/payload/helper/*.java
python3 TalleTor/payload/pack.py "$out/PayloadBundle.zip" --adb "$out/tools/adb.exe" \
  --welt "$out/tools/WeltAdbTransfer.dll" --classes "$out/helper"
dotnet build tests/TalleTor.Tests/TalleTor.Tests.csproj -c Release -nologo -v q
bin=TalleTor/bin/Release/net48
gcc -shared -fPIC -O2 -o "$bin/libtalletor-kernel32.so" stubs/kernel32/kernel32.c
cp "$bin/libtalletor-kernel32.so" tests/TalleTor.Tests/bin/Release/net48/
if [ "${1:-}" = test ]; then
  # PowerShell 7 runs the recovery kit's Restore.ps1 in the tests, which look for build/pwsh/pwsh.
  [ -x "$out/pwsh/pwsh" ] || dotnet tool install PowerShell --version 7.6.10 --tool-path "$out/pwsh" >/dev/null
  # xunit's console runner under Mono, inside the rig (stand-in head unit, servers and Xvfb).
  runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe)
  stubs/rig mono "$runner" tests/TalleTor.Tests/bin/Release/net48/TalleTor.Tests.dll -parallel none -noshadow -xml "$out/test-results.xml"
fi
