/* Stand-in for the Windows DLLs (user32, uxtheme, dwmapi, advapi32, rstrtmgr, kernel32,
 * shell32) called by Suppression Facile, for running it under Mono on Linux.
 * Build: gcc -shared -fPIC -O2 -o libX.so win32.c, then copy it as libuser32.so,
 * libuxtheme.so, libdwmapi.so, libadvapi32.so, librstrtmgr.so, libkernel32.so, libshell32.so.
 * Strings are UTF-16 (CharSet.Unicode). Each function is also exported with a W suffix. */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <ftw.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define ALIAS_W(f) extern __typeof__(f) f##W __attribute__((alias(#f)));

/* ---- UTF-16 <-> UTF-8 ---- */

/* Returns a malloc'd UTF-8 copy of s (NULL if s is NULL or out of memory). */
static char *to_utf8(const uint16_t *s)
{
    size_t n = 0, i;
    if (!s) return NULL;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *o = out;
    if (!out) return NULL;
    for (i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        else if (c >= 0xD800 && c < 0xE000)
            c = 0xFFFD; /* lone surrogate */
        if (c < 0x80) *o++ = c;
        else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
        else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 0x3F); *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
    }
    *o = 0;
    return out;
}

/* Writes s as UTF-16 into out (cap units, NUL included, truncated if needed).
 * Invalid UTF-8 bytes become U+FFFD. */
static void to_utf16(const char *s, uint16_t *out, size_t cap)
{
    const unsigned char *p = (const unsigned char *)s;
    size_t o = 0;
    while (*p) {
        uint32_t c = *p++;
        int more = c >= 0xF5 ? -1 : c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC2 ? 1 : c >= 0x80 ? -1 : 0;
        if (more < 0) c = 0xFFFD;
        else if (more) {
            c &= 0x3F >> more;
            for (; more && (*p & 0xC0) == 0x80; more--) c = c << 6 | (*p++ & 0x3F);
            if (more || c > 0x10FFFF) c = 0xFFFD;
        }
        if (c >= 0x10000) {
            if (o + 2 >= cap) break;
            out[o++] = 0xD800 + ((c - 0x10000) >> 10);
            out[o++] = 0xDC00 + ((c - 0x10000) & 0x3FF);
        } else {
            if (o + 1 >= cap) break;
            out[o++] = c;
        }
    }
    if (cap) out[o] = 0;
}

/* ${XDG_DATA_HOME:-$HOME/.local/share}/sub into buf; 0 on success. */
static int data_path(char *buf, size_t cap, const char *sub)
{
    const char *x = getenv("XDG_DATA_HOME"), *h = getenv("HOME");
    int n;
    if (x && *x) n = snprintf(buf, cap, "%s/%s", x, sub);
    else if (h && *h) n = snprintf(buf, cap, "%s/.local/share/%s", h, sub);
    else { errno = ENOENT; return -1; }
    if (n < 0 || (size_t)n >= cap) { errno = ENAMETOOLONG; return -1; }
    return 0;
}

/* mkdir -p */
static int make_dirs(const char *path)
{
    char tmp[PATH_MAX];
    char *p;
    snprintf(tmp, sizeof tmp, "%s", path);
    for (p = tmp + 1; ; p++) {
        if (*p == '/' || !*p) {
            char end = *p;
            *p = 0;
            if (mkdir(tmp, 0700) && errno != EEXIST) return -1;
            if (!end) return 0;
            *p = '/';
        }
    }
}

/* ---- user32, uxtheme, dwmapi, advapi32: success, nothing done ---- */

