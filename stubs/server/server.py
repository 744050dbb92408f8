#!/usr/bin/env python3
# 대역(stand-in): 제조사 서버 — DrvApiClient(src/Api/DrvApiClient.cs)와 SelfUpdater 가 부르는 HTTP API.
# 파이썬 표준 라이브러리만 쓴다. 127.0.0.1 에서만 듣고(포트는 PAI_SERVER), 자료는 시작 때 받은 폴더의
# db.json 에 둔다(회사 설정·임시 공유·라벨·설치 로그·모델 요청·관리 코드). 오류 보고는 errors.jsonl.
# 시작 때 만드는 것: 모델마다 작은 드라이버 zip(INF 의 모델 이름 = driver_name), 홍보 PNG, 클라이언트 판(client/version).
# 새 판을 알리게 하려면(시험용): <자료 폴더>/client/version 에 판을 쓰고 client/PrinterAutoInstaller.exe 를 둔다.
# 쓰는 법: server.py <자료 폴더> <스캔 프로그램 폴더($PAI_STATE/scansoft)>
import datetime, hashlib, html, io, json, os, re, secrets, struct, sys, threading, time, zipfile, zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlparse

DATA = os.path.abspath(sys.argv[1])
SCANSOFT = os.path.abspath(sys.argv[2]) if len(sys.argv) > 2 else os.path.join(os.path.dirname(DATA), 'scansoft')
DB_PATH = os.path.join(DATA, 'db.json')
SHARE_TTL = 2 * 3600          # 임시 공유 코드는 2시간
MAX_BODY = 8 * 1024 * 1024    # 오류 보고(로그 꼬리)는 수백 KB 도 받는다
MEMO_MAX = 500
LOCK = threading.RLock()

MAKERS = ['EPSON', 'Samsung', 'Canon', 'Minolta', 'RICOH', 'Brother', 'Kyocera', 'FUJIFILM', 'Sindoh', 'OKI', 'HP']

# 카탈로그: (제조사, 모델, 종류, 키워드, 드라이버 이름(None = 드라이버 없음), 팩스, 스캔 플래그)
# 스캔 플래그: scan=CheckScanAvailable, epson=EPSON Scan 2, canon=정품 ScanGear, naps2, ftp
CATALOG = [
    ('EPSON', 'WF-C5890', 'inkjet_color', 'WF-C5890 WFC5890 C5890 PX-M887F', 'EPSON WF-C5890 Series', True, dict(scan=True, epson=True, naps2=True)),
    ('EPSON', 'L6290', 'inkjet_color', 'L6290 L6270 EcoTank', 'EPSON L6290 Series', False, dict(scan=True, epson=True)),
    ('Samsung', 'SL-X4300LX', 'laser_color', 'X4300 SL-X4300LX X4300LX', 'Samsung X4300 Series PCL6', True, dict(scan=True)),
    ('Samsung', 'SL-M4080FX', 'laser_bw', 'M4080 SL-M4080FX', 'Samsung M4080 Series PCL6', True, dict(scan=False)),
    ('Canon', 'iR-ADV C3520', 'laser_color', 'ADVC3520 C3520 C3520i', 'Canon Generic Plus UFR II', True, dict(ftp=True, naps2=True)),
    ('Canon', 'iR 2625', 'laser_bw', '2625 iR2625 imageRUNNER 2625', 'Canon iR2625/2630 UFR II', False, dict(canon=True, naps2=True)),
    ('Minolta', 'bizhub C300i', 'laser_color', 'C300i bizhub C300i', 'KONICA MINOLTA C300i PCL6', True, dict()),
    ('RICOH', 'IM C3000', 'laser_color', 'IMC3000 IM C3000 C3000', 'RICOH IM C3000 PCL 6', True, dict()),
    ('Brother', 'MFC-L8900CDW', 'laser_color', 'MFC-L8900CDW L8900CDW L8900', 'Brother MFC-L8900CDW series', True, dict()),
    ('Kyocera', 'TASKalfa 2554ci', 'laser_color', '2554ci TASKalfa 2554ci', 'Kyocera TASKalfa 2554ci KX', True, dict()),
    ('Kyocera', 'ECOSYS P2040dn', 'laser_bw', 'P2040dn P2040 ECOSYS P2040dn', None, False, dict()),
    ('FUJIFILM', 'Apeos C2360', 'laser_color', 'C2360 Apeos C2360', 'FUJIFILM Apeos C2360 PCL 6', True, dict()),
    ('Sindoh', 'D330', 'laser_color', 'D330 D330e Sindoh D330', 'Sindoh D330 PCL6', True, dict()),
    ('OKI', 'C844dnw', 'laser_color', 'C844 C844dnw', 'OKI C844 PCL6', False, dict()),
    ('HP', 'HP LaserJet Pro M404dn', 'laser_bw', 'M404dn M404 LaserJet Pro M404dn', 'HP LaserJet Pro M404-M405 PCL 6', False, dict(scan=False)),
    ('HP', 'HP LaserJet Pro MFP M428fdw', 'laser_bw', 'M428fdw M428 MFP M428fdw', 'HP LaserJet Pro MFP M428f PCL-6', True, dict(scan=True)),
]
BAD_INF_MODEL = 'HP LaserJet Pro M404dn'   # 이 모델의 INF 에는 [Version] Signature 가 없다(pnputil 이 거절)
SEED_MGMT = {'01012345678': '솔릴리오 서비스센터', '01098765432': '프린터나라'}
DRIVER_VERSION = '3.1.0.0'


