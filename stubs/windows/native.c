/*
 * Stand-in for a few Windows DLL functions (advapi32, kernel32, user32,
 * netapi32), used only when the program runs under Mono on Linux: Mono loads
 * "advapi32.dll" etc. as libadvapi32.so etc. from LD_LIBRARY_PATH, and this
 * one library is copied under each of those names.
 *
 * State lives in files under "$FENLERIA_STANDIN/windows" (under the current
 * directory when FENLERIA_STANDIN is unset). This is not Windows: there is
 * no LSA, no Credential Manager, no tokens, no windows; only enough to let
 * the program run.
 *
 * Build: gcc -shared -fPIC -O1 -o libadvapi32.so native.c
 */
#define _POSIX_C_SOURCE 200809L
#include <errno.h>
#include <fcntl.h>
#include <signal.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/types.h>
#include <sys/wait.h>
#include <unistd.h>

extern char **environ;

typedef struct { uint16_t Length, MaximumLength; uint16_t *Buffer; } LSA_UNICODE_STRING;

typedef struct {
    uint32_t Flags, Type;
    uint16_t *TargetName;
    uint16_t *Comment;
    uint32_t LastWrittenLow, LastWrittenHigh;
    uint32_t CredentialBlobSize;
    uint8_t *CredentialBlob;
    uint32_t Persist, AttributeCount;
    void *Attributes;
    uint16_t *TargetAlias;
    uint16_t *UserName;
} CREDENTIALW;
_Static_assert(sizeof(CREDENTIALW) == 80, "CREDENTIALW layout");
_Static_assert(offsetof(CREDENTIALW, UserName) == 72, "CREDENTIALW layout");

typedef struct { void *hProcess; void *hThread; uint32_t dwProcessId, dwThreadId; } PROCESS_INFORMATION;

#define STATUS_OBJECT_NAME_NOT_FOUND 0xC0000034u

/* ---- helpers ---- */

/* UTF-16 (n units, or zero-terminated when n < 0) to malloc'd UTF-8. */
static char *to_utf8(const uint16_t *s, long n)
{
    static const uint16_t empty[1] = {0};
    if (!s) s = empty, n = 0;
    if (n < 0) for (n = 0; s[n]; n++) {}
    char *out = malloc((size_t)n * 3 + 1), *o = out;
    if (!out) return NULL;
    for (long i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        else if (c >= 0xD800 && c < 0xE000)
            c = 0xFFFD;
        if (c < 0x80) *o++ = (char)c;
        else if (c < 0x800) { *o++ = (char)(0xC0 | c >> 6); *o++ = (char)(0x80 | (c & 63)); }
        else if (c < 0x10000) { *o++ = (char)(0xE0 | c >> 12); *o++ = (char)(0x80 | (c >> 6 & 63)); *o++ = (char)(0x80 | (c & 63)); }
        else { *o++ = (char)(0xF0 | c >> 18); *o++ = (char)(0x80 | (c >> 12 & 63)); *o++ = (char)(0x80 | (c >> 6 & 63)); *o++ = (char)(0x80 | (c & 63)); }
    }
    *o = 0;
    return out;
}

/* UTF-8 to UTF-16 with terminating zero; returns units written (with the
 * zero). With out == NULL only counts. */
static size_t to_utf16(const char *s, uint16_t *out)
{
    const unsigned char *p = (const unsigned char *)s;
    size_t n = 0;
    while (*p) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0, bad = c >= 0x80 && c < 0xC0;
        if (more) c &= 0x3F >> more;
        for (; more && (*p & 0xC0) == 0x80; more--) c = c << 6 | (*p++ & 63);
        if (more || bad || c > 0x10FFFF) c = 0xFFFD;
        if (c >= 0x10000) {
            if (out) { out[n] = (uint16_t)(0xD800 + ((c - 0x10000) >> 10)); out[n + 1] = (uint16_t)(0xDC00 + (c & 0x3FF)); }
            n += 2;
        } else {
            if (out) out[n] = (uint16_t)c;
            n++;
        }
    }
    if (out) out[n] = 0;
    return n + 1;
}

static char *hex(const void *data, size_t n)
{
    const unsigned char *p = data;
    char *out = malloc(n * 2 + 1);
    if (!out) return NULL;
    for (size_t i = 0; i < n; i++) sprintf(out + 2 * i, "%02x", p[i]);
    out[n * 2] = 0;
    return out;
}

