# 대역(stand-in): winspool.drv 의 스풀러 쪽 — winspool.c(libwinspool.drv.so)가 함수마다 부르는 진입점.
# printsys 대역과 같은 state.json·CUPS 에 큐를 만들고·지우고·포트와 특성(Attributes)을 바꾼다.
# 출력 첫 줄은 Win32 오류 번호(0 = 됨), 그 뒤는 돌려줄 값.
import os, sys
sys.path.insert(0, os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "printsys"))
import printsys as P

ERROR_GEN_FAILURE, ERROR_INVALID_PARAMETER, ERROR_BUSY, ERROR_ALREADY_EXISTS = 31, 87, 170, 183
ERROR_UNKNOWN_PORT, ERROR_UNKNOWN_PRINTER_DRIVER, ERROR_INVALID_PRINTER_NAME, ERROR_PRINTER_ALREADY_EXISTS = 1796, 1797, 1801, 1802
PRINTER_ATTRIBUTE_LOCAL = 0x40


def mirror(st, q):
    # 포트가 바뀌면 CUPS 큐도 새 포트의 주소로
    P.cups_remove(q.get("cups"))
    q["cups"] = P.cups_add(q["name"], (st.find("ports", q["port"]) or {}).get("host"))


def main(op, *a):
    with P.State() as st:
        d = st.d
        if op == "xcv":
            monitor, cmd, port = a
            if monitor.lower() != ",xcvmonitor local port":
                return ERROR_INVALID_PRINTER_NAME
            p = st.find("ports", port)
            if cmd == "AddPort":
                if p:
                    return ERROR_ALREADY_EXISTS
                d["ports"].append({"name": port, "host": None, "snmp": False})
            elif cmd == "DeletePort":
                if not p:
                    return ERROR_UNKNOWN_PORT
                if any(q["port"].lower() == port.lower() for q in d["queues"]):
                    return ERROR_BUSY
                d["ports"].remove(p)
            else:
                return ERROR_INVALID_PARAMETER
            st.save()
            return 0
        if op == "open" and a[0].lower().startswith(",xcvmonitor "):
            return 0 if a[0].lower() == ",xcvmonitor local port" else ERROR_INVALID_PRINTER_NAME
        if op == "add":
            name, drv, port, attrs = a
            drv, port = st.find("drivers", drv), st.find("ports", port)
            if st.find("queues", name):
                return ERROR_PRINTER_ALREADY_EXISTS
            if not drv:
                return ERROR_UNKNOWN_PRINTER_DRIVER
            if not port:
                return ERROR_UNKNOWN_PORT
            q = {"name": name, "driver": drv["name"], "port": port["name"], "settings": {"color": True, "duplex": 0},
                 "attributes": int(attrs)}
            q["cups"] = P.cups_add(name, port["host"])
            d["queues"].append(q)
            st.save()
            return 0
        q = st.find("queues", a[0])
        if not q:
            return ERROR_INVALID_PRINTER_NAME
        if op == "delete":
            P.cups_remove(q.get("cups"))
            d["queues"].remove(q)
            if d["default"] == q["name"]:
                d["default"] = None
        elif op == "get5":
            print("0\n%s\n%d" % (q["port"], q.get("attributes", PRINTER_ATTRIBUTE_LOCAL)))
            return None
        elif op == "set5":
            port = st.find("ports", a[1])
            if not port:
                return ERROR_UNKNOWN_PORT
            if q["port"].lower() != port["name"].lower():
                q["port"] = port["name"]
                mirror(st, q)
            q["attributes"] = int(a[2])
        elif op != "open":
            return ERROR_INVALID_PARAMETER
        st.save()
        return 0


if __name__ == "__main__":
    try:
        rc = main(*sys.argv[1:])
    except P.ToolError:
        rc = ERROR_GEN_FAILURE   # CUPS 가 큐를 못 만듦
    if rc is not None:
        print(rc)