def now_iso():
    return datetime.datetime.now().astimezone().isoformat(timespec='seconds')


def digits(s):
    return re.sub(r'\D', '', s or '')


def slug(s):
    return re.sub(r'[^a-z0-9]+', '-', s.lower()).strip('-')


# ---------------- 저장소 ----------------

def load_db():
    if os.path.exists(DB_PATH):
        with open(DB_PATH, encoding='utf-8') as f:
            db = json.load(f)
    else:
        db = {}
    for k, v in (('configs', []), ('shares', {}), ('labels', []), ('labelSeq', 0), ('installLogs', []),
                 ('modelRequests', []), ('mgmtCodes', dict(SEED_MGMT))):
        db.setdefault(k, v)
    return db


def save_db():
    tmp = DB_PATH + '.tmp'
    with open(tmp, 'w', encoding='utf-8') as f:
        json.dump(DB, f, ensure_ascii=False, indent=1)
    os.replace(tmp, DB_PATH)


# ---------------- 시작 때 만드는 파일 ----------------

def inf_text(maker, driver_name, gpd, signature=True):
    lines = ['; %s driver package (stand-in)' % driver_name, '[Version]']
    if signature:
        lines.append('Signature="$Windows NT$"')
    lines += ['Class=Printer', 'ClassGuid={4D36E979-E325-11CE-BFC1-08002BE10318}', 'Provider=%MFG%',
              'DriverVer=04/01/2024,' + DRIVER_VERSION, '',
              '[Manufacturer]', '%MFG%=PAI,NTamd64,NTx86', '',
              '[PAI.NTamd64]', '"%s" = PAI_DRV,PAI_%s' % (driver_name, slug(driver_name)), '',
              '[PAI.NTx86]', '"%s" = PAI_DRV,PAI_%s' % (driver_name, slug(driver_name)), '',
              '[PAI_DRV]', 'CopyFiles=PAI_FILES', 'DriverFile=UNIDRV.DLL', 'DataFile=' + gpd, '',
              '[PAI_FILES]', gpd, '', '[DestinationDirs]', 'DefaultDestDir=66000', '',
              '[SourceDisksNames]', '1=%DISK%', '', '[SourceDisksFiles]', gpd + '=1', '',
              '[Strings]', 'MFG="%s"' % maker, 'DISK="%s Driver Disk"' % maker, '']
    return '\r\n'.join(lines)


