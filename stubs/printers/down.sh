#!/usr/bin/env bash
# 대역 프린터들을 내린다 (up.sh 가 남긴 pid 만).
for f in "$PAI_STATE"/printers/*/snmpd.pid "$PAI_STATE"/printers/*/jobs.pid; do
    [ -f "$f" ] || continue
    kill "$(cat "$f")" 2>/dev/null
    rm -f "$f"
done
exit 0
