/* Stand-in for the native pairing library (Intel.AppPairingNative.dll): SDK calls and the store. */
/*
 * Everything persistent lives in $IAP_STANDIN_DIR/store.txt, one record a line, fields separated
 * by spaces (text fields escaped by escape_field):
 *   host <0|1>                      host policy
 *   user <sid> <0|1>                user policy
 *   store <guid> <appname>
 *   identity <guid> <store guid>
 *   service <guid> <store guid> <type> <name> <port> <maxconnections>
 *   pairing <pairing guid> <local identity> <peer identity> <appname>
 * Every operation reads the file under an exclusive flock on store.lock and writes it back
 * through a rename, so several processes can share one folder.
 */
#include "iap_standin.h"

#include <errno.h>
#include <fcntl.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <unistd.h>

#define MAX_FIELDS 8

typedef struct {
    char **lines;
    int count;
    int capacity;
    int lock_fd;
    int dirty;
    char path[PATH_MAX];
} store_t;

static int g_init_count;          /* IapInitialize calls not yet matched by IapUninitialize */
static iap_guid g_current_store;  /* set by IapStoreSet */
static int g_have_current_store;

static void store_add_line(store_t *s, char *line)
{
    if (s->count == s->capacity) {
        int capacity = s->capacity ? s->capacity * 2 : 16;
        char **lines = realloc(s->lines, sizeof(char *) * (size_t)capacity);
        if (!lines) {
            free(line);
            return;
        }
        s->lines = lines;
        s->capacity = capacity;
    }
    s->lines[s->count++] = line;
    s->dirty = 1;
}

static void store_remove_line(store_t *s, int i)
{
    free(s->lines[i]);
    memmove(&s->lines[i], &s->lines[i + 1], sizeof(char *) * (size_t)(s->count - i - 1));
    s->count--;
    s->dirty = 1;
}

/* Opens the store of dir (NULL: the folder the environment names now) and locks it. */
static int store_open(const char *dir, store_t *s)
{
    char base[PATH_MAX], lock[PATH_MAX];
    memset(s, 0, sizeof(*s));
    s->lock_fd = -1;
    if (!dir) {
        if (standin_dir(base, sizeof(base)) != 0)
            return -1;
        dir = base;
    }
    if (snprintf(s->path, sizeof(s->path), "%s/store.txt", dir) >= (int)sizeof(s->path) ||
        snprintf(lock, sizeof(lock), "%s/store.lock", dir) >= (int)sizeof(lock))
        return -1;
    s->lock_fd = open(lock, O_RDWR | O_CREAT | O_CLOEXEC, 0600);
    if (s->lock_fd < 0)
        return -1;
    while (flock(s->lock_fd, LOCK_EX) != 0) {
        if (errno != EINTR) {
            close(s->lock_fd);
            return -1;
        }
    }
    char *text = read_file(s->path);
    if (text) {
        char *save = NULL;
        for (char *line = strtok_r(text, "\n", &save); line; line = strtok_r(NULL, "\n", &save))
            if (*line)
                store_add_line(s, strdup(line));
        free(text);
    }
    s->dirty = 0;
    return 0;
}

/* Writes the store back when it changed, and unlocks it. Returns 0 on success. */
static int store_close(store_t *s)
{
    int result = 0;
    if (s->dirty) {
        size_t len = 1;
        for (int i = 0; i < s->count; i++)
            len += strlen(s->lines[i]) + 1;
        char *text = malloc(len), *p = text;
        if (text) {
            for (int i = 0; i < s->count; i++)
                p += sprintf(p, "%s\n", s->lines[i]);
            *p = 0;
            result = write_file_atomic(s->path, text);
            free(text);
        } else {
            result = -1;
        }
    }
    for (int i = 0; i < s->count; i++)
        free(s->lines[i]);
    free(s->lines);
    if (s->lock_fd >= 0)
        close(s->lock_fd);
    return result;
}

/* Splits a copy of line into fields; returns the number of fields. */
static int split(const char *line, char *copy, size_t size, char *fields[MAX_FIELDS])
{
    int n = 0;
    char *save = NULL;
    snprintf(copy, size, "%s", line);
    for (char *f = strtok_r(copy, " ", &save); f && n < MAX_FIELDS; f = strtok_r(NULL, " ", &save))
        fields[n++] = f;
    return n;
}