def zip_bytes(files):
    buf = io.BytesIO()
    with zipfile.ZipFile(buf, 'w', zipfile.ZIP_DEFLATED) as z:
        for name, text in files:
            zi = zipfile.ZipInfo(name, date_time=(2024, 4, 1, 0, 0, 0))
            zi.compress_type = zipfile.ZIP_DEFLATED
            z.writestr(zi, text)
    return buf.getvalue()


def build_drivers():
    """모델마다 드라이버 zip 을 만들고 드라이버 정보(크기·sha256)를 돌려준다."""
    out = {}
    ddir = os.path.join(DATA, 'drivers')
    os.makedirs(ddir, exist_ok=True)
    for maker, model, typ, _kw, drv, fax, _scan in CATALOG:
        if not drv:
            continue
        sid = slug(maker + '-' + model)
        gpd = sid + '.gpd'
        files = [(sid + '/' + sid + '.inf', inf_text(maker, drv, gpd, model != BAD_INF_MODEL)),
                 (sid + '/' + gpd, '*GPDFileName: "%s"\r\n*ModelName: "%s"\r\n' % (gpd, drv))]
        fax_name = (maker + ' ' + model + ' FAX') if fax else None
        if fax:
            files += [(sid + '/fax/' + sid + '-fax.inf', inf_text(maker, fax_name, sid + '-fax.gpd')),
                      (sid + '/fax/' + sid + '-fax.gpd', '*ModelName: "%s"\r\n' % fax_name)]
        data = zip_bytes(files)
        fname = sid + '.zip'
        with open(os.path.join(ddir, fname), 'wb') as f:
            f.write(data)

        def detail(name, inf):
            return {'driver_name': name, 'download_url': '/files/drivers/' + fname, 'inf_path': inf,
                    'version': DRIVER_VERSION, 'size': len(data), 'sha256': hashlib.sha256(data).hexdigest()}
        print_d = detail(drv, files[0][0])
        out[(maker.lower(), model.lower())] = {
            'color': print_d if typ in ('inkjet_color', 'laser_color') else None,
            'bw': print_d if typ.startswith('laser') else None,
            'fax': detail(fax_name, files[2][0]) if fax else None,
        }
    return out


def png(w, h, rgb, stripe):
    rows = b''
    for y in range(h):
        c = stripe if h // 3 <= y < 2 * h // 3 else rgb
        rows += b'\x00' + bytes(c) * w

    def chunk(t, d):
        return struct.pack('>I', len(d)) + t + d + struct.pack('>I', zlib.crc32(t + d) & 0xffffffff)
    return (b'\x89PNG\r\n\x1a\n' + chunk(b'IHDR', struct.pack('>IIBBBBB', w, h, 8, 2, 0, 0, 0))
            + chunk(b'IDAT', zlib.compress(rows)) + chunk(b'IEND', b''))


def build_promos():
    pdir = os.path.join(DATA, 'promo')
    os.makedirs(pdir, exist_ok=True)
    for i, (a, b) in enumerate((((46, 139, 87), (255, 255, 255)), ((41, 128, 185), (250, 220, 90))), 1):
        with open(os.path.join(pdir, '%d.png' % i), 'wb') as f:
            f.write(png(240, 120, a, b))
    return sorted(os.listdir(pdir))


def file_info(path):
    with open(path, 'rb') as f:
        data = f.read()
    return len(data), hashlib.sha256(data).hexdigest()


# ---------------- 규칙 ----------------

def find_model(maker, model):
    m, n = (maker or '').strip().lower(), (model or '').strip().lower()
    for row in CATALOG:
        if row[0].lower() == m and row[1].lower() == n:
            return row
    return None


