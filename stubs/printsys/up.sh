#!/usr/bin/env bash
# printsys 대역: 상태 폴더를 만들고, cupsd 가 돌고 있지 않으면 띄운다(큐는 CUPS 에 socket:// 로 비친다).
set -e
mkdir -p "$PAI_STATE/printsys"
if ! lpstat -r 2>/dev/null | grep -q "is running"; then
  mkdir -p /run/cups
  cupsd
  for i in $(seq 50); do lpstat -r 2>/dev/null | grep -q "is running" && break; sleep 0.1; done
  pgrep -n -x cupsd > "$PAI_STATE/printsys/cupsd.pid" || true
fi
lpstat -r | grep -q "is running"
