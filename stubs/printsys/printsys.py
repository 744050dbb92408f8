# 대역(stand-in): 윈도 인쇄 시스템(스풀러·드라이버 저장소·포트·큐·큐 기본 설정·기본 프린터).
# bin/pnputil.exe · bin/powershell.exe · bin/control.exe 가 이 모듈을 쓴다. 상태는 $PAI_STATE/printsys/state.json,
# 큐마다 CUPS 큐(socket://<포트 호스트>:9100)를 하나씩 두어 시험 페이지가 실제 프린터(대역)까지 간다.
import fcntl, hashlib, json, os, re, shutil, subprocess, sys, tempfile, time, zlib

STATE_DIR = os.path.join(os.environ.get("PAI_STATE", "/tmp/pai-state"), "printsys")
STATE = os.path.join(STATE_DIR, "state.json")
PPD = os.path.join(os.path.dirname(os.path.abspath(__file__)), "generic.ppd")
# 윈도에 늘 있는 로컬 포트
LOCAL_PORTS = ["LPT1:", "COM1:", "FILE:", "PORTPROMPT:", "nul:"]


class ToolError(Exception):
    pass


def tag():
    # 같은 기계의 다른 $PAI_STATE 와 CUPS 큐 이름이 겹치지 않게
    return "pai" + hashlib.sha1(STATE_DIR.encode()).hexdigest()[:6]


def cups_name(win_name):
    # 윈도 이름은 빈칸·한글을 가질 수 있고 CUPS 이름은 아니다 → 바꾸어 적고, 원래 이름은 state 에 둔다
    safe = re.sub(r"[^A-Za-z0-9_-]", "_", win_name)[:60]
    return "%s_%s_%08x" % (tag(), safe, zlib.crc32(win_name.encode("utf-8")))


class State:
    def __enter__(self):
        os.makedirs(STATE_DIR, exist_ok=True)
        self.lock = open(STATE + ".lock", "w")
        fcntl.flock(self.lock, fcntl.LOCK_EX)
        try:
            with open(STATE, encoding="utf-8") as f:
                self.d = json.load(f)
        except (OSError, ValueError):
            self.d = {"store": [], "drivers": [], "ports": [{"name": p, "host": None, "snmp": False} for p in LOCAL_PORTS],
                      "queues": [], "default": None, "next_oem": 1}
        return self

    def save(self):
        tmp = STATE + ".tmp"
        with open(tmp, "w", encoding="utf-8") as f:
            json.dump(self.d, f, ensure_ascii=False, indent=1)
        os.replace(tmp, STATE)

    def __exit__(self, *a):
        self.lock.close()

    def find(self, kind, name):
        for x in self.d[kind]:
            if x["name"].lower() == (name or "").lower():
                return x
        return None


# ------------------------------------------------------------------ INF (pnputil)

def read_text(path):
    raw = open(path, "rb").read()
    if raw[:2] in (b"\xff\xfe", b"\xfe\xff"):
        return raw.decode("utf-16")
    for enc in ("utf-8-sig", "cp949", "latin-1"):
        try:
            return raw.decode(enc)
        except UnicodeDecodeError:
            pass


def parse_inf(path):
    sections, cur = {}, None
    for line in read_text(path).splitlines():
        line = line.split(";", 1)[0].strip() if not line.strip().startswith('"') else line.strip()
        if not line:
            continue
        m = re.match(r"^\[(.+)\]$", line)
        if m:
            cur = sections.setdefault(m.group(1).strip().lower(), [])
            continue
        if cur is not None:
            k, _, v = line.partition("=")
            cur.append((k.strip(), v.strip()))
    strings = {k.lower(): v.strip('"') for k, v in sections.get("strings", [])}
    sub = lambda s: re.sub(r"%([^%]+)%", lambda m: strings.get(m.group(1).lower(), m.group(0)), s).strip('"')
    version = {k.lower(): v for k, v in sections.get("version", [])}
    models = []
    for _, v in sections.get("manufacturer", []):
        parts = [p.strip() for p in sub(v).split(",")]
        for sect in [parts[0]] + [parts[0] + "." + p for p in parts[1:]]:
            for k, _ in sections.get(sect.lower(), []):
                name = sub(k)
                if name and name not in models:
                    models.append(name)
    ver = sub(version.get("driverver", "")).split(",")
    return {"signature": sub(version.get("signature", "")), "models": models,
            "version": ver[1].strip() if len(ver) > 1 else "0.0.0.0"}