static int unhex(int c)
{
    return c >= '0' && c <= '9' ? c - '0' : c >= 'a' && c <= 'f' ? c - 'a' + 10 : c >= 'A' && c <= 'F' ? c - 'A' + 10 : -1;
}

static void mkdirs(char *path)
{
    for (char *p = path + 1; *p; p++)
        if (*p == '/') { *p = 0; mkdir(path, 0700); *p = '/'; }
    mkdir(path, 0700);
}

/* Returns malloc'd "D/windows/<sub>/<name>" (or "D/windows/<name>" when
 * sub is NULL), creating the folder. */
static char *state_path(const char *sub, const char *name)
{
    const char *d = getenv("FENLERIA_STANDIN");
    if (!d || !*d) d = ".";
    size_t n = strlen(d) + strlen(name) + (sub ? strlen(sub) : 0) + 16;
    char *p = malloc(n);
    if (!p) return NULL;
    snprintf(p, n, "%s/windows%s%s", d, sub ? "/" : "", sub ? sub : "");
    mkdirs(p);
    size_t l = strlen(p);
    snprintf(p + l, n - l, "/%s", name);
    return p;
}

static char *read_all(const char *path, size_t *len)
{
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    size_t cap = 4096, n = 0, r;
    char *buf = malloc(cap + 1);
    while (buf && (r = fread(buf + n, 1, cap - n, f)) > 0) {
        n += r;
        if (n == cap) { char *b = realloc(buf, (cap *= 2) + 1); if (!b) { free(buf); buf = NULL; } else buf = b; }
    }
    fclose(f);
    if (buf) buf[n] = 0;
    *len = n;
    return buf;
}

static char *lsa_path(LSA_UNICODE_STRING *key)
{
    char *k = to_utf8(key ? key->Buffer : NULL, key ? key->Length / 2 : 0);
    char *h = k ? hex(k, strlen(k)) : NULL;
    char *p = h ? state_path("lsa", h) : NULL;
    free(k);
    free(h);
    return p;
}

static char *cred_path(const uint16_t *target, uint32_t type)
{
    char *t = to_utf8(target, -1);
    char *h = t ? hex(t, strlen(t)) : NULL;
    char *p = NULL;
    if (h) {
        char *name = malloc(strlen(h) + 16);
        if (name) { sprintf(name, "%s-%u", h, type); p = state_path("credentials", name); }
        free(name);
    }
    free(t);
    free(h);
    return p;
}

/* ---- advapi32: LSA private data ---- */

uint32_t LsaOpenPolicy(void *system, void *objectAttributes, uint32_t access, void **policy)
{
    (void)system; (void)objectAttributes; (void)access;
    *policy = (void *)1;
    return 0;
}

uint32_t LsaStorePrivateData(void *policy, LSA_UNICODE_STRING *key, LSA_UNICODE_STRING *data)
{
    (void)policy;
    char *path = lsa_path(key);
    if (!path) return 0xC0000017u; /* STATUS_NO_MEMORY */
    uint32_t st = 0;
    if (!data) {
        if (unlink(path) != 0) st = STATUS_OBJECT_NAME_NOT_FOUND;
    } else {
        FILE *f = fopen(path, "wb");
        if (!f || fwrite(data->Buffer, 1, data->Length, f) != data->Length) st = 0xC0000022u;
        if (f && fclose(f) != 0) st = 0xC0000022u;
    }
    free(path);
    return st;
}

uint32_t LsaRetrievePrivateData(void *policy, LSA_UNICODE_STRING *key, LSA_UNICODE_STRING **data)
{
    (void)policy;
    *data = NULL;
    char *path = lsa_path(key);
    size_t n = 0;
    char *bytes = path ? read_all(path, &n) : NULL;
    free(path);
    if (!bytes) return STATUS_OBJECT_NAME_NOT_FOUND;
    if (n > 0xFFFC) n = 0xFFFC;
    LSA_UNICODE_STRING *s = malloc(sizeof *s + n + 2);
    if (!s) { free(bytes); return 0xC0000017u; }
    s->Buffer = (uint16_t *)(s + 1);
    memcpy(s->Buffer, bytes, n);
    ((char *)s->Buffer)[n] = ((char *)s->Buffer)[n + 1] = 0;
    s->Length = (uint16_t)n;
    s->MaximumLength = (uint16_t)(n + 2);
    free(bytes);
    *data = s;
    return 0;
}

