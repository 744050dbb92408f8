#!/usr/bin/env bash
# 이곳에서 쓰는 사람처럼 프로그램을 켠다: 빌드하고, stubs/ 의 대역(서버·프린터·CUPS·인쇄 시스템)을 띄운 뒤
# 대역 주소(PAI_SERVER·PAI_SCAN_PREFIXES·PAI_NO_UPDATE)로 연다. 화면이 없으면 Xvfb 위에서. 인자는 프로그램에 넘긴다.
set -u
root=$(cd "$(dirname "$0")" && pwd)
cd "$root"
dotnet build src/PrinterAutoInstaller.csproj -nologo -v q >/dev/null || exit 1
. stubs/env.sh
bash stubs/up.sh || { bash stubs/down.sh; exit 1; }
trap 'bash stubs/down.sh' EXIT
exe=src/bin/Debug/net48/PrinterAutoInstaller.exe
if [ -n "${DISPLAY:-}" ]; then mono "$exe" "$@"; else xvfb-run -a -s "-screen 0 1280x900x24" mono "$exe" "$@"; fi