def pnputil(argv):
    print("Microsoft PnP Utility\n")
    a = [x.lower() for x in argv]
    if len(argv) >= 2 and a[0] == "/add-driver":
        inf = argv[1]
    elif len(argv) >= 3 and a[0] == "-i" and a[1] == "-a":
        inf = argv[2]
    else:
        print("PNPUTIL /add-driver <filename.inf | *.inf> [/subdirs] [/install] [/reboot]")
        return 1
    inf = inf.replace("\\", "/")
    print("Adding driver package:  " + os.path.basename(inf))
    try:
        info = parse_inf(inf)
    except OSError:
        print("Failed to add driver package: The system cannot find the file specified.")
        return 2
    if not info["signature"].lower() in ("$windows nt$", "$chicago$"):
        print("Failed to add driver package: The style of the INF is different than what was requested.")
        return 0xE0 & 0xFF
    with State() as st:
        src = os.path.abspath(inf)
        old = next((x for x in st.d["store"] if x["source"] == src), None)
        if old:
            pub = old["published"]
        else:
            pub = "oem%d.inf" % st.d["next_oem"]
            st.d["next_oem"] += 1
        folder = os.path.join(STATE_DIR, "FileRepository", os.path.basename(inf).lower() + "_" + hashlib.sha1(src.encode()).hexdigest()[:8])
        shutil.rmtree(folder, ignore_errors=True)
        shutil.copytree(os.path.dirname(src), folder)
        entry = {"published": pub, "source": src, "path": os.path.join(folder, os.path.basename(inf)),
                 "models": info["models"], "version": info["version"]}
        st.d["store"] = [x for x in st.d["store"] if x["source"] != src] + [entry]
        st.save()
    print("Driver package added successfully.")
    print("Published Name:         " + pub + "\n")
    print("Total driver packages:  1\nAdded driver packages:  1")
    return 0


# ------------------------------------------------------------------ capabilities (PPD → PrintCapabilities)

NS = {"psf": "http://schemas.microsoft.com/windows/2003/08/printing/printschemaframework",
      "psk": "http://schemas.microsoft.com/windows/2003/08/printing/printschemakeywords",
      "xsi": "http://www.w3.org/2001/XMLSchema-instance", "xsd": "http://www.w3.org/2001/XMLSchema",
      "ns0000": "http://schemas.pai.local/2024/printsys/generic"}
FEATURES = {"InputSlot": "psk:PageInputBin", "MediaType": "psk:PageMediaType", "PageSize": "psk:PageMediaSize"}
PSK = {"InputSlot": {"Auto": "psk:AutoSelect", "Manual": "psk:Manual"},
       "MediaType": {"Plain": "psk:Plain", "Glossy": "psk:PhotographicGlossy"},
       "PageSize": {"A4": "psk:ISOA4", "A3": "psk:ISOA3", "A5": "psk:ISOA5", "B4": "psk:JISB4", "B5": "psk:JISB5",
                    "Letter": "psk:NorthAmericaLetter", "Legal": "psk:NorthAmericaLegal",
                    "EnvDL": "psk:ISODLEnvelope", "Postcard": "psk:JapanHagakiPostcard"}}


def ppd_options():
    opts = {k: [] for k in FEATURES}
    for line in open(PPD, encoding="utf-8"):
        m = re.match(r"^\*(InputSlot|MediaType|PageSize) ([^/:]+)/([^:]+):", line)
        if m:
            kw = m.group(2)
            opts[m.group(1)].append((PSK[m.group(1)].get(kw, "ns0000:" + kw), m.group(3).strip()))
    return opts


def xml_esc(s):
    return s.replace("&", "&amp;").replace("<", "&lt;").replace(">", "&gt;").replace('"', "&quot;")


