#!/usr/bin/env bash
# 대역들을 내린다.
here=$(cd "$(dirname "$0")" && pwd)
. "$here/env.sh"
for s in "$here"/*/down.sh; do [ -f "$s" ] && bash "$s"; done
exit 0
