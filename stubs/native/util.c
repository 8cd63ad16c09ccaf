/* Stand-in for the native pairing library (Intel.AppPairingNative.dll): paths, GUIDs, strings. */
#include "iap_standin.h"

#include <errno.h>
#include <fcntl.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;

static int make_dirs(const char *path)
{
    char buf[PATH_MAX];
    size_t len = strlen(path);
    if (len == 0 || len >= sizeof(buf))
        return -1;
    memcpy(buf, path, len + 1);
    for (char *p = buf + 1; *p; p++) {
        if (*p == '/') {
            *p = 0;
            if (mkdir(buf, 0700) != 0 && errno != EEXIST)
                return -1;
            *p = '/';
        }
    }
    if (mkdir(buf, 0700) != 0 && errno != EEXIST)
        return -1;
    return 0;
}

int standin_dir(char *out, size_t size)
{
    const char *dir = getenv("IAP_STANDIN_DIR");
    int n;
    if (dir && *dir) {
        n = snprintf(out, size, "%s", dir);
    } else {
        const char *home = getenv("HOME");
        n = (home && *home) ? snprintf(out, size, "%s/.iap-standin", home)
                            : snprintf(out, size, "/tmp/iap-standin-%ld", (long)getuid());
    }
    if (n < 0 || (size_t)n >= size)
        return -1;
    return make_dirs(out);
}

int discovery_dir(const char *dir, char *out, size_t size)
{
    int n = snprintf(out, size, "%s/discovery", dir);
    if (n < 0 || (size_t)n >= size)
        return -1;
    return make_dirs(out);
}

static void random_bytes(void *buf, size_t n)
{
    int fd = open("/dev/urandom", O_RDONLY | O_CLOEXEC);
    size_t got = 0;
    if (fd >= 0) {
        while (got < n) {
            ssize_t r = read(fd, (char *)buf + got, n - got);
            if (r < 0 && errno == EINTR)
                continue;
            if (r <= 0)
                break;
            got += (size_t)r;
        }
        close(fd);
    }
    if (got < n) {
        /* /dev/urandom unreadable: fall back to a time-seeded generator */
        static unsigned seed;
        if (!seed)
            seed = (unsigned)time(NULL) ^ (unsigned)getpid();
        for (; got < n; got++)
            ((unsigned char *)buf)[got] = (unsigned char)(rand_r(&seed) >> 7);
    }
}

void guid_new(iap_guid *g)
{
    random_bytes(g, sizeof(*g));
    g->d3 = (uint16_t)((g->d3 & 0x0FFF) | 0x4000); /* version 4 */
    g->d4[0] = (uint8_t)((g->d4[0] & 0x3F) | 0x80); /* RFC 4122 variant */
}

void guid_format(const iap_guid *g, char out[GUID_TEXT])
{
    snprintf(out, GUID_TEXT, "%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x",
             g->d1, g->d2, g->d3, g->d4[0], g->d4[1], g->d4[2], g->d4[3], g->d4[4], g->d4[5],
             g->d4[6], g->d4[7]);
}

int guid_parse(const char *text, iap_guid *g)
{
    unsigned d1, d2, d3, b[8];
    const char *s = text;
    if (*s == '{')
        s++;
    if (sscanf(s, "%8x-%4x-%4x-%2x%2x-%2x%2x%2x%2x%2x%2x", &d1, &d2, &d3, &b[0], &b[1], &b[2],
               &b[3], &b[4], &b[5], &b[6], &b[7]) != 11)
        return -1;
    g->d1 = d1;
    g->d2 = (uint16_t)d2;
    g->d3 = (uint16_t)d3;
    for (int i = 0; i < 8; i++)
        g->d4[i] = (uint8_t)b[i];
    return 0;
}

int guid_is_empty(const iap_guid *g)
{
    static const iap_guid empty;
    return memcmp(g, &empty, sizeof(*g)) == 0;
}

char *w16_to_utf8(const w16 *s)
{
    if (!s)
        return NULL;
    size_t n = 0;
    while (s[n])
        n++;
    char *out = malloc(n * 3 + 1);
    char *p = out;
    if (!out)
        return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c <= 0xDBFF && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] <= 0xDFFF) {
            c = 0x10000 + ((c - 0xD800) << 10) + (s[i + 1] - 0xDC00);
            i++;
        } else if (c >= 0xD800 && c <= 0xDFFF) {
            c = 0xFFFD; /* lone surrogate */
        }
        if (c < 0x80) {
            *p++ = (char)c;
        } else if (c < 0x800) {
            *p++ = (char)(0xC0 | (c >> 6));
            *p++ = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            *p++ = (char)(0xE0 | (c >> 12));
            *p++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        } else {
            *p++ = (char)(0xF0 | (c >> 18));
            *p++ = (char)(0x80 | ((c >> 12) & 0x3F));
            *p++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *p = 0;
    return out;
}

