#!/usr/bin/env bash
# 제조사 서버 대역을 띄운다: 자료·pid 는 $PAI_STATE/server, 스캔 프로그램 묶음은 $PAI_STATE/scansoft 에서 읽는다.
# 대답할 때까지(/api/health) 기다린 뒤 돌아온다.
set -e
here=$(cd "$(dirname "$0")" && pwd)
: "${PAI_STATE:?PAI_STATE 가 없습니다}"
dir=$PAI_STATE/server
mkdir -p "$dir"
if [ -f "$dir/pid" ] && kill -0 "$(cat "$dir/pid")" 2>/dev/null; then exit 0; fi
nohup python3 "$here/server.py" "$dir" "$PAI_STATE/scansoft" >"$dir/server.out" 2>&1 </dev/null &
echo $! >"$dir/pid"
for i in $(seq 1 100); do
  if python3 -c 'import os,sys,urllib.request as u; u.urlopen(os.environ.get("PAI_SERVER","http://127.0.0.1:5080").rstrip("/")+"/api/health",timeout=1)' 2>/dev/null; then
    exit 0
  fi
  kill -0 "$(cat "$dir/pid")" 2>/dev/null || break
  sleep 0.1
done
echo "제조사 서버 대역이 뜨지 않았습니다:" >&2
cat "$dir/server.out" >&2
exit 1