/* Index of the first record of kind whose field 1 is key, or -1. */
static int find_record(store_t *s, const char *kind, const char *key, char *fields[MAX_FIELDS], char *copy, size_t size)
{
    for (int i = 0; i < s->count; i++) {
        int n = split(s->lines[i], copy, size, fields);
        if (n >= 2 && strcmp(fields[0], kind) == 0 && (!key || strcmp(fields[1], key) == 0))
            return i;
    }
    return -1;
}

static int record_exists(const char *kind, const iap_guid *g)
{
    store_t s;
    char key[GUID_TEXT], copy[4096], *fields[MAX_FIELDS];
    if (guid_is_empty(g) || store_open(NULL, &s) != 0)
        return 0;
    guid_format(g, key);
    int found = find_record(&s, kind, key, fields, copy, sizeof(copy)) >= 0;
    store_close(&s);
    return found;
}

/* ---------------------------------------------------------------- SDK */

EXPORT iap_status IapInitialize(void)
{
    char dir[PATH_MAX], discovery[PATH_MAX];
    if (standin_dir(dir, sizeof(dir)) != 0 || discovery_dir(dir, discovery, sizeof(discovery)) != 0)
        return IAP_INTERNAL;
    pthread_mutex_lock(&g_lock);
    g_init_count++;
    pthread_mutex_unlock(&g_lock);
    return IAP_NO_ERROR;
}

EXPORT iap_status IapUninitialize(void)
{
    iap_status status = IAP_NO_ERROR;
    pthread_mutex_lock(&g_lock);
    if (g_init_count > 0)
        g_init_count--;
    else
        status = IAP_NOT_INITIALIZED;
    pthread_mutex_unlock(&g_lock);
    return status;
}

/* Version 1.0: major version in the high 16 bits, minor version in the low 16 bits. */
#define STANDIN_VERSION ((1 << 16) | 0)

EXPORT int32_t IapVersion(void)
{
    return STANDIN_VERSION;
}

/* A caller built for major.minor works when the major versions match and the library's minor
 * version is at least the caller's. */
EXPORT iap_status IapVersionIsSupported(int32_t version)
{
    if ((version >> 16) != (STANDIN_VERSION >> 16) || (version & 0xFFFF) > (STANDIN_VERSION & 0xFFFF))
        return IAP_INCOMPATIBLE;
    return IAP_NO_ERROR;
}

/* ---------------------------------------------------------------- policy */

static iap_status set_flag(const char *kind, const char *key, int enable)
{
    store_t s;
    char copy[4096], *fields[MAX_FIELDS], line[1024];
    if (store_open(NULL, &s) != 0)
        return IAP_INTERNAL;
    int i = find_record(&s, kind, key, fields, copy, sizeof(copy));
    if (i >= 0)
        store_remove_line(&s, i);
    if (key)
        snprintf(line, sizeof(line), "%s %s %d", kind, key, enable ? 1 : 0);
    else
        snprintf(line, sizeof(line), "%s %d", kind, enable ? 1 : 0);
    store_add_line(&s, strdup(line));
    return store_close(&s) == 0 ? IAP_NO_ERROR : IAP_INTERNAL;
}

/* Reads a flag; a flag never set is enabled. */
static iap_status get_flag(const char *dir, const char *kind, const char *key, int32_t *enabled)
{
    store_t s;
    char copy[4096], *fields[MAX_FIELDS];
    if (store_open(dir, &s) != 0)
        return IAP_INTERNAL;
    int i = find_record(&s, kind, key, fields, copy, sizeof(copy));
    *enabled = 1;
    if (i >= 0) {
        int n = split(s.lines[i], copy, sizeof(copy), fields);
        *enabled = atoi(fields[n - 1]) != 0;
    }
    store_close(&s);
    return IAP_NO_ERROR;
}

EXPORT iap_status IapHostEnable(int32_t enable)
{
    return set_flag("host", NULL, enable);
}

EXPORT iap_status IapHostIsEnabled(int32_t *enabled)
{
    if (!enabled)
        return IAP_INTERNAL;
    return get_flag(NULL, "host", NULL, enabled);
}

