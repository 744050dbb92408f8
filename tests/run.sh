#!/usr/bin/env bash
# 전부 빌드하고, 대역을 띄운 뒤 모든 시험을 돌린다(화면 시험은 Xvfb 위에서).
set -u
root=$(cd "$(dirname "$0")/.." && pwd)
cd "$root"
dotnet build tests/PrinterAutoInstaller.Tests.csproj -nologo -v q || exit 1
export PAI_STATE=$(mktemp -d /tmp/pai-test.XXXX)
. stubs/env.sh
# 자가 갱신 시험에 쓸 한 판 새 프로그램
dotnet build src/PrinterAutoInstaller.csproj -nologo -v q -c Release -p:Version=1.0.0.1 -p:AssemblyVersion=1.0.0.1 -p:FileVersion=1.0.0.1 -o "$PAI_STATE/newer" >/dev/null || exit 1
bash stubs/up.sh || { bash stubs/down.sh; exit 1; }
runner=$(ls -d ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48)/xunit.console.exe
xvfb-run -a mono "$runner" tests/bin/Debug/net48/PrinterAutoInstaller.Tests.dll -noshadow -parallel none "$@" | tee "$PAI_STATE/xunit.log"
rc=${PIPESTATUS[0]}
bash stubs/down.sh
line=$(grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*, Skipped: [0-9]*' "$PAI_STATE/xunit.log" | tail -1)
read total errors failed skipped <<<"$(echo "$line" | tr -dc '0-9 ' | tr -s ' ')"
echo "${total:-0} tests: $(( ${total:-0} - ${failed:-0} - ${skipped:-0} )) passed, ${failed:-0} failed, ${skipped:-0} skipped" | sed 's/^[0-9]* tests: //'
[ "$rc" = 0 ] && [ "${errors:-1}" = 0 ] && [ -n "$line" ]
