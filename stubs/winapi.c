/* Stand-in for the Windows API functions the programs call (kernel32, user32), for Mono on Linux,
   reached through the dllmap in each program's exe.config. Strings arrive as UTF-16.
   - Get/WritePrivateProfileString work on a plain text INI file, with the Windows rules; backslashes
     in its path are read as '/'.
   - There is no console window: GetConsoleWindow gives NULL and ShowWindow does nothing.
   - A file mapping is a shared-memory file /dev/shm/<name>, its handle the descriptor plus one. */
#include <ctype.h>
#include <fcntl.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <unistd.h>

typedef uint16_t WCHAR;

/* UTF-16 to a new UTF-8 string; with path set, backslashes become '/'. */
static char *narrow(const WCHAR *w, int path)
{
    if (!w) return NULL;
    size_t n = 0;
    while (w[n]) n++;
    size_t inLeft = n * 2, outLeft = n * 3 + 1;
    char *out = calloc(outLeft, 1), *in = (char *)w, *o = out;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    iconv(cd, &in, &inLeft, &o, &outLeft);
    iconv_close(cd);
    for (o = out; path && *o; o++)
        if (*o == '\\') *o = '/';
    return out;
}

/* Copies s into buf as UTF-16, at most size - 1 units and a NUL; returns the units copied. */
static int widen(const char *s, WCHAR *buf, int size)
{
    if (size <= 0) return 0;
    size_t inLeft = strlen(s), outLeft = (size_t)(size - 1) * 2;
    char *in = (char *)s, *o = (char *)buf;
    iconv_t cd = iconv_open("UTF-16LE", "UTF-8");
    iconv(cd, &in, &inLeft, &o, &outLeft);
    iconv_close(cd);
    int n = (int)((WCHAR *)o - buf);
    buf[n] = 0;
    return n;
}

static char *trim(char *s)
{
    while (isspace((unsigned char)*s)) s++;
    char *e = s + strlen(s);
    while (e > s && isspace((unsigned char)e[-1])) *--e = 0;
    return s;
}

typedef struct { char **line; int n; } Ini;

static Ini load(const char *path)
{
    Ini ini = { NULL, 0 };
    char buf[4096];
    FILE *f = fopen(path, "r");
    while (f && fgets(buf, sizeof buf, f)) {
        buf[strcspn(buf, "\r\n")] = 0;
        ini.line = realloc(ini.line, (ini.n + 1) * sizeof(char *));
        ini.line[ini.n++] = strdup(buf);
    }
    if (f) fclose(f);
    return ini;
}

static void release(Ini *ini)
{
    for (int i = 0; i < ini->n; i++) free(ini->line[i]);
    free(ini->line);
}

/* Whether line is a "[name]" header; the trimmed name goes to name. */
static int header(const char *line, char *name)
{
    char buf[4096];
    strcpy(buf, line);
    char *s = trim(buf), *e = strchr(s, ']');
    if (*s != '[' || !e) return 0;
    *e = 0;
    strcpy(name, trim(s + 1));
    return 1;
}

/* Whether line is "key=value" for key, names compared without regard to case. */
static int isKey(const char *line, const char *key)
{
    char name[4096];
    const char *eq = strchr(line, '=');
    if (!eq) return 0;
    snprintf(name, sizeof name, "%.*s", (int)(eq - line), line);
    return strcasecmp(trim(name), key) == 0;
}

/* Finds section sec and its key: *secAt is the header's line and *keyAt the key's line (-1 when
   missing), *endAt the line after the section's last non-blank line. The first section of that
   name counts. */
static void locate(Ini *ini, const char *sec, const char *key, int *secAt, int *keyAt, int *endAt)
{
    char name[4096];
    *secAt = *keyAt = -1;
    *endAt = ini->n;
    for (int i = 0; i < ini->n; i++) {
        if (header(ini->line[i], name)) {
            if (*secAt >= 0) break;
            if (strcasecmp(name, sec) == 0) {
                *secAt = i;
                *endAt = i + 1;
            }
        } else if (*secAt >= 0) {
            strcpy(name, ini->line[i]);
            if (*trim(name)) *endAt = i + 1;
            if (*keyAt < 0 && isKey(ini->line[i], key)) *keyAt = i;
        }
    }
}

