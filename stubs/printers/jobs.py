#!/usr/bin/env python3
"""대역(stand-in): 네트워크 프린터의 RAW 인쇄 포트(9100). 받은 작업을 하나씩 파일로 두고 매수를 센다.

jobs.py <ip> <port> <상태 폴더>   — 작업마다 job-NNNN.prn, 총 매수는 pages (snmpd 의 pages.sh 가 읽는다)
jobs.py <ip> <port>               — 받기만 하고 끊는 포트 (프린터가 아닌 장치의 631 처럼)
한 작업의 매수 = "%%Page:" 로 시작하는 줄 수, 적어도 1. 아무것도 안 보내고 끊은 연결(포트 확인)은 작업이 아니다.
"""
import os
import socketserver
import sys
import threading

ip, port = sys.argv[1], int(sys.argv[2])
state = sys.argv[3] if len(sys.argv) > 3 else None
lock = threading.Lock()


class Job(socketserver.BaseRequestHandler):
    def handle(self):
        if state is None:
            return
        chunks = []
        while True:
            b = self.request.recv(65536)
            if not b:
                break
            chunks.append(b)
        data = b''.join(chunks)
        if not data:
            return
        pages = max(1, sum(1 for line in data.splitlines() if line.startswith(b'%%Page:')))
        with lock:
            n = len([f for f in os.listdir(state) if f.startswith('job-')]) + 1
            with open(os.path.join(state, 'job-%04d.prn' % n), 'wb') as f:
                f.write(data)
            path = os.path.join(state, 'pages')
            with open(path) as f:
                total = int(f.read().strip() or 0) + pages
            with open(path + '.tmp', 'w') as f:
                f.write('%d\n' % total)
            os.replace(path + '.tmp', path)
        print('작업 %d: %d바이트, %d쪽, 총 %d쪽' % (n, len(data), pages, total), flush=True)


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


Server((ip, port), Job).serve_forever()
