#!/bin/sh
# 대역 프린터의 snmpd `pass_persist` 처리기: prtMarkerLifeCount.1.1(총 인쇄 매수)을 jobs.py 가 세어 둔
# 파일에서 물을 때마다 읽어 답한다.  부르는 꼴: pages.sh <상태 폴더>  (snmpd 와 표준 입출력으로 말한다)
dir=$1
this=.1.3.6.1.2.1.43.10.2.1.4.1.1
# before OID: MIB 순서로 OID 가 이 값보다 앞인가
before() {
    awk -v a="$1" -v b="$this" 'BEGIN {
        n = split(substr(a, 2), x, "."); m = split(substr(b, 2), y, ".")
        for (i = 1; i <= n && i <= m; i++) if (x[i] + 0 != y[i] + 0) exit !(x[i] + 0 < y[i] + 0)
        exit !(n < m) }'
}
answer() { echo "$this"; echo counter; cat "$dir/pages"; }
while read -r cmd; do
    case $cmd in
        PING) echo PONG ;;
        get) read -r oid; if [ "$oid" = "$this" ]; then answer; else echo NONE; fi ;;
        getnext) read -r oid; if before "$oid"; then answer; else echo NONE; fi ;;
        set) read -r oid; read -r value; echo not-writable ;;
        *) exit 0 ;;
    esac
done