int GetPrivateProfileString(const WCHAR *section, const WCHAR *key, const WCHAR *def,
                            WCHAR *ret, int size, const WCHAR *file)
{
    char *sec = narrow(section, 0), *k = narrow(key, 0), *d = narrow(def, 0), *path = narrow(file, 1);
    Ini ini = load(path);
    int secAt, keyAt, endAt;
    const char *value = d ? trim(d) : "";
    if (sec && k) {
        locate(&ini, sec, k, &secAt, &keyAt, &endAt);
        if (keyAt >= 0) value = trim(strchr(ini.line[keyAt], '=') + 1);
    }
    int n = widen(value, ret, size);
    release(&ini);
    free(sec), free(k), free(d), free(path);
    return n;
}

/* Replaces the key's line, or adds the key at the end of its section, or adds the section at the
   end of the file; a NULL value removes the key. */
long WritePrivateProfileString(const WCHAR *section, const WCHAR *key, const WCHAR *value, const WCHAR *file)
{
    char *sec = narrow(section, 0), *k = narrow(key, 0), *v = narrow(value, 0), *path = narrow(file, 1);
    Ini ini = load(path);
    int secAt, keyAt, endAt;
    locate(&ini, sec, k, &secAt, &keyAt, &endAt);
    FILE *f = fopen(path, "w");
    for (int i = 0; f && i <= ini.n; i++) {
        if (i == endAt && secAt >= 0 && keyAt < 0 && v) fprintf(f, "%s=%s\n", k, v);
        if (i == ini.n) break;
        if (i != keyAt) fprintf(f, "%s\n", ini.line[i]);
        else if (v) fprintf(f, "%s=%s\n", k, v);
    }
    if (f && secAt < 0 && v) fprintf(f, "[%s]\n%s=%s\n", sec, k, v);
    long ok = f != NULL;
    if (f) fclose(f);
    release(&ini);
    free(sec), free(k), free(v), free(path);
    return ok;
}

void *GetConsoleWindow(void) { return NULL; }

int ShowWindow(void *window, int show) { return 0; }

void *CreateFileMapping(void *file, void *attributes, uint32_t protect, uint32_t sizeHigh,
                        uint32_t sizeLow, const WCHAR *name)
{
    char *n = narrow(name, 0), shm[512];
    snprintf(shm, sizeof shm, "/%s", n);
    for (char *c = shm + 1; *c; c++)
        if (*c == '\\' || *c == '/') *c = '_';
    int fd = shm_open(shm, O_RDWR | O_CREAT, 0666);
    if (fd >= 0 && ftruncate(fd, ((off_t)sizeHigh << 32) | sizeLow) != 0) close(fd), fd = -1;
    free(n);
    return (void *)(intptr_t)(fd + 1);
}

static struct { void *at; size_t length; } views[16];

void *MapViewOfFile(void *mapping, uint32_t access, uint32_t offsetHigh, uint32_t offsetLow, size_t bytes)
{
    int fd = (int)(intptr_t)mapping - 1;
    off_t offset = ((off_t)offsetHigh << 32) | offsetLow;
    struct stat st;
    if (!bytes && fstat(fd, &st) == 0) bytes = st.st_size - offset;
    void *at = mmap(NULL, bytes, PROT_READ | PROT_WRITE, MAP_SHARED, fd, offset);
    if (at == MAP_FAILED) return NULL;
    for (int i = 0; i < 16; i++)
        if (!views[i].at) { views[i].at = at, views[i].length = bytes; break; }
    return at;
}

int UnmapViewOfFile(void *at)
{
    for (int i = 0; at && i < 16; i++)
        if (views[i].at == at) { views[i].at = NULL; return munmap(at, views[i].length) == 0; }
    return 0;
}

int CloseHandle(void *handle) { return close((int)(intptr_t)handle - 1) == 0; }
