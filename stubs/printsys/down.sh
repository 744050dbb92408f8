#!/usr/bin/env bash
# printsys 대역을 내린다: 이 $PAI_STATE 가 만든 CUPS 큐를 지우고, 우리가 띄운 cupsd 만 끈다.
d="$PAI_STATE/printsys"
[ -d "$d" ] || exit 0
tag=$(cd "$(dirname "$0")" && python3 -c 'import printsys; print(printsys.tag())')
for q in $(lpstat -p 2>/dev/null | awk '{print $2}' | grep "^${tag}_"); do lpadmin -x "$q"; done
if [ -f "$d/cupsd.pid" ]; then kill "$(cat "$d/cupsd.pid")" 2>/dev/null; rm -f "$d/cupsd.pid"; fi
exit 0