int store_host_enabled(const char *dir)
{
    int32_t enabled = 1;
    get_flag(dir, "host", NULL, &enabled);
    return enabled;
}

EXPORT iap_status IapUserEnable(int32_t enable, const w16 *usersid)
{
    char *sid = w16_to_utf8(usersid);
    if (!sid || !*sid) {
        free(sid);
        return IAP_INTERNAL;
    }
    char *key = escape_field(sid);
    iap_status status = set_flag("user", key, enable);
    free(key);
    free(sid);
    return status;
}

EXPORT iap_status IapUserIsEnabled(int32_t *enabled, const w16 *usersid)
{
    char *sid = w16_to_utf8(usersid);
    if (!enabled || !sid || !*sid) {
        free(sid);
        return IAP_INTERNAL;
    }
    char *key = escape_field(sid);
    iap_status status = get_flag(NULL, "user", key, enabled);
    free(key);
    free(sid);
    return status;
}

/* ---------------------------------------------------------------- store, identity, service */

EXPORT iap_status IapStoreCreate(iap_guid *storeId, const w16 *appname, const w16 *iconpath, const w16 *localizediconpath)
{
    (void)iconpath;
    (void)localizediconpath;
    char *app = w16_to_utf8(appname);
    if (!storeId || !app) {
        free(app);
        return IAP_INTERNAL;
    }
    store_t s;
    if (store_open(NULL, &s) != 0) {
        free(app);
        return IAP_INTERNAL;
    }
    iap_guid g;
    char key[GUID_TEXT], line[2048];
    char *field = escape_field(app);
    guid_new(&g);
    guid_format(&g, key);
    snprintf(line, sizeof(line), "store %s %s", key, field);
    store_add_line(&s, strdup(line));
    free(field);
    free(app);
    if (store_close(&s) != 0)
        return IAP_INTERNAL;
    *storeId = g;
    return IAP_NO_ERROR;
}

EXPORT iap_status IapStoreSet(iap_guid storeId)
{
    if (!record_exists("store", &storeId))
        return IAP_INTERNAL;
    pthread_mutex_lock(&g_lock);
    g_current_store = storeId;
    g_have_current_store = 1;
    pthread_mutex_unlock(&g_lock);
    return IAP_NO_ERROR;
}

EXPORT iap_status IapStoreIsValid(iap_guid storeId, int32_t *isValid)
{
    if (!isValid)
        return IAP_INTERNAL;
    *isValid = record_exists("store", &storeId);
    return IAP_NO_ERROR;
}

/* The current store's moniker text, or 0 when no store was set. */
static int current_store(char key[GUID_TEXT])
{
    pthread_mutex_lock(&g_lock);
    int have = g_have_current_store;
    iap_guid g = g_current_store;
    pthread_mutex_unlock(&g_lock);
    if (have)
        guid_format(&g, key);
    return have;
}

EXPORT iap_status IapIdentityCreate(iap_guid *identityMoniker)
{
    char storekey[GUID_TEXT], key[GUID_TEXT], line[256];
    if (!identityMoniker)
        return IAP_INTERNAL;
    if (!current_store(storekey))
        return IAP_NOT_INITIALIZED;
    store_t s;
    if (store_open(NULL, &s) != 0)
        return IAP_INTERNAL;
    iap_guid g;
    guid_new(&g);
    guid_format(&g, key);
    snprintf(line, sizeof(line), "identity %s %s", key, storekey);
    store_add_line(&s, strdup(line));
    if (store_close(&s) != 0)
        return IAP_INTERNAL;
    *identityMoniker = g;
    return IAP_NO_ERROR;
}

EXPORT iap_status IapIdentityIsValid(iap_guid identityMoniker, int32_t *isValid)
{
    if (!isValid)
        return IAP_INTERNAL;
    *isValid = record_exists("identity", &identityMoniker);
    return IAP_NO_ERROR;
}