int ChangeWindowMessageFilterEx(void *hwnd, int msg, int action, void *info)
{ (void)hwnd; (void)msg; (void)action; (void)info; return 1; }
int SetForegroundWindow(void *hwnd) { (void)hwnd; return 1; }
int AllowSetForegroundWindow(int pid) { (void)pid; return 1; }
void *SendMessage(void *hwnd, int msg, void *w, void *l)
{ (void)hwnd; (void)msg; (void)w; (void)l; return NULL; }
int SetWindowTheme(void *hwnd, const uint16_t *app, const uint16_t *id)
{ (void)hwnd; (void)app; (void)id; return 0; }
int DwmSetWindowAttribute(void *hwnd, int attr, const void *value, int size)
{ (void)hwnd; (void)attr; (void)value; (void)size; return 0; }
int AdjustTokenPrivileges(void *token, int disableAll, const void *state, uint32_t len, void *prev, void *prevLen)
{ (void)token; (void)disableAll; (void)state; (void)len; (void)prev; (void)prevLen; return 1; }
ALIAS_W(ChangeWindowMessageFilterEx)
ALIAS_W(SetForegroundWindow)
ALIAS_W(AllowSetForegroundWindow)
ALIAS_W(SendMessage)
ALIAS_W(SetWindowTheme)
ALIAS_W(DwmSetWindowAttribute)
ALIAS_W(AdjustTokenPrivileges)

/* ---- rstrtmgr: Restart Manager, answered from /proc ---- */

#define ERROR_INVALID_HANDLE 6
#define ERROR_OUTOFMEMORY 14
#define ERROR_INVALID_PARAMETER 87
#define ERROR_MORE_DATA 234

typedef struct { uint32_t dwLowDateTime, dwHighDateTime; } FILETIME;
typedef struct { uint32_t dwProcessId; FILETIME ProcessStartTime; } RM_UNIQUE_PROCESS;
typedef struct {
    RM_UNIQUE_PROCESS Process;
    uint16_t strAppName[256];
    uint16_t strServiceShortName[64];
    int32_t ApplicationType;
    uint32_t AppStatus;
    uint32_t TSSessionId;
    int32_t bRestartable;
} RM_PROCESS_INFO;

#define MAX_SESSIONS 64
static struct { int used; char **files; size_t n; } sessions[MAX_SESSIONS];

/* Session handle = index + 1. */
static int find_session(uint32_t h)
{
    return h >= 1 && h <= MAX_SESSIONS && sessions[h - 1].used ? (int)h - 1 : -1;
}

int RmStartSession(uint32_t *session, uint32_t flags, uint16_t *key)
{
    static unsigned counter;
    char hex[33];
    int i;
    (void)flags;
    if (!session || !key) return ERROR_INVALID_PARAMETER;
    for (i = 0; i < MAX_SESSIONS && sessions[i].used; i++) {}
    if (i == MAX_SESSIONS) return ERROR_OUTOFMEMORY;
    sessions[i].used = 1;
    *session = i + 1;
    snprintf(hex, sizeof hex, "%08x%08x%08x%08x", (unsigned)getpid(), (unsigned)time(NULL),
             ++counter, (unsigned)i);
    to_utf16(hex, key, 33);
    return 0;
}

int RmRegisterResources(uint32_t session, uint32_t nFiles, const uint16_t **files,
                        uint32_t nApps, void *apps, uint32_t nServices, void *services)
{
    int s = find_session(session);
    uint32_t i;
    (void)nApps; (void)apps; (void)nServices; (void)services;
    if (s < 0) return ERROR_INVALID_HANDLE;
    if (nFiles && !files) return ERROR_INVALID_PARAMETER;
    for (i = 0; i < nFiles; i++) {
        char *name = to_utf8(files[i]), *canon;
        char **grown = realloc(sessions[s].files, (sessions[s].n + 1) * sizeof *grown);
        if (!name || !grown) { free(name); if (grown) sessions[s].files = grown; return ERROR_OUTOFMEMORY; }
        sessions[s].files = grown;
        if ((canon = realpath(name, NULL))) { free(name); name = canon; }
        sessions[s].files[sessions[s].n++] = name;
    }
    return 0;
}