def root(tagname):
    return "<psf:%s version=\"1\" %s>" % (tagname, " ".join('xmlns:%s="%s"' % kv for kv in NS.items()))


def capabilities_xml():
    out = [root("PrintCapabilities")]
    for key, feat in FEATURES.items():
        out.append('<psf:Feature name="%s"><psf:Property name="psf:SelectionType"><psf:Value xsi:type="xsd:QName">psk:PickOne</psf:Value></psf:Property>' % feat)
        for name, disp in ppd_options()[key]:
            out.append('<psf:Option name="%s"><psf:Property name="psk:DisplayName"><psf:Value xsi:type="xsd:string">%s</psf:Value></psf:Property></psf:Option>' % (name, xml_esc(disp)))
        out.append("</psf:Feature>")
    out.append("</psf:PrintCapabilities>")
    return "".join(out)


def ticket_xml(settings):
    out = [root("PrintTicket")]
    for feat in FEATURES.values():
        if settings.get(feat):
            out.append('<psf:Feature name="%s"><psf:Option name="%s" /></psf:Feature>' % (feat, settings[feat]))
    out.append("</psf:PrintTicket>")
    return "".join(out)


def merge_ticket(settings, xml):
    import xml.etree.ElementTree as ET
    try:
        doc = ET.fromstring(xml)
    except ET.ParseError as e:
        raise ToolError("The specified print ticket is not valid. (" + str(e) + ")")
    rev = {v: k for k, v in NS.items()}
    def qname(s):
        # 문서의 접두어 → 이 대역의 접두어(psk/ns0000)
        m = re.match(r"^(\w+):(.+)$", s or "")
        return s if not m else (rev.get(ns_of(m.group(1)), m.group(1)) + ":" + m.group(2))
    decl = dict(re.findall(r'xmlns:(\w+)="([^"]+)"', xml))
    ns_of = lambda p: decl.get(p, "")
    allowed = {FEATURES[k]: [n for n, _ in v] for k, v in ppd_options().items()}
    for f in doc.iter("{%s}Feature" % NS["psf"]):
        feat = qname(f.get("name"))
        opt = f.find("{%s}Option" % NS["psf"])
        if feat in allowed and opt is not None:
            o = qname(opt.get("name"))
            if o not in allowed[feat]:
                raise ToolError("The specified print ticket is not valid. (%s = %s)" % (feat, o))
            settings[feat] = o


# ------------------------------------------------------------------ CUPS

def cups_add(q, host):
    if not host:
        return None
    name = cups_name(q)
    r = subprocess.run(["lpadmin", "-p", name, "-E", "-v", "socket://%s:9100" % host, "-m", "raw",
                        "-D", q], capture_output=True, text=True)
    if r.returncode != 0:
        raise ToolError("The print spooler could not create the printer. (" + r.stderr.strip() + ")")
    return name


def cups_remove(name):
    if name:
        subprocess.run(["lpadmin", "-x", name], capture_output=True)


def test_page(q, st):
    port = st.find("ports", q["port"]) or {}
    ps = "\n".join([
        "%!PS-Adobe-3.0", "%%Title: Windows Printer Test Page", "%%Pages: 1", "%%EndComments",
        "%%Page: 1 1", "/Helvetica findfont 14 scalefont setfont",
        "72 760 moveto (Windows Printer Test Page) show",
        "72 730 moveto (Driver: %s) show" % re.sub(r"[()\\]", "", q["driver"]),
        "72 710 moveto (Port: %s  %s) show" % (re.sub(r"[()\\]", "", q["port"]), port.get("host") or ""),
        "72 690 moveto (%s) show" % time.strftime("%Y-%m-%d %H:%M:%S"),
        "%% Queue: " + q["name"], "showpage", "%%EOF", ""])
    with tempfile.NamedTemporaryFile("w", suffix=".ps", delete=False, encoding="utf-8") as f:
        f.write(ps)
    try:
        r = subprocess.run(["lp", "-d", q["cups"], "-t", "Test Page", f.name], capture_output=True, text=True)
        return 0 if r.returncode == 0 else 1
    finally:
        os.unlink(f.name)