int utf8_to_w16(const char *s, w16 *out, int capacity)
{
    /* first pass counts, second pass writes when the buffer is large enough */
    int needed = 1;
    for (int pass = 0; pass < 2; pass++) {
        const unsigned char *p = (const unsigned char *)s;
        int n = 0;
        while (*p) {
            uint32_t c = *p++;
            int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
            if (extra)
                c &= (uint32_t)(0x3F >> extra);
            for (int k = 0; k < extra && (*p & 0xC0) == 0x80; k++)
                c = (c << 6) | (*p++ & 0x3F);
            if (c >= 0x10000) {
                if (pass)
                    out[n] = (w16)(0xD800 + ((c - 0x10000) >> 10)), out[n + 1] = (w16)(0xDC00 + ((c - 0x10000) & 0x3FF));
                n += 2;
            } else {
                if (pass)
                    out[n] = (w16)c;
                n++;
            }
        }
        if (pass)
            out[n] = 0;
        needed = n + 1;
        if (!out || capacity < needed)
            break;
    }
    return needed;
}

iap_status copy_out(const char *value, w16 *buffer, int32_t *size)
{
    if (!size)
        return IAP_INTERNAL;
    int capacity = *size;
    *size = utf8_to_w16(value, buffer, buffer ? capacity : 0);
    return IAP_NO_ERROR;
}

char *escape_field(const char *s)
{
    static const char hex[] = "0123456789ABCDEF";
    size_t n = strlen(s);
    char *out = malloc(n * 3 + 2);
    char *p = out;
    if (!out)
        return NULL;
    if (n == 0)
        *p++ = '-'; /* an empty field still occupies its place */
    for (const unsigned char *c = (const unsigned char *)s; *c; c++) {
        if (*c <= ' ' || *c == '%' || *c == 0x7F || (*c == '-' && n == 1)) {
            *p++ = '%';
            *p++ = hex[*c >> 4];
            *p++ = hex[*c & 15];
        } else {
            *p++ = (char)*c;
        }
    }
    *p = 0;
    return out;
}

char *unescape_field(const char *s)
{
    char *out = malloc(strlen(s) + 1);
    char *p = out;
    if (!out)
        return NULL;
    if (strcmp(s, "-") == 0) {
        *out = 0;
        return out;
    }
    while (*s) {
        unsigned v;
        if (*s == '%' && s[1] && s[2] && sscanf(s + 1, "%2x", &v) == 1) {
            *p++ = (char)v;
            s += 3;
        } else {
            *p++ = *s++;
        }
    }
    *p = 0;
    return out;
}

int pid_alive(long pid)
{
    if (pid <= 0)
        return 0;
    return kill((pid_t)pid, 0) == 0 || errno == EPERM;
}

void random_token(char out[7])
{
    uint32_t r;
    random_bytes(&r, sizeof(r));
    snprintf(out, 7, "%06u", (unsigned)(r % 1000000u));
}

int write_file_atomic(const char *path, const char *text)
{
    char tmp[PATH_MAX];
    if (snprintf(tmp, sizeof(tmp), "%s.%ld.tmp", path, (long)getpid()) >= (int)sizeof(tmp))
        return -1;
    FILE *f = fopen(tmp, "w");
    if (!f)
        return -1;
    int ok = fputs(text, f) >= 0;
    ok = (fclose(f) == 0) && ok;
    if (!ok || rename(tmp, path) != 0) {
        unlink(tmp);
        return -1;
    }
    return 0;
}

char *read_file(const char *path)
{
    FILE *f = fopen(path, "r");
    if (!f)
        return NULL;
    size_t cap = 4096, len = 0;
    char *buf = malloc(cap);
    while (buf) {
        size_t r = fread(buf + len, 1, cap - len - 1, f);
        len += r;
        if (len + 1 < cap)
            break;
        char *bigger = realloc(buf, cap * 2);
        if (!bigger) {
            free(buf);
            buf = NULL;
            break;
        }
        buf = bigger;
        cap *= 2;
    }
    fclose(f);
    if (buf)
        buf[len] = 0;
    return buf;
}
