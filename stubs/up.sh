#!/usr/bin/env bash
# 대역들을 띄운다: stubs/*/up.sh 를 차례로 부른다(각자 $PAI_STATE 아래에 상태와 pid 를 둔다).
set -e
here=$(cd "$(dirname "$0")" && pwd)
. "$here/env.sh"
mkdir -p "$PAI_STATE"
for s in "$here"/*/up.sh; do [ -f "$s" ] && bash "$s"; done
exit 0