def config_key_match(c, key):
    """키 = 사업자번호(숫자 10자리), 사업자번호가 없는 항목은 회사명."""
    if c.get('bizNumber'):
        return digits(key) == c['bizNumber'] and len(digits(key)) == 10
    return (c.get('companyName') or '').strip().lower() == (key or '').strip().lower()


def config_result(c):
    return {'companyName': c['companyName'], 'bizNumber': c.get('bizNumber', ''), 'phone': c.get('phone', ''),
            'mgmtCode': c.get('mgmtCode') or '', 'printerCount': len(c.get('printers') or []),
            'updatedAt': c.get('updatedAt'), 'printers': c.get('printers') or []}


def history_entry(log):
    p = log.get('printer') or {}
    e = {'at': log['at'], 'nameAuto': bool(log.get('nameAuto'))}
    for k in ('manufacturer', 'model', 'printerName', 'installColor', 'installBW', 'installFax', 'installScan',
              'scanType', 'scanProgram', 'colorDuplex', 'bwDuplex', 'colorTray', 'bwTray', 'installLabel', 'purposes'):
        e[k] = p.get(k)
    return e


def mac_norm(m):
    return re.sub(r'[^0-9A-F]', '', (m or '').upper())


def new_code(n, alphabet, taken):
    while True:
        c = ''.join(secrets.choice(alphabet) for _ in range(n))
        if c not in taken:
            return c


def purge_shares():
    t = time.time()
    for code in [c for c, s in DB['shares'].items() if t - s['createdAt'] >= SHARE_TTL]:
        del DB['shares'][code]


# ---------------- HTTP ----------------