/* Does process pid have one of the session's files open? */
static int holds_file(const char *pid, int s)
{
    char dir[64], link[320], target[PATH_MAX];
    struct dirent *e;
    int found = 0;
    size_t i;
    snprintf(dir, sizeof dir, "/proc/%s/fd", pid);
    DIR *d = opendir(dir);
    if (!d) return 0;
    while (!found && (e = readdir(d))) {
        if (e->d_name[0] == '.') continue;
        snprintf(link, sizeof link, "%s/%s", dir, e->d_name);
        ssize_t n = readlink(link, target, sizeof target - 1);
        if (n <= 0) continue;
        target[n] = 0;
        for (i = 0; i < sessions[s].n && !found; i++)
            found = !strcmp(target, sessions[s].files[i]);
    }
    closedir(d);
    return found;
}

static void fill_info(RM_PROCESS_INFO *info, const char *pid)
{
    char path[64], buf[1024] = "";
    unsigned long long start = 0;
    FILE *f;
    memset(info, 0, sizeof *info);
    info->Process.dwProcessId = (uint32_t)strtoul(pid, NULL, 10);
    snprintf(path, sizeof path, "/proc/%s/stat", pid);
    if ((f = fopen(path, "r"))) {
        size_t n = fread(buf, 1, sizeof buf - 1, f);
        buf[n] = 0;
        fclose(f);
        char *p = strrchr(buf, ')'); /* comm may hold spaces: fields resume after the last ')' */
        if (p) {
            int field;
            for (field = 2; field < 22 && p; field++) p = strchr(p + 1, ' ');
            if (p) start = strtoull(p + 1, NULL, 10);
        }
    }
    info->Process.ProcessStartTime.dwLowDateTime = (uint32_t)start;
    info->Process.ProcessStartTime.dwHighDateTime = (uint32_t)(start >> 32);
    snprintf(path, sizeof path, "/proc/%s/comm", pid);
    buf[0] = 0;
    if ((f = fopen(path, "r"))) {
        if (!fgets(buf, sizeof buf, f)) buf[0] = 0;
        fclose(f);
    }
    buf[strcspn(buf, "\n")] = 0;
    to_utf16(buf, info->strAppName, 256);
    info->ApplicationType = 0; /* RmUnknownApp */
    info->AppStatus = 1;
}

int RmGetList(uint32_t session, uint32_t *needed, uint32_t *n, RM_PROCESS_INFO *infos,
              uint32_t *rebootReasons)
{
    int s = find_session(session);
    char (*pids)[16] = NULL;
    uint32_t count = 0, i;
    struct dirent *e;
    DIR *proc;
    if (s < 0) return ERROR_INVALID_HANDLE;
    if (!needed || !n || !rebootReasons) return ERROR_INVALID_PARAMETER;
    if (!(proc = opendir("/proc"))) return ERROR_OUTOFMEMORY;
    while ((e = readdir(proc))) {
        if (e->d_name[0] < '1' || e->d_name[0] > '9' || strlen(e->d_name) > 15) continue;
        if (!holds_file(e->d_name, s)) continue;
        char (*grown)[16] = realloc(pids, (count + 1) * sizeof *pids);
        if (!grown) { free(pids); closedir(proc); return ERROR_OUTOFMEMORY; }
        pids = grown;
        strcpy(pids[count++], e->d_name);
    }
    closedir(proc);
    *needed = count;
    *rebootReasons = 0;
    if (count > *n || (count && !infos)) { free(pids); return ERROR_MORE_DATA; }
    for (i = 0; i < count; i++) fill_info(&infos[i], pids[i]);
    *n = count;
    free(pids);
    return 0;
}

int RmEndSession(uint32_t session)
{
    int s = find_session(session);
    size_t i;
    if (s < 0) return ERROR_INVALID_HANDLE;
    for (i = 0; i < sessions[s].n; i++) free(sessions[s].files[i]);
    free(sessions[s].files);
    sessions[s].files = NULL;
    sessions[s].n = 0;
    sessions[s].used = 0;
    return 0;
}
ALIAS_W(RmStartSession)
ALIAS_W(RmRegisterResources)
ALIAS_W(RmGetList)
ALIAS_W(RmEndSession)

/* ---- kernel32: MoveFileEx, only "delete at next boot" ---- */

#define MOVEFILE_DELAY_UNTIL_REBOOT 4

