#!/usr/bin/env bash
# winspool.drv 대역을 gcc 로 $PAI_STATE/winspool/libwinspool.drv.so 에 빌드한다(Mono 는 LD_LIBRARY_PATH 에서 찾는다, env.sh).
set -e
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$PAI_STATE/winspool"
gcc -shared -fPIC -O2 -Wall -DHELPER="\"$here/winspool.py\"" -o "$PAI_STATE/winspool/libwinspool.drv.so" "$here/winspool.c"