class Handler(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def log_message(self, fmt, *args):
        with open(os.path.join(DATA, 'access.log'), 'a', encoding='utf-8') as f:
            f.write('%s %s\n' % (self.log_date_time_string(), fmt % args))

    def send(self, code, body, ctype='application/json; charset=utf-8'):
        if not isinstance(body, bytes):
            body = json.dumps(body, ensure_ascii=False).encode('utf-8')
        self.send_response(code)
        self.send_header('Content-Type', ctype)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        if self.command != 'HEAD':
            self.wfile.write(body)

    def fail(self, code, msg):
        self.send(code, {'success': False, 'message': msg})

    def send_file(self, path, ctype='application/octet-stream'):
        if not os.path.isfile(path):
            return self.fail(404, '파일이 없습니다')
        with open(path, 'rb') as f:
            self.send(200, f.read(), ctype)

    def body(self):
        n = int(self.headers.get('Content-Length') or 0)
        if n > MAX_BODY:
            raise ValueError('본문이 너무 큽니다')
        raw = self.rfile.read(n) if n else b''
        return json.loads(raw.decode('utf-8')) if raw else {}

    def do_GET(self):
        u = urlparse(self.path)
        q = {k: v[0] for k, v in parse_qs(u.query).items()}
        p = u.path
        try:
            if p == '/api/health':
                return self.send(200, {'success': True, 'time': now_iso()})
            if p == '/api/manufacturers':
                return self.send(200, {'success': True, 'manufacturers': MAKERS})
            if p == '/api/models':
                m = (q.get('manufacturer') or '').strip().lower()
                models = [{'id': slug(r[0] + '-' + r[1]), 'name': r[1], 'type': r[2], 'keywords': r[3]}
                          for r in CATALOG if r[0].lower() == m]
                return self.send(200, {'success': True, 'models': models})
            if p == '/api/driver':
                return self.driver(q)
            if p == '/api/scan-options':
                row = find_model(q.get('manufacturer'), q.get('model'))
                if not row:
                    return self.fail(404, '등록되지 않은 모델입니다')
                s = row[6]
                return self.send(200, {'success': True, 'scan_available': bool(s.get('scan') or s.get('epson') or s.get('canon')
                                                                                or s.get('naps2') or s.get('ftp')),
                                       'epson_scan': bool(s.get('epson')), 'canon_native': bool(s.get('canon')),
                                       'naps2': bool(s.get('naps2')), 'ftp': bool(s.get('ftp'))})
            if p == '/api/scan-software':
                t = q.get('type') or ''
                path = os.path.join(SCANSOFT, t + '.zip')
                if not re.fullmatch(r'[a-z0-9]+', t) or not os.path.isfile(path):
                    return self.fail(404, '스캔 프로그램이 준비되어 있지 않습니다: ' + t)
                size, sha = file_info(path)
                ver = datetime.datetime.fromtimestamp(os.path.getmtime(path)).strftime('%Y.%m.%d')
                return self.send(200, {'success': True, 'file_name': t + '.zip', 'download_url': '/files/scansoft/' + t + '.zip',
                                       'size': size, 'sha256': sha, 'version': ver})
            if p.startswith('/files/drivers/') and re.fullmatch(r'[a-z0-9\-]+\.zip', p[15:]):
                return self.send_file(os.path.join(DATA, 'drivers', p[15:]), 'application/zip')
            if p.startswith('/files/scansoft/') and re.fullmatch(r'[a-z0-9]+\.zip', p[16:]):
                return self.send_file(os.path.join(SCANSOFT, p[16:]), 'application/zip')
            if p == '/api/promo-images':
                return self.send(200, {'success': True, 'images': ['/promo/' + n for n in PROMOS], 'interval': 5})
            if p.startswith('/promo/') and p[7:] in PROMOS:
                return self.send_file(os.path.join(DATA, 'promo', p[7:]), 'image/png')
            if p == '/api/config/share':
                return self.share_get(q)
            if p == '/api/config/search':
                return self.search(q)
            if p == '/api/client-version':
                return self.client_version()
            if p == '/installer/PrinterAutoInstaller.exe':
                return self.send_file(os.path.join(DATA, 'client', 'PrinterAutoInstaller.exe'))
            if p.startswith('/i/'):
                return self.label_page(unquote(p[3:]))
            return self.fail(404, '없는 주소입니다')
        except Exception as ex:  # 대역이 죽지 않게 — 500 으로 알린다
            return self.fail(500, '서버 오류: %s' % ex)

    do_HEAD = do_GET

    def do_POST(self):
        p = urlparse(self.path).path
        try:
            try:
                b = self.body()
            except ValueError as ex:
                return self.fail(413 if '큽' in str(ex) else 400, '요청 본문을 읽지 못했습니다: %s' % ex)
            route = {'/api/install-log': self.install_log, '/api/error-log': self.error_log,
                     '/api/model-request': self.model_request, '/api/install-history': self.install_history,
                     '/api/config/share': self.share_post, '/api/mgmt/verify': self.mgmt_verify,
                     '/api/config/save': self.config_save, '/api/config/delete': self.config_delete,
                     '/api/labels/batch': self.labels_batch, '/api/client-update': self.client_update}.get(p)
            if not route:
                return self.fail(404, '없는 주소입니다')
            with LOCK:
                return route(b)
        except Exception as ex:
            return self.fail(500, '서버 오류: %s' % ex)

    # ---- 카탈로그 ----
    def driver(self, q):
        row = find_model(q.get('manufacturer'), q.get('model'))
        d = DRIVERS.get((row[0].lower(), row[1].lower())) if row else None
        if not d:
            return self.fail(404, '드라이버가 등록되지 않은 모델입니다: %s %s' % (q.get('manufacturer'), q.get('model')))
        return self.send(200, {'success': True, 'manufacturer': row[0], 'model': row[1],
                               'driver_type': 'inkjet' if row[2].startswith('inkjet') else 'laser',
                               'drivers': d, 'supports_duplex': True, 'default_duplex': 'single',
                               'ipp_print': False, 'snmp_bidi': True, 'trust_prompt': False})

    # ---- 로그·요청 ----
    def install_log(self, b):
        if not isinstance(b, dict) or not isinstance(b.get('printer'), dict):
            return self.fail(400, '설치 로그 형식이 아닙니다')
        log = dict(b, at=now_iso())
        DB['installLogs'].append(log)
        save_db()
        return self.send(200, {'success': True})

    def error_log(self, b):
        items = b if isinstance(b, list) else None
        if not items or not all(isinstance(x, dict) for x in items):
            return self.fail(400, '오류 보고 형식이 아닙니다')
        with open(os.path.join(DATA, 'errors.jsonl'), 'a', encoding='utf-8') as f:
            for x in items:
                f.write(json.dumps(dict(x, receivedAt=now_iso()), ensure_ascii=False) + '\n')
        return self.send(200, {'success': True, 'count': len(items)})

    def model_request(self, b):
        maker, model = (b.get('manufacturer') or '').strip(), (b.get('model') or '').strip()
        email, memo = (b.get('email') or '').strip(), b.get('memo') or ''
        if not maker or not model:
            return self.fail(400, '제조사와 모델을 적어 주세요')
        if len(memo) > MEMO_MAX:
            return self.fail(400, '메모는 %d자까지입니다' % MEMO_MAX)
        if email and not re.fullmatch(r'[^@\s]+@[^@\s]+\.[^@\s]+', email):
            return self.fail(400, '메일 주소 형식이 아닙니다')
        old = next((r for r in DB['modelRequests'] if r['manufacturer'].lower() == maker.lower()
                    and r['model'].lower() == model.lower()), None)
        if old:
            old['count'] += 1
            old['memos'].append(memo)
            if email and email not in old['emails']:
                old['emails'].append(email)
            save_db()
            saved = bool(email)
            return self.send(200, {'success': True, 'duplicated': True, 'emailSaved': saved,
                                   'message': '이미 요청된 모델입니다.' + (' 메일 주소를 함께 받았습니다.' if saved else '')})
        DB['modelRequests'].append({'manufacturer': maker, 'model': model, 'emails': [email] if email else [],
                                    'memos': [memo], 'count': 1, 'createdAt': now_iso()})
        save_db()
        return self.send(200, {'success': True, 'duplicated': False, 'emailSaved': bool(email),
                               'message': '모델 요청을 받았습니다.'})

    def install_history(self, b):
        items = b.get('printers') if isinstance(b, dict) else None
        if not isinstance(items, list):
            return self.fail(400, '조회 형식이 아닙니다')
        ok = [l for l in DB['installLogs'] if l.get('success')]
        out = {}
        for it in items:
            ip, serial, mac = it.get('ip') or '', (it.get('serial') or '').strip().upper(), mac_norm(it.get('mac'))
            if serial:       # 시리얼로 찾고, 시리얼이 비었을 때만 MAC 으로 찾는다
                hits = [l for l in ok if (l.get('serial') or '').strip().upper() == serial]
            elif mac:
                hits = [l for l in ok if mac_norm(l.get('mac')) == mac]
            else:
                hits = []
            if ip and hits:
                out[ip] = history_entry(hits[-1])
        return self.send(200, {'success': True, 'history': out})

    # ---- 임시 공유 ----
    def share_post(self, b):
        printers = b.get('printers')
        if not isinstance(printers, list) or not printers:
            return self.fail(400, '공유할 프린터가 없습니다')
        purge_shares()
        code = (b.get('code') or '').strip().upper()
        if code:
            if not re.fullmatch(r'[A-Z0-9]{2,6}', code):
                return self.fail(400, '코드는 2~6자리 영문+숫자만 가능합니다')
            if code in DB['shares']:
                return self.fail(409, '이미 사용 중인 코드입니다. 다른 코드를 입력하세요.')
        else:
            code = new_code(6, 'ABCDEFGHJKLMNPQRSTUVWXYZ23456789', DB['shares'])
        DB['shares'][code] = {'createdAt': time.time(), 'printers': printers}
        save_db()
        return self.send(200, {'success': True, 'code': code, 'printerCount': len(printers),
                               'message': '2시간 동안 쓸 수 있습니다'})

    def share_get(self, q):
        code = (q.get('code') or '').strip().upper()
        with LOCK:
            purge_shares()
            s = DB['shares'].get(code)
        if not s:
            return self.fail(404, '설정 코드를 찾을 수 없거나 만료되었습니다.')
        return self.send(200, {'success': True, 'message': '', 'printers': s['printers']})

    # ---- 관리 코드·회사 설정 ----
    def mgmt_verify(self, b):
        code = digits(b.get('code'))
        if len(code) != 11 or not code.startswith('010'):
            return self.fail(400, '관리 코드는 010으로 시작하는 휴대폰 번호 11자리입니다')
        name = DB['mgmtCodes'].get(code)
        if not name:
            return self.fail(404, '등록되지 않은 관리 코드입니다.')
        return self.send(200, {'success': True, 'message': '확인되었습니다', 'companyName': name})

    def config_save(self, b):
        name = (b.get('companyName') or '').strip()
        biz = digits(b.get('bizNumber'))
        mgmt = digits(b.get('mgmtCode'))
        printers = b.get('printers')
        if not name:
            return self.fail(400, '회사 상호가 없습니다')
        if biz and len(biz) != 10:
            return self.fail(400, '사업자번호는 10자리 숫자여야 합니다')
        if mgmt and mgmt not in DB['mgmtCodes']:
            return self.fail(403, '관리 코드가 확인되지 않았습니다')
        if not isinstance(printers, list) or not printers:
            return self.fail(400, '저장할 프린터가 없습니다')
        key = biz or name
        old = next((c for c in DB['configs'] if config_key_match(c, key) and bool(c.get('bizNumber')) == bool(biz)), None)
        t = now_iso()
        rec = {'companyName': name, 'bizNumber': biz, 'phone': (b.get('phone') or '').strip(), 'mgmtCode': mgmt,
               'printers': printers, 'updatedAt': t, 'createdAt': old['createdAt'] if old else t}
        if old:
            DB['configs'][DB['configs'].index(old)] = rec
        else:
            DB['configs'].append(rec)
        save_db()
        return self.send(200, {'success': True, 'bizNumber': biz, 'companyName': name, 'count': len(printers),
                               'isUpdate': old is not None, 'message': '저장되었습니다'})

    def search(self, q):
        query = (q.get('q') or '').strip()
        mgmt = digits(q.get('mgmtCode'))
        if len(query) < 2:
            return self.fail(400, '검색어를 2자 이상 입력하세요')
        with LOCK:
            if mgmt and mgmt not in DB['mgmtCodes']:
                return self.fail(403, '등록되지 않은 관리 코드입니다.')
            qd = digits(query)
            numeric = len(qd) >= 2 and re.fullmatch(r'[\d\-\s]+', query) is not None
            res = []
            for c in DB['configs']:
                # 관리 코드로 저장한 설정은 그 코드로 확인한 검색에만 보인다
                if c.get('mgmtCode') and c['mgmtCode'] != mgmt:
                    continue
                hit = query.lower() in c['companyName'].lower()
                if numeric:
                    hit = hit or qd in c.get('bizNumber', '') or qd in digits(c.get('phone'))
                if hit:
                    res.append(config_result(c))
        res.sort(key=lambda r: r['updatedAt'] or '', reverse=True)
        return self.send(200, {'success': True, 'message': '' if res else '검색 결과가 없습니다', 'results': res})

    def config_delete(self, b):
        key = (b.get('key') or '').strip()
        if not key:
            return self.fail(400, '삭제할 키가 없습니다')
        keep = [c for c in DB['configs'] if not config_key_match(c, key)]
        n = len(DB['configs']) - len(keep)
        if n == 0:
            return self.fail(404, '해당 설정을 찾을 수 없습니다')
        DB['configs'] = keep
        save_db()
        return self.send(200, {'success': True, 'message': '%d건 삭제했습니다' % n})

    # ---- 라벨 ----
    def labels_batch(self, b):
        ident, company, printers = (b.get('identifier') or '').strip(), (b.get('companyName') or '').strip(), b.get('printers')
        if not ident or not isinstance(printers, list) or not printers:
            return self.fail(400, '라벨을 만들 프린터가 없습니다')
        taken = {l['token'] for l in DB['labels']}
        out = []
        for p in printers:
            DB['labelSeq'] += 1
            tok = new_code(6, 'abcdefghijkmnpqrstuvwxyz23456789', taken)
            taken.add(tok)
            lbl = {'code': 'P%05d' % DB['labelSeq'], 'token': tok, 'ip': p.get('ip') or '',
                   'manufacturer': p.get('manufacturer') or '', 'model': p.get('model') or '',
                   'printerName': p.get('printerName') or ''}
            DB['labels'].append(dict(lbl, identifier=ident, companyName=company, printer=p, createdAt=now_iso()))
            out.append(lbl)
        save_db()
        return self.send(200, {'success': True, 'message': '라벨 %d건을 만들었습니다' % len(out), 'labels': out})

    def label_page(self, token):
        with LOCK:
            l = next((x for x in DB['labels'] if x['token'] == token or x['code'] == token), None)
        if not l:
            return self.send(404, '<html><body><h1>라벨을 찾을 수 없습니다</h1></body></html>'.encode('utf-8'),
                             'text/html; charset=utf-8')
        e = lambda s: html.escape(s or '')
        page = ('<!DOCTYPE html><html lang="ko"><head><meta charset="utf-8"><title>프린터 라벨 %s</title></head><body>'
                '<h1>%s</h1><p>회사: %s</p><p>프린터: %s %s</p><p>IP: %s</p><p>라벨 코드: %s</p>'
                '<p><a href="/installer/PrinterAutoInstaller.exe">프린터 자동 설치 프로그램 받기</a></p></body></html>'
                % (e(l['code']), e(l['printerName'] or l['model']), e(l['companyName']), e(l['manufacturer']),
                   e(l['model']), e(l['ip']), e(l['code'])))
        return self.send(200, page.encode('utf-8'), 'text/html; charset=utf-8')

    # ---- 자동 업그레이드 ----
    def client_version(self):
        cdir = os.path.join(DATA, 'client')
        with open(os.path.join(cdir, 'version'), encoding='utf-8') as f:
            ver = f.read().strip()
        exe = os.path.join(cdir, 'PrinterAutoInstaller.exe')
        size, sha = file_info(exe) if os.path.isfile(exe) else (0, '')
        return self.send(200, {'success': True, 'version': ver, 'size': size, 'sha256': sha,
                               'path': '/installer/PrinterAutoInstaller.exe'})

    def client_update(self, b):
        with open(os.path.join(DATA, 'client-updates.jsonl'), 'a', encoding='utf-8') as f:
            f.write(json.dumps(dict(b, at=now_iso()), ensure_ascii=False) + '\n')
        return self.send(200, {'success': True})


def main():
    os.makedirs(os.path.join(DATA, 'client'), exist_ok=True)
    vfile = os.path.join(DATA, 'client', 'version')
    if not os.path.exists(vfile):
        with open(vfile, 'w') as f:
            f.write('1.0.0.0\n')    # 빌드 판과 같다 — 새 판 아님
    url = urlparse(os.environ.get('PAI_SERVER') or 'http://127.0.0.1:5080')
    srv = ThreadingHTTPServer(('127.0.0.1', url.port or 80), Handler)
    srv.daemon_threads = True
    print('제조사 서버 대역: 127.0.0.1:%d, 자료 %s' % (url.port or 80, DATA), flush=True)
    srv.serve_forever()


DB = load_db()
DRIVERS = build_drivers()
PROMOS = build_promos()
if __name__ == '__main__':
    main()
