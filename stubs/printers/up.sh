#!/usr/bin/env bash
# 대역 프린터들을 띄운다: 프린터마다 Debian 의 snmpd 하나(127.42.0.x:161, 값은 <ip>.conf)와
# 인쇄 포트 jobs.py(127.42.0.x:9100), 그리고 프린터가 아닌 장치 127.42.0.14(TCP 631 만 열림).
# 상태와 pid: $PAI_STATE/printers/<ip>/
set -eu
here=$(cd "$(dirname "$0")" && pwd)
state=$PAI_STATE/printers
declare -A first_pages=([127.42.0.11]=24817 [127.42.0.12]=5230 [127.42.0.13]=880)   # 처음 총 인쇄 매수

for ip in 127.42.0.11 127.42.0.12 127.42.0.13; do
    d=$state/$ip
    mkdir -p "$d/persist"
    [ -f "$d/pages" ] || echo "${first_pages[$ip]}" > "$d/pages"
    cat > "$d/snmpd.conf" <<CONF
agentaddress udp:$ip:161
rocommunity public 127.0.0.0/8
dontLogTCPWrappersConnects yes
pass_persist .1.3.6.1.2.1.43.10.2.1.4 /bin/sh $here/pages.sh $d
CONF
    # 이 기계의 실제 MIB(인터페이스·호스트 자원)는 빼고, 프린터 값과 system 그룹만 둔다
    SNMP_PERSISTENT_DIR=$d/persist snmpd -C -c "$here/$ip.conf,$d/snmpd.conf" -Lf "$d/snmpd.log" -p "$d/snmpd.pid" \
        -I override,pass_persist,vacm_conf,system_mib
    python3 "$here/jobs.py" "$ip" 9100 "$d" >> "$d/jobs.log" 2>&1 &
    echo $! > "$d/jobs.pid"
done
d=$state/127.42.0.14
mkdir -p "$d"
python3 "$here/jobs.py" 127.42.0.14 631 >> "$d/jobs.log" 2>&1 &
echo $! > "$d/jobs.pid"

# 다 답할 때까지 기다린다 (최대 10초)
tcp_up() { python3 -c 'import socket,sys; socket.create_connection((sys.argv[1], int(sys.argv[2])), 1).close()' "$1" "$2" 2>/dev/null; }
for i in $(seq 50); do
    ok=1
    for ip in 127.42.0.11 127.42.0.12 127.42.0.13; do
        snmpget -v2c -c public -t 0.3 -r 0 "$ip" .1.3.6.1.2.1.43.10.2.1.4.1.1 >/dev/null 2>&1 && tcp_up "$ip" 9100 || ok=0
    done
    tcp_up 127.42.0.14 631 || ok=0
    [ $ok = 1 ] && exit 0
    sleep 0.2
done
echo "대역 프린터가 답하지 않음 (로그: $state/*/)" >&2
exit 1