uint32_t LsaFreeMemory(void *p) { free(p); return 0; }

uint32_t LsaClose(void *h) { (void)h; return 0; }

uint32_t LsaNtStatusToWinError(uint32_t s)
{
    return s == 0 ? 0 : s == STATUS_OBJECT_NAME_NOT_FOUND ? 2 : s == 0xC0000022u ? 5 : 317;
}

/* ---- advapi32: Credential Manager ---- */

int CredWriteW(CREDENTIALW *c, uint32_t flags)
{
    (void)flags;
    if (!c || !c->TargetName) { errno = 87; return 0; }
    char *path = cred_path(c->TargetName, c->Type);
    char *t = to_utf8(c->TargetName, -1), *cm = to_utf8(c->Comment, -1), *u = to_utf8(c->UserName, -1);
    char *b = hex(c->CredentialBlob ? c->CredentialBlob : (const uint8_t *)"", c->CredentialBlob ? c->CredentialBlobSize : 0);
    char *tmp = path ? malloc(strlen(path) + 32) : NULL;
    int ok = 0;
    if (tmp && t && cm && u && b) {
        sprintf(tmp, "%s.tmp%ld", path, (long)getpid());
        FILE *f = fopen(tmp, "w");
        if (f) {
            fprintf(f, "target=%s\ncomment=%s\nuser=%s\npersist=%u\nblob=%s\n", t, cm, u, c->Persist, b);
            ok = fclose(f) == 0 && rename(tmp, path) == 0;
            if (!ok) unlink(tmp);
        }
    }
    free(path); free(t); free(cm); free(u); free(b); free(tmp);
    if (!ok) { errno = 5; return 0; }
    return 1;
}

/* Value of "<key>=" line in text (modified in place), or "" when absent. */
static char *field(char *text, const char *key)
{
    size_t k = strlen(key);
    for (char *line = text; line && *line; ) {
        char *next = strchr(line, '\n');
        if (strncmp(line, key, k) == 0 && line[k] == '=') {
            if (next) *next = 0;
            return line + k + 1;
        }
        line = next ? next + 1 : NULL;
    }
    return "";
}

int CredReadW(const uint16_t *target, uint32_t type, uint32_t flags, CREDENTIALW **out)
{
    (void)flags;
    *out = NULL;
    char *path = target ? cred_path(target, type) : NULL;
    size_t n = 0;
    char *text = path ? read_all(path, &n) : NULL;
    free(path);
    if (!text) { errno = 1168; return 0; }
    /* field() cuts lines, so look each one up in its own copy. */
    char *c1 = strdup(text), *c2 = strdup(text), *c3 = strdup(text), *c4 = strdup(text);
    CREDENTIALW *c = NULL;
    if (c1 && c2 && c3 && c4) {
        char *t = field(c1, "target"), *cm = field(c2, "comment"), *u = field(c3, "user"), *bh = field(c4, "blob");
        size_t nt = to_utf16(t, NULL), nc = *cm ? to_utf16(cm, NULL) : 0, nu = to_utf16(u, NULL), nb = strlen(bh) / 2;
        c = calloc(1, sizeof *c + 2 * (nt + nc + nu) + nb + 1);
        if (c) {
            uint16_t *w = (uint16_t *)(c + 1);
            c->Type = type;
            c->TargetName = w; w += to_utf16(t, w);
            if (nc) { c->Comment = w; w += to_utf16(cm, w); }
            c->UserName = w; w += to_utf16(u, w);
            c->Persist = (uint32_t)strtoul(field(text, "persist"), NULL, 10);
            c->CredentialBlob = (uint8_t *)w;
            c->CredentialBlobSize = (uint32_t)nb;
            for (size_t i = 0; i < nb; i++)
                c->CredentialBlob[i] = (uint8_t)(unhex(bh[2 * i]) << 4 | unhex(bh[2 * i + 1]));
            if (!nb) c->CredentialBlob = NULL;
        }
    }
    free(c1); free(c2); free(c3); free(c4); free(text);
    if (!c) { errno = 8; return 0; }
    *out = c;
    return 1;
}