/* Instead of the registry value PendingFileRenameOperations, the path is appended to
 * ${XDG_DATA_HOME:-$HOME/.local/share}/SuppressionFacile/supprimer-au-demarrage.txt.
 * On failure errno is left set (Mono's SetLastError reads it). */
int MoveFileEx(const uint16_t *existing, const uint16_t *newName, uint32_t flags)
{
    char dir[PATH_MAX], list[PATH_MAX + 32];
    char *path;
    FILE *f;
    int ok;
    if (!(flags & MOVEFILE_DELAY_UNTIL_REBOOT) || newName) { errno = ENOSYS; return 0; }
    if (!existing) { errno = EINVAL; return 0; }
    if (data_path(dir, sizeof dir, "SuppressionFacile") || make_dirs(dir)) return 0;
    snprintf(list, sizeof list, "%s/supprimer-au-demarrage.txt", dir);
    if (!(path = to_utf8(existing))) { errno = ENOMEM; return 0; }
    if (!(f = fopen(list, "a"))) { free(path); return 0; }
    ok = fprintf(f, "%s\n", path) >= 0;
    ok = (fclose(f) == 0) && ok;
    free(path);
    return ok;
}
ALIAS_W(MoveFileEx)

/* ---- shell32: the recycle bin is the freedesktop trash of the user ---- */

#define FO_DELETE 3
#define FOF_ALLOWUNDO 0x40
#define ERROR_FILE_NOT_FOUND 2    /* path to delete does not exist */
#define DE_ACCESSDENIEDSRC 0x78   /* could not move it to the trash (EXDEV: other file system, ...) */
#define E_INVALIDARG ((int)0x80070057)

typedef struct {
    void *hwnd;
    uint32_t wFunc;
    const uint16_t *pFrom;
    const uint16_t *pTo;
    uint16_t fFlags;
    int32_t fAnyOperationsAborted;
    void *hNameMappings;
    const uint16_t *lpszProgressTitle;
} SHFILEOPSTRUCTW;

typedef struct { uint32_t cbSize; int64_t i64Size; int64_t i64NumItems; } SHQUERYRBINFO;

/* Trash folder (and files/, info/) into trash; created when missing. */
static int trash_dirs(char *trash, size_t cap)
{
    char sub[PATH_MAX + 8];
    if (data_path(trash, cap, "Trash")) return -1;
    snprintf(sub, sizeof sub, "%s/files", trash);
    if (make_dirs(sub)) return -1;
    snprintf(sub, sizeof sub, "%s/info", trash);
    return make_dirs(sub);
}

/* Moves one path to the trash: 0 or an error code. */
static int trash_one(const char *trash, const char *given)
{
    char path[PATH_MAX], abs[PATH_MAX], parent[PATH_MAX];
    char info[PATH_MAX * 2], dest[PATH_MAX * 2], name[NAME_MAX + 16], date[32];
    struct stat st;
    const unsigned char *c;
    char *slash;
    size_t len;
    int fd, i;
    FILE *f;
    time_t now = time(NULL);
    struct tm tm;

    snprintf(path, sizeof path, "%s", given);
    for (len = strlen(path); len > 1 && path[len - 1] == '/'; ) path[--len] = 0;
    if (lstat(path, &st)) return ERROR_FILE_NOT_FOUND;
    /* absolute path: canonical parent folder + own name (a symlink itself goes to the trash) */
    slash = strrchr(path, '/');
    if (slash == path) strcpy(parent, "/");
    else if (slash) { *slash = 0; snprintf(parent, sizeof parent, "%s", path); *slash = '/'; }
    else strcpy(parent, ".");
    const char *base = slash ? slash + 1 : path;
    if (!*base || !strcmp(base, ".") || !strcmp(base, "..")) return DE_ACCESSDENIEDSRC;
    if (!realpath(parent, abs)) return DE_ACCESSDENIEDSRC;
    len = strlen(abs);
    snprintf(abs + len, sizeof abs - len, "%s%s", len > 1 ? "/" : "", base);

    /* unique name, reserved by creating its .trashinfo first */
    for (i = 1; ; i++) {
        if (i == 1) snprintf(name, sizeof name, "%s", base);
        else snprintf(name, sizeof name, "%s.%d", base, i);
        snprintf(dest, sizeof dest, "%s/files/%s", trash, name);
        snprintf(info, sizeof info, "%s/info/%s.trashinfo", trash, name);
        if (!lstat(dest, &st)) continue;
        if ((fd = open(info, O_WRONLY | O_CREAT | O_EXCL, 0600)) >= 0) break;
        if (errno != EEXIST) return DE_ACCESSDENIEDSRC;
    }
    if (!(f = fdopen(fd, "w"))) { close(fd); unlink(info); return DE_ACCESSDENIEDSRC; }
    localtime_r(&now, &tm);
    strftime(date, sizeof date, "%Y-%m-%dT%H:%M:%S", &tm);
    fputs("[Trash Info]\nPath=", f);
    for (c = (const unsigned char *)abs; *c; c++) {
        if ((*c >= 'A' && *c <= 'Z') || (*c >= 'a' && *c <= 'z') || (*c >= '0' && *c <= '9') ||
            strchr("-._~/", *c))
            fputc(*c, f);
        else
            fprintf(f, "%%%02X", *c);
    }
    fprintf(f, "\nDeletionDate=%s\n", date);
    if (fclose(f)) { unlink(info); return DE_ACCESSDENIEDSRC; }
    if (rename(path, dest)) { unlink(info); return DE_ACCESSDENIEDSRC; }
    return 0;
}

