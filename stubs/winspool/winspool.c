/* 대역(stand-in): Windows 의 winspool.drv — AddPrinterBench 가 P/Invoke 로 부르는 일곱 함수만
 * (AddPrinterW, OpenPrinterW, ClosePrinter, DeletePrinter, GetPrinterW, SetPrinterW, XcvDataW).
 * 일은 winspool.py 가 printsys 대역과 같은 state.json·CUPS 에 한다. 오류 번호는 errno 로 둔다
 * (Mono 의 SetLastError=true 는 호출 뒤 errno 를 GetLastWin32Error 로 넘긴다). 문자열은 UTF-16. */
#include <errno.h>
#include <spawn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>

extern char **environ;
typedef uint16_t WCHAR;
typedef int BOOL;

typedef struct {
    WCHAR *pServerName, *pPrinterName, *pShareName, *pPortName, *pDriverName, *pComment, *pLocation;
    void *pDevMode;
    WCHAR *pSepFile, *pPrintProcessor, *pDatatype, *pParameters;
    void *pSecurityDescriptor;
    uint32_t Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
} PRINTER_INFO_2W;

typedef struct {
    WCHAR *pPrinterName, *pPortName;
    uint32_t Attributes, DeviceNotSelectedTimeout, TransmissionRetryTimeout;
} PRINTER_INFO_5W;

typedef struct { char *name; } HANDLE_T;   /* 큐 이름, 또는 ",XcvMonitor …" */

#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INVALID_LEVEL 124
#define ERROR_INVALID_HANDLE 6

static char *utf8(const WCHAR *w)
{
    size_t n = 0, o = 0;
    if (!w) return strdup("");
    while (w[n]) n++;
    char *s = malloc(n * 3 + 1);
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) s[o++] = c;
        else if (c < 0x800) { s[o++] = 0xC0 | c >> 6; s[o++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { s[o++] = 0xE0 | c >> 12; s[o++] = 0x80 | (c >> 6 & 0x3F); s[o++] = 0x80 | (c & 0x3F); }
        else { s[o++] = 0xF0 | c >> 18; s[o++] = 0x80 | (c >> 12 & 0x3F); s[o++] = 0x80 | (c >> 6 & 0x3F); s[o++] = 0x80 | (c & 0x3F); }
    }
    s[o] = 0;
    return s;
}

/* UTF-8 → UTF-16 into out (may be NULL to count); returns WCHARs written incl. the terminator */
static size_t utf16(const char *s, WCHAR *out)
{
    const unsigned char *p = (const unsigned char *)s;
    size_t n = 0;
    while (*p) {
        uint32_t c = *p++;
        if (c >= 0xF0) { c = (c & 7) << 18 | (p[0] & 0x3F) << 12 | (p[1] & 0x3F) << 6 | (p[2] & 0x3F); p += 3; }
        else if (c >= 0xE0) { c = (c & 0xF) << 12 | (p[0] & 0x3F) << 6 | (p[1] & 0x3F); p += 2; }
        else if (c >= 0xC0) { c = (c & 0x1F) << 6 | (p[0] & 0x3F); p += 1; }
        if (c >= 0x10000) {
            if (out) { out[n] = 0xD800 + ((c - 0x10000) >> 10); out[n + 1] = 0xDC00 + ((c - 0x10000) & 0x3FF); }
            n += 2;
        } else { if (out) out[n] = c; n++; }
    }
    if (out) out[n] = 0;
    return n + 1;
}

/* winspool.py <op> args… 을 돌린다. 그 첫 줄이 Win32 오류 번호(0 = 됨), 나머지는 out 으로 */
static int run(char *out, size_t cap, const char *op, const char *a, const char *b, const char *c, const char *d)
{
    char *argv[] = { "python3", HELPER, (char *)op, (char *)a, (char *)b, (char *)c, (char *)d, NULL };
    int fd[2], code = ERROR_INVALID_HANDLE;
    posix_spawn_file_actions_t fa;
    pid_t pid;
    char buf[8192];
    size_t len = 0;
    ssize_t r;
    if (pipe(fd)) return code;
    posix_spawn_file_actions_init(&fa);
    posix_spawn_file_actions_adddup2(&fa, fd[1], 1);
    posix_spawn_file_actions_addclose(&fa, fd[0]);
    if (posix_spawnp(&pid, "python3", &fa, NULL, argv, environ) == 0) {
        close(fd[1]);
        while ((r = read(fd[0], buf + len, sizeof buf - 1 - len)) > 0 || (r < 0 && errno == EINTR))
            if (r > 0) len += r;
        while (waitpid(pid, NULL, 0) < 0 && errno == EINTR) ;   /* 끝난 것은 출력으로 안다 */
    } else close(fd[1]);
    close(fd[0]);
    posix_spawn_file_actions_destroy(&fa);
    buf[len] = 0;
    char *nl = strchr(buf, '\n');
    if (len && (nl || (nl = buf + len))) {
        code = atoi(buf);
        if (out) snprintf(out, cap, "%s", *nl ? nl + 1 : "");
    }
    return code;
}