int CredDeleteW(const uint16_t *target, uint32_t type, uint32_t flags)
{
    (void)flags;
    char *path = target ? cred_path(target, type) : NULL;
    int ok = path && unlink(path) == 0;
    free(path);
    if (!ok) { errno = 1168; return 0; }
    return 1;
}

void CredFree(void *p) { free(p); }

/* ---- advapi32: start a process as another token ---- */

int OpenProcessToken(void *process, uint32_t access, void **token)
{
    (void)process; (void)access;
    *token = (void *)2;
    return 1;
}

int DuplicateTokenEx(void *token, uint32_t access, void *attrs, int level, int type, void **dup)
{
    (void)token; (void)access; (void)attrs; (void)level; (void)type;
    *dup = (void *)3;
    return 1;
}

/* Split a Windows command line (UTF-8) into argv, CommandLineToArgvW rules.
 * Returns malloc'd NULL-terminated array; strings live in *store. */
static char **split_cmdline(const char *s, char **store)
{
    size_t len = strlen(s);
    char **argv = malloc((len / 2 + 2) * sizeof *argv);
    char *d = *store = malloc(len + 1);
    int argc = 0;
    if (!argv || !d) { free(argv); free(d); *store = NULL; return NULL; }
    /* argv[0]: quoted up to the next quote, or up to whitespace. */
    if (*s) {
        argv[argc++] = d;
        if (*s == '"') { for (s++; *s && *s != '"'; ) *d++ = *s++; if (*s) s++; }
        else while (*s && *s != ' ' && *s != '\t') *d++ = *s++;
        *d++ = 0;
    }
    for (;;) {
        while (*s == ' ' || *s == '\t') s++;
        if (!*s) break;
        argv[argc++] = d;
        int quoted = 0;
        while (*s && (quoted || (*s != ' ' && *s != '\t'))) {
            if (*s == '\\') {
                size_t n = 0;
                while (*s == '\\') n++, s++;
                if (*s == '"') {
                    for (size_t i = 0; i < n / 2; i++) *d++ = '\\';
                    if (n % 2) *d++ = *s++;
                } else {
                    for (size_t i = 0; i < n; i++) *d++ = '\\';
                }
            } else if (*s == '"') {
                s++;
                if (quoted && *s == '"') { *d++ = *s++; quoted = 0; } /* "" inside quotes */
                else quoted = !quoted;
            } else {
                *d++ = *s++;
            }
        }
        *d++ = 0;
    }
    argv[argc] = NULL;
    return argv;
}

static void write_all(int fd, const void *p, size_t n)
{
    while (n > 0) {
        ssize_t r = write(fd, p, n);
        if (r < 0 && errno == EINTR) continue;
        if (r <= 0) return;
        p = (const char *)p + r;
        n -= (size_t)r;
    }
}

static ssize_t read_full(int fd, void *p, size_t n)
{
    size_t got = 0;
    while (got < n) {
        ssize_t r = read(fd, (char *)p + got, n - got);
        if (r < 0 && errno == EINTR) continue;
        if (r <= 0) break;
        got += (size_t)r;
    }
    return (ssize_t)got;
}

