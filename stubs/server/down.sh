#!/usr/bin/env bash
# 제조사 서버 대역을 내린다(up.sh 가 남긴 pid 만).
dir=${PAI_STATE:?PAI_STATE 가 없습니다}/server
if [ -f "$dir/pid" ]; then
  kill "$(cat "$dir/pid")" 2>/dev/null || true
  rm -f "$dir/pid"
fi
exit 0