static BOOL fail(int code) { errno = code; return 0; }

static HANDLE_T *handle(const char *name)
{
    HANDLE_T *h = malloc(sizeof *h);
    h->name = strdup(name);
    return h;
}

void *AddPrinterW(const WCHAR *server, uint32_t level, PRINTER_INFO_2W *p)
{
    if (level != 2 || !p) { fail(ERROR_INVALID_LEVEL); return NULL; }
    char *name = utf8(p->pPrinterName), *drv = utf8(p->pDriverName), *port = utf8(p->pPortName), at[16];
    snprintf(at, sizeof at, "%u", p->Attributes);
    int code = run(NULL, 0, "add", name, drv, port, at);
    HANDLE_T *h = code ? NULL : handle(name);
    free(name); free(drv); free(port);
    if (code) fail(code);
    return h;
}

BOOL OpenPrinterW(const WCHAR *name, void **ph, void *defaults)
{
    if (!name || !ph) return fail(ERROR_INVALID_PARAMETER);
    char *n = utf8(name);
    int code = run(NULL, 0, "open", n, NULL, NULL, NULL);
    *ph = code ? NULL : handle(n);
    free(n);
    return code ? fail(code) : 1;
}

BOOL ClosePrinter(HANDLE_T *h)
{
    if (!h) return fail(ERROR_INVALID_HANDLE);
    free(h->name); free(h);
    return 1;
}

BOOL DeletePrinter(HANDLE_T *h)
{
    if (!h) return fail(ERROR_INVALID_HANDLE);
    int code = run(NULL, 0, "delete", h->name, NULL, NULL, NULL);
    return code ? fail(code) : 1;
}

BOOL GetPrinterW(HANDLE_T *h, uint32_t level, uint8_t *buf, uint32_t cb, uint32_t *needed)
{
    char out[4096], *port, *at;
    if (!h) return fail(ERROR_INVALID_HANDLE);
    if (level != 5) return fail(ERROR_INVALID_LEVEL);
    int code = run(out, sizeof out, "get5", h->name, NULL, NULL, NULL);
    if (code) { *needed = 0; return fail(code); }
    port = strtok(out, "\n"); at = strtok(NULL, "\n");
    size_t nn = utf16(h->name, NULL), np = utf16(port ? port : "", NULL);
    *needed = sizeof(PRINTER_INFO_5W) + (nn + np) * sizeof(WCHAR);
    if (!buf || cb < *needed) return fail(ERROR_INSUFFICIENT_BUFFER);
    PRINTER_INFO_5W *p = (PRINTER_INFO_5W *)buf;
    memset(p, 0, sizeof *p);
    p->pPrinterName = (WCHAR *)(buf + sizeof *p);
    p->pPortName = p->pPrinterName + nn;
    utf16(h->name, p->pPrinterName);
    utf16(port ? port : "", p->pPortName);
    p->Attributes = at ? strtoul(at, NULL, 10) : 0;
    return 1;
}

BOOL SetPrinterW(HANDLE_T *h, uint32_t level, PRINTER_INFO_5W *p, uint32_t cmd)
{
    if (!h) return fail(ERROR_INVALID_HANDLE);
    if (level != 5 || !p) return fail(ERROR_INVALID_LEVEL);
    char *port = utf8(p->pPortName), at[16];
    snprintf(at, sizeof at, "%u", p->Attributes);
    int code = run(NULL, 0, "set5", h->name, port, at, NULL);
    free(port);
    return code ? fail(code) : 1;
}

BOOL XcvDataW(HANDLE_T *h, const WCHAR *data, const uint8_t *in, uint32_t cbIn, uint8_t *out, uint32_t cbOut,
              uint32_t *needed, uint32_t *status)
{
    if (!h || strncmp(h->name, ",Xcv", 4)) return fail(ERROR_INVALID_HANDLE);
    /* 입력은 포트 이름(UTF-16, 끝 0 포함) */
    WCHAR *w = calloc(cbIn / 2 + 1, sizeof(WCHAR));
    if (in) memcpy(w, in, cbIn / 2 * 2);
    char *cmd = utf8(data), *port = utf8(w);
    *status = run(NULL, 0, "xcv", h->name, cmd, port, NULL);
    *needed = 0;
    free(w); free(cmd); free(port);
    return 1;
}