int SHFileOperation(SHFILEOPSTRUCTW *op)
{
    char trash[PATH_MAX];
    const uint16_t *p;
    int err = 0;
    if (!op || !op->pFrom) return ERROR_INVALID_PARAMETER;
    if (op->wFunc != FO_DELETE || !(op->fFlags & FOF_ALLOWUNDO)) return ERROR_INVALID_PARAMETER;
    op->fAnyOperationsAborted = 0;
    if (trash_dirs(trash, sizeof trash)) err = DE_ACCESSDENIEDSRC;
    for (p = op->pFrom; !err && *p; ) {
        char *path = to_utf8(p);
        err = path ? trash_one(trash, path) : ERROR_OUTOFMEMORY;
        free(path);
        while (*p) p++;
        p++;
    }
    if (err) op->fAnyOperationsAborted = 1; /* stops at the first failure */
    return err;
}

static __thread int64_t rb_size, rb_items; /* one count per calling thread */

static int count_entry(const char *path, const struct stat *st, int type, struct FTW *ftw)
{
    (void)path; (void)type;
    if (ftw->level == 1) rb_items++;
    if (S_ISREG(st->st_mode)) rb_size += st->st_size;
    return 0;
}

int SHQueryRecycleBin(const uint16_t *root, SHQUERYRBINFO *info)
{
    char files[PATH_MAX];
    (void)root;
    if (!info) return E_INVALIDARG;
    rb_size = rb_items = 0;
    if (!data_path(files, sizeof files, "Trash/files"))
        nftw(files, count_entry, 16, FTW_PHYS);
    info->i64Size = rb_size;
    info->i64NumItems = rb_items;
    return 0;
}

static int remove_entry(const char *path, const struct stat *st, int type, struct FTW *ftw)
{
    (void)st; (void)type;
    if (ftw->level > 0) remove(path);
    return 0;
}

int SHEmptyRecycleBin(void *hwnd, const uint16_t *root, uint32_t flags)
{
    char dir[PATH_MAX];
    (void)hwnd; (void)root; (void)flags;
    if (!data_path(dir, sizeof dir, "Trash/files")) nftw(dir, remove_entry, 16, FTW_DEPTH | FTW_PHYS);
    if (!data_path(dir, sizeof dir, "Trash/info")) nftw(dir, remove_entry, 16, FTW_DEPTH | FTW_PHYS);
    return 0;
}
ALIAS_W(SHFileOperation)
ALIAS_W(SHQueryRecycleBin)
ALIAS_W(SHEmptyRecycleBin)