EXPORT iap_status IapServiceDescriptionCreate(const w16 *serviceType, const w16 *serviceName, int32_t port,
                                              int32_t maxConnections, iap_guid *serviceDescriptionMoniker)
{
    char storekey[GUID_TEXT], key[GUID_TEXT], line[2048];
    char *type = w16_to_utf8(serviceType), *name = w16_to_utf8(serviceName);
    iap_status status = IAP_INTERNAL;
    store_t s;
    if (!serviceDescriptionMoniker || !type || !*type || port < 0 || port > 65535) {
        /* falls through to the cleanup with IAP_INTERNAL */
    } else if (!current_store(storekey)) {
        status = IAP_NOT_INITIALIZED;
    } else if (store_open(NULL, &s) == 0) {
        iap_guid g;
        char *t = escape_field(type), *n = escape_field(name ? name : "");
        guid_new(&g);
        guid_format(&g, key);
        snprintf(line, sizeof(line), "service %s %s %s %s %d %d", key, storekey, t, n, port, maxConnections);
        store_add_line(&s, strdup(line));
        free(t);
        free(n);
        if (store_close(&s) == 0) {
            *serviceDescriptionMoniker = g;
            status = IAP_NO_ERROR;
        }
    }
    free(type);
    free(name);
    return status;
}

EXPORT iap_status IapServiceDescriptionIsValid(iap_guid serviceDescriptionMoniker, int32_t *isValid)
{
    if (!isValid)
        return IAP_INTERNAL;
    *isValid = record_exists("service", &serviceDescriptionMoniker);
    return IAP_NO_ERROR;
}

/* ---------------------------------------------------------------- lookups for the listener and connections */

/* The application name of the store an identity was created in. */
int store_identity_app(const char *dir, const iap_guid *identity, char **app)
{
    store_t s;
    char key[GUID_TEXT], copy[4096], *fields[MAX_FIELDS];
    if (store_open(dir, &s) != 0)
        return 0;
    guid_format(identity, key);
    int found = 0;
    if (find_record(&s, "identity", key, fields, copy, sizeof(copy)) >= 0) {
        char storekey[GUID_TEXT];
        snprintf(storekey, sizeof(storekey), "%s", fields[2]);
        found = 1;
        if (app) {
            int i = find_record(&s, "store", storekey, fields, copy, sizeof(copy));
            *app = unescape_field(i >= 0 ? fields[2] : "-");
        }
    }
    store_close(&s);
    return found;
}

int store_service(const char *dir, const iap_guid *service, char **type, char **name, int *port)
{
    store_t s;
    char key[GUID_TEXT], copy[4096], *fields[MAX_FIELDS];
    if (store_open(dir, &s) != 0)
        return 0;
    guid_format(service, key);
    int found = 0;
    if (find_record(&s, "service", key, fields, copy, sizeof(copy)) >= 0) {
        *type = unescape_field(fields[3]);
        *name = unescape_field(fields[4]);
        *port = atoi(fields[5]);
        found = 1;
    }
    store_close(&s);
    return found;
}

int store_pairing_find(const char *dir, const iap_guid *local, const iap_guid *peer)
{
    store_t s;
    char l[GUID_TEXT], p[GUID_TEXT], copy[4096], *fields[MAX_FIELDS];
    if (store_open(dir, &s) != 0)
        return 0;
    guid_format(local, l);
    guid_format(peer, p);
    int found = 0;
    for (int i = 0; i < s.count && !found; i++) {
        int n = split(s.lines[i], copy, sizeof(copy), fields);
        found = n >= 4 && strcmp(fields[0], "pairing") == 0 && strcmp(fields[2], l) == 0 && strcmp(fields[3], p) == 0;
    }
    store_close(&s);
    return found;
}

/* Remembers that local paired with peer, under the application name of local's store. */
void store_pairing_add(const char *dir, const iap_guid *local, const iap_guid *peer)
{
    char *app = NULL;
    if (store_pairing_find(dir, local, peer) || !store_identity_app(dir, local, &app))
        return;
    store_t s;
    if (store_open(dir, &s) == 0) {
        iap_guid id;
        char idkey[GUID_TEXT], l[GUID_TEXT], p[GUID_TEXT], line[2048];
        char *field = escape_field(app ? app : "");
        guid_new(&id);
        guid_format(&id, idkey);
        guid_format(local, l);
        guid_format(peer, p);
        snprintf(line, sizeof(line), "pairing %s %s %s %s", idkey, l, p, field);
        store_add_line(&s, strdup(line));
        free(field);
        store_close(&s);
    }
    free(app);
}