int CreateProcessWithTokenW(void *token, uint32_t logonFlags, const uint16_t *app, uint16_t *cmdLine,
                            uint32_t creationFlags, void *env, const uint16_t *dir, void *startupInfo,
                            PROCESS_INFORMATION *pi)
{
    (void)token; (void)logonFlags; (void)creationFlags; (void)env; (void)startupInfo;
    char *cmd = to_utf8(cmdLine, -1), *store = NULL;
    char **args = cmd ? split_cmdline(cmd, &store) : NULL;
    char *prog = app ? to_utf8(app, -1) : (args && args[0] ? strdup(args[0]) : NULL);
    char *cwd = dir ? to_utf8(dir, -1) : NULL;
    size_t argc = 0;
    while (args && args[argc]) argc++;
    char **argv = prog ? malloc((argc + 3) * sizeof *argv) : NULL;
    int ok = 0, pfd[2] = {-1, -1}, efd[2] = {-1, -1};
    if (!argv || (dir && !cwd)) goto done;

    /* A .NET exe (starts with "MZ") runs under mono. */
    char mz[2] = {0, 0};
    int fd = open(prog, O_RDONLY);
    if (fd >= 0) { if (read(fd, mz, 2) != 2) mz[0] = 0; close(fd); }
    size_t k = 0;
    if (mz[0] == 'M' && mz[1] == 'Z') argv[k++] = "mono";
    argv[k++] = prog;
    for (size_t i = 1; i < argc; i++) argv[k++] = args[i];
    argv[k] = NULL;

    if (pipe(pfd) != 0 || pipe(efd) != 0) goto done;
    for (int i = 0; i < 2; i++) { fcntl(pfd[i], F_SETFD, FD_CLOEXEC); fcntl(efd[i], F_SETFD, FD_CLOEXEC); }

    pid_t mid = fork();
    if (mid < 0) goto done;
    if (mid == 0) {
        /* Intermediate child: fork the grandchild, report its pid, exit. */
        close(pfd[0]); close(efd[0]);
        pid_t g = fork();
        if (g == 0) {
            sigset_t none;
            sigemptyset(&none);
            sigprocmask(SIG_SETMASK, &none, NULL);
            signal(SIGPIPE, SIG_DFL);
            close(pfd[1]);
            if (!cwd || chdir(cwd) == 0) execvp(argv[0], argv);
            int e = errno;
            write_all(efd[1], &e, sizeof e);
            _exit(127);
        }
        write_all(pfd[1], &g, sizeof g);
        _exit(g > 0 ? 0 : 1);
    }
    close(pfd[1]); pfd[1] = -1;
    close(efd[1]); efd[1] = -1;
    pid_t g = 0;
    ssize_t r = read_full(pfd[0], &g, sizeof g);
    while (waitpid(mid, NULL, 0) < 0 && errno == EINTR) {}
    int e = 0;
    if (r == (ssize_t)sizeof g && g > 0 && read_full(efd[0], &e, sizeof e) == 0) {
        pi->hProcess = (void *)4;
        pi->hThread = (void *)5;
        pi->dwProcessId = pi->dwThreadId = (uint32_t)g;
        ok = 1;
    }
done:
    for (int i = 0; i < 2; i++) {
        if (pfd[i] >= 0) close(pfd[i]);
        if (efd[i] >= 0) close(efd[i]);
    }
    free(cmd); free(store); free(args); free(prog); free(cwd); free(argv);
    if (!ok) { errno = 2; return 0; }
    return 1;
}

/* ---- kernel32 ---- */

int MoveFileExW(const uint16_t *src, const uint16_t *dst, uint32_t flags)
{
    if (!(flags & 4) || !src) { errno = 50; return 0; }
    char *s = to_utf8(src, -1), *d = to_utf8(dst, -1);
    char *path = state_path(NULL, "pending-file-rename-operations.txt");
    FILE *f = path && s && d ? fopen(path, "a") : NULL;
    int ok = 0;
    if (f) {
        fprintf(f, "%s\t%s\n", s, d);
        ok = fclose(f) == 0;
    }
    free(s); free(d); free(path);
    if (!ok) { errno = 5; return 0; }
    return 1;
}

void *OpenProcess(uint32_t access, int inherit, uint32_t pid)
{
    (void)access; (void)inherit;
    if (pid != 0 && pid <= INT32_MAX && (kill((pid_t)pid, 0) == 0 || errno == EPERM))
        return (void *)(uintptr_t)6;
    errno = 87;
    return NULL;
}

int CloseHandle(void *h) { (void)h; return 1; }

/* ---- user32 ---- */

int MessageBoxW(void *hwnd, const uint16_t *text, const uint16_t *title, uint32_t type)
{
    (void)hwnd; (void)type;
    char *t = to_utf8(title, -1), *x = to_utf8(text, -1);
    printf("MessageBox [%s] %s\n", t ? t : "", x ? x : "");
    fflush(stdout);
    free(t); free(x);
    return 1;
}

void *GetShellWindow(void) { return (void *)7; }

uint32_t GetWindowThreadProcessId(void *hwnd, uint32_t *pid)
{
    (void)hwnd;
    if (pid) *pid = (uint32_t)getpid();
    return (uint32_t)getpid();
}

/* ---- netapi32 ---- */

uint32_t NetUserGetInfo(const uint16_t *server, const uint16_t *user, uint32_t level, void **buf)
{
    (void)server; (void)user; (void)level;
    *buf = NULL;
    return 2221; /* NERR_UserNotFound */
}

uint32_t NetApiBufferFree(void *p) { free(p); return 0; }
