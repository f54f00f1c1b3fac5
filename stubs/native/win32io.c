/* Stand-in for the few kernel32/ntdll calls that Microsoft.IO.Redist (directory enumeration:
 * FileSystemEnumerable, used by FileIndex.cs) and System.Text.Encoding.CodePages (default ANSI
 * code page lookup) make. Windows only has them; under Mono on Linux they are mapped here by the
 * packages' .dll.config files (<dllmap>). Directories are read with opendir/readdir and handed back
 * in the FILE_FULL_DIR_INFORMATION layout that NtQueryDirectoryFile fills on Windows.
 * Built by test.sh: gcc -shared -fPIC -O2 -o libwin32io.so win32io.c */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef uint16_t wchar;

/* UTF-16 → UTF-8, '\' → '/', a leading \\?\ dropped */
static char *to_utf8(const wchar *s)
{
    size_t n = 0;
    while (s[n]) n++;
    if (n >= 4 && s[0] == '\\' && s[1] == '\\' && s[2] == '?' && s[3] == '\\') { s += 4; n -= 4; }
    char *out = malloc(n * 3 + 1), *o = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c == '\\') c = '/';
        if (c < 0x80) *o++ = (char)c;
        else if (c < 0x800) { *o++ = 0xC0 | (c >> 6); *o++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *o++ = 0xE0 | (c >> 12); *o++ = 0x80 | ((c >> 6) & 0x3F); *o++ = 0x80 | (c & 0x3F); }
        else { *o++ = 0xF0 | (c >> 18); *o++ = 0x80 | ((c >> 12) & 0x3F); *o++ = 0x80 | ((c >> 6) & 0x3F); *o++ = 0x80 | (c & 0x3F); }
    }
    *o = 0;
    return out;
}

/* UTF-8 → UTF-16; returns the count of UTF-16 units written (at most max) */
static size_t to_utf16(const unsigned char *s, wchar *out, size_t max)
{
    size_t n = 0;
    while (*s && n < max) {
        uint32_t c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- > 0 && (*s & 0xC0) == 0x80) c = (c << 6) | (*s++ & 0x3F);
        if (c >= 0x10000) {
            if (n + 2 > max) break;
            c -= 0x10000; out[n++] = 0xD800 + (c >> 10); out[n++] = 0xDC00 + (c & 0x3FF);
        } else out[n++] = (wchar)c;
    }
    return n;
}

/* GetFullPathNameW: paths are already absolute here; the name is handed back as it is */
uint32_t GetFullPathNameW(const wchar *name, uint32_t size, wchar *buf, void *part)
{
    uint32_t n = 0;
    while (name[n]) n++;
    if (n + 1 > size) return n + 1;
    memcpy(buf, name, (n + 1) * sizeof(wchar));
    return n;
}

int SetThreadErrorMode(uint32_t mode, uint32_t *old) { if (old) *old = 0; return 1; }

/* GetCPInfoExW: no Windows code page table; the provider then falls back to the runtime's own */
int GetCPInfoExW(uint32_t cp, uint32_t flags, void *info) { errno = 87; return 0; }

typedef struct { DIR *d; struct dirent *pending; char *path; } Dir;

/* CreateFileW: only directory handles (what the enumerator opens) are served */
intptr_t CreateFileW(const wchar *name, int32_t access, int32_t share, void *sec, int32_t mode, int32_t flags, intptr_t tmpl)
{
    char *p = to_utf8(name);
    DIR *d = opendir(p);
    if (!d) {
        int e = errno;
        free(p);
        errno = e == ENOENT ? 3 : e == EACCES ? 5 : e == ENOTDIR ? 267 : 2;  /* ERROR_PATH_NOT_FOUND, ACCESS_DENIED, DIRECTORY */
        return -1;
    }
    Dir *h = calloc(1, sizeof(Dir));
    h->d = d; h->path = p;
    return (intptr_t)h;
}

int CloseHandle(intptr_t handle)
{
    Dir *h = (Dir *)handle;
    if (!h || handle == -1) return 0;
    closedir(h->d); free(h->path); free(h);
    return 1;
}

static int64_t filetime(struct timespec t) { return ((int64_t)t.tv_sec + 11644473600LL) * 10000000LL + t.tv_nsec / 100; }

/* NtQueryDirectoryFile with FileFullDirectoryInformation (class 2): as many entries as fit */
int32_t NtQueryDirectoryFile(intptr_t handle, intptr_t ev, intptr_t apc, intptr_t ctx, void *iosb,
                             unsigned char *buf, uint32_t len, int32_t cls, int32_t single, void *mask, int32_t restart)
{
    Dir *h = (Dir *)handle;
    if (restart) { rewinddir(h->d); h->pending = NULL; }
    uint32_t at = 0, *prev = NULL;
    for (;;) {
        struct dirent *e = h->pending ? h->pending : readdir(h->d);
        h->pending = NULL;
        if (!e) break;
        wchar name[1024];
        size_t n = to_utf16((const unsigned char *)e->d_name, name, 1024);
        uint32_t need = (68 + (uint32_t)n * 2 + 7) & ~7u;
        if (at + need > len) { h->pending = e; break; }
        unsigned char *r = buf + at;
        memset(r, 0, 68);
        struct stat st, lst;
        char *full = malloc(strlen(h->path) + strlen(e->d_name) + 2);
        strcpy(full, h->path); strcat(full, "/"); strcat(full, e->d_name);
        int ok = lstat(full, &lst) == 0, link = ok && S_ISLNK(lst.st_mode);
        if (ok && !(link && stat(full, &st) == 0)) st = lst;
        free(full);
        uint32_t attr = ok && S_ISDIR(st.st_mode) ? 0x10 : 0x80;             /* DIRECTORY : NORMAL */
        if (link) attr |= 0x400;                                            /* REPARSE_POINT */
        if (e->d_name[0] == '.' && strcmp(e->d_name, ".") && strcmp(e->d_name, "..")) attr |= 0x2;  /* HIDDEN */
        if (ok) {
            int64_t t[4] = { filetime(st.st_ctim), filetime(st.st_atim), filetime(st.st_mtim), filetime(st.st_ctim) };
            memcpy(r + 8, t, sizeof t);
            int64_t size = S_ISDIR(st.st_mode) ? 0 : st.st_size, alloc = (int64_t)st.st_blocks * 512;
            memcpy(r + 40, &size, 8); memcpy(r + 48, &alloc, 8);
        }
        memcpy(r + 56, &attr, 4);
        uint32_t bytes = (uint32_t)n * 2;
        memcpy(r + 60, &bytes, 4);
        memcpy(r + 68, name, bytes);
        if (prev) *prev = (uint32_t)((unsigned char *)r - (unsigned char *)prev);
        prev = (uint32_t *)r;
        at += need;
        if (single) break;
    }
    if (at == 0) return (int32_t)0x80000006;                                  /* STATUS_NO_MORE_FILES */
    return 0;
}

uint32_t RtlNtStatusToDosError(int32_t status)
{
    return status == (int32_t)0x80000006 ? 18 : status == (int32_t)0xC000000F ? 2 : status == 0 ? 0 : 31;
}