/* ---------------------------------------------------------------- pairings */

static void append(char **buf, size_t *len, size_t *cap, const char *text)
{
    size_t n = strlen(text);
    if (!*buf)
        return;
    if (*len + n + 1 > *cap) {
        size_t cap2 = (*cap + n + 1) * 2;
        char *bigger = realloc(*buf, cap2);
        if (!bigger) {
            free(*buf);
            *buf = NULL;
            return;
        }
        *buf = bigger;
        *cap = cap2;
    }
    memcpy(*buf + *len, text, n + 1);
    *len += n;
}

static void append_xml_text(char **buf, size_t *len, size_t *cap, const char *text)
{
    char one[2] = {0, 0};
    for (; *text; text++) {
        switch (*text) {
        case '&': append(buf, len, cap, "&amp;"); break;
        case '<': append(buf, len, cap, "&lt;"); break;
        case '>': append(buf, len, cap, "&gt;"); break;
        case '"': append(buf, len, cap, "&quot;"); break;
        default: one[0] = *text; append(buf, len, cap, one); break;
        }
    }
}

/*
 * <Usernames><Username Name="user"><Pairings>
 *   <Pairing><PairingId/><AppName/><LocalIdentity/><RemoteIdentity/></Pairing>...
 * </Pairings></Username></Usernames>
 */
EXPORT iap_status IapPairingReadAll(w16 *xmlPairings, int32_t *size)
{
    store_t s;
    char copy[4096], *fields[MAX_FIELDS];
    size_t len = 0, cap = 1024;
    char *xml = malloc(cap);
    const char *user = getenv("USER");
    if (!xml)
        return IAP_INTERNAL;
    *xml = 0;
    if (!size || store_open(NULL, &s) != 0) {
        free(xml);
        return IAP_INTERNAL;
    }
    append(&xml, &len, &cap, "<Usernames><Username Name=\"");
    append_xml_text(&xml, &len, &cap, user && *user ? user : "user");
    append(&xml, &len, &cap, "\"><Pairings>");
    for (int i = 0; i < s.count; i++) {
        int n = split(s.lines[i], copy, sizeof(copy), fields);
        if (n < 5 || strcmp(fields[0], "pairing") != 0)
            continue;
        char *app = unescape_field(fields[4]);
        append(&xml, &len, &cap, "<Pairing><PairingId>");
        append(&xml, &len, &cap, fields[1]);
        append(&xml, &len, &cap, "</PairingId><AppName>");
        append_xml_text(&xml, &len, &cap, app ? app : "");
        append(&xml, &len, &cap, "</AppName><LocalIdentity>");
        append(&xml, &len, &cap, fields[2]);
        append(&xml, &len, &cap, "</LocalIdentity><RemoteIdentity>");
        append(&xml, &len, &cap, fields[3]);
        append(&xml, &len, &cap, "</RemoteIdentity></Pairing>");
        free(app);
    }
    append(&xml, &len, &cap, "</Pairings></Username></Usernames>");
    store_close(&s);
    if (!xml)
        return IAP_INTERNAL;
    iap_status status = copy_out(xml, xmlPairings, size);
    free(xml);
    return status;
}

EXPORT iap_status IapPairingDelete(const w16 *pairingId)
{
    char *text = w16_to_utf8(pairingId);
    iap_guid id;
    char key[GUID_TEXT], copy[4096], *fields[MAX_FIELDS];
    store_t s;
    if (!text || guid_parse(text, &id) != 0) {
        free(text);
        return IAP_INTERNAL;
    }
    free(text);
    if (store_open(NULL, &s) != 0)
        return IAP_INTERNAL;
    guid_format(&id, key);
    int i = find_record(&s, "pairing", key, fields, copy, sizeof(copy));
    if (i >= 0)
        store_remove_line(&s, i);
    if (store_close(&s) != 0)
        return IAP_INTERNAL;
    return i >= 0 ? IAP_NO_ERROR : IAP_INTERNAL;
}
