#!/usr/bin/env bash
# 대역(stand-in): 스캔 프로그램 설치 묶음 — 띄워 둔 것이 없어 내릴 것도 없다.
exit 0
