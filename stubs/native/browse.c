/* Stand-in for the native pairing library (Intel.AppPairingNative.dll): browser, service instances, resolver. */
/*
 * A listener advertises by writing a file <id>.ad into the discovery folder:
 *   name=<instance name>  type=<service type>  serviceId=<guid>  port=<port>  pid=<process>
 * one "key=value" a line (values escaped by escape_field). A browser polls that folder on its own
 * thread and compares what it finds with what it reported before: a new file of a browsed type is
 * a service added, a changed name or port is a service updated, a vanished file (or one whose
 * process has died) is a service removed. Service instances stay allocated for the life of the
 * process, so a removed instance can still be read.
 */
#include "iap_standin.h"

#include <dirent.h>
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>
#include <unistd.h>

#define BROWSE_INTERVAL_MS 100

typedef void (*on_service_t)(iap_status status, int32_t more, void *instance, void *context);
typedef void (*on_browse_error_t)(iap_status status, void *instance, void *context);

typedef struct instance {
    struct instance *next_all;
    char *name;
    char *type;
    char service_id[GUID_TEXT];
    int port;
    long pid;
    char path[PATH_MAX]; /* its advertisement */
    int removed;
} instance_t;

typedef struct browser_sub {
    struct browser_sub *next;
    on_service_t added;
    on_service_t removed;
    on_service_t updated;
    on_browse_error_t error;
    void *context;
} browser_sub_t;

typedef struct service_type {
    struct service_type *next;
    char *type;
} service_type_t;

typedef struct known {
    struct known *next;
    char file[NAME_MAX + 1];
    instance_t *instance;
} known_t;

typedef struct browser {
    struct browser *next_all;
    char discovery[PATH_MAX];
    browser_sub_t *subs;
    service_type_t *types;
    known_t *known;
    int running;
    pthread_t thread;
} browser_t;

typedef struct resolver {
    struct resolver *next_all;
} resolver_t;

static instance_t *g_instances;
static browser_t *g_browsers;
static resolver_t *g_resolvers;

static int browser_valid(browser_t *b)
{
    for (browser_t *p = g_browsers; p; p = p->next_all)
        if (p == b)
            return 1;
    return 0;
}

static int instance_valid(const void *inst)
{
    for (instance_t *p = g_instances; p; p = p->next_all)
        if (p == inst)
            return 1;
    return 0;
}

int ad_read(const char *path, char **name, char **type, char *service_id, int *port, long *pid)
{
    char *text = read_file(path), *save = NULL;
    if (!text)
        return -1;
    *name = *type = NULL;
    *service_id = 0;
    *port = 0;
    *pid = 0;
    for (char *line = strtok_r(text, "\n", &save); line; line = strtok_r(NULL, "\n", &save)) {
        char *eq = strchr(line, '=');
        if (!eq)
            continue;
        *eq++ = 0;
        if (strcmp(line, "name") == 0 && !*name)
            *name = unescape_field(eq);
        else if (strcmp(line, "type") == 0 && !*type)
            *type = unescape_field(eq);
        else if (strcmp(line, "serviceId") == 0)
            snprintf(service_id, GUID_TEXT, "%s", eq);
        else if (strcmp(line, "port") == 0)
            *port = atoi(eq);
        else if (strcmp(line, "pid") == 0)
            *pid = atol(eq);
    }
    free(text);
    if (!*name || !*type || !*service_id || *port <= 0) {
        free(*name);
        free(*type);
        return -1;
    }
    return 0;
}

int instance_port(const void *instance, int *port)
{
    int found;
    pthread_mutex_lock(&g_lock);
    found = instance_valid(instance);
    if (found)
        *port = ((const instance_t *)instance)->port;
    pthread_mutex_unlock(&g_lock);
    return found ? 0 : -1;
}

/* ---------------------------------------------------------------- browser */

typedef struct change {
    int kind; /* 0 added, 1 removed, 2 updated */
    instance_t *instance;
} change_t;

static void sleep_ms(int ms)
{
    struct timespec ts = { ms / 1000, (long)(ms % 1000) * 1000000L };
    while (nanosleep(&ts, &ts) != 0 && errno == EINTR) {
    }
}

static int type_browsed(browser_t *b, const char *type)
{
    for (service_type_t *t = b->types; t; t = t->next)
        if (strcasecmp(t->type, type) == 0)
            return 1;
    return 0;
}

/* One look at the discovery folder; fills changes (at most max) with what changed. */
static int browse_once(browser_t *b, change_t *changes, int max)
{
    int n = 0;
    DIR *d = opendir(b->discovery);
    if (!d)
        return 0;
    /* mark everything known as unseen */
    pthread_mutex_lock(&g_lock);
    for (known_t *k = b->known; k; k = k->next)
        k->instance->removed = -1;
    pthread_mutex_unlock(&g_lock);
    struct dirent *e;
    while ((e = readdir(d)) != NULL) {
        size_t len = strlen(e->d_name);
        if (len < 4 || strcmp(e->d_name + len - 3, ".ad") != 0)
            continue;
        char path[PATH_MAX], *name, *type, sid[GUID_TEXT];
        int port;
        long pid;
        if (snprintf(path, sizeof(path), "%s/%s", b->discovery, e->d_name) >= (int)sizeof(path))
            continue;
        if (ad_read(path, &name, &type, sid, &port, &pid) != 0)
            continue;
        pthread_mutex_lock(&g_lock);
        known_t *k = b->known;
        while (k && strcmp(k->file, e->d_name) != 0)
            k = k->next;
        if (!type_browsed(b, type) || !pid_alive(pid)) {
            /* not ours, or left behind by a process that has gone: stays unseen */
        } else if (!k) {
            instance_t *inst = calloc(1, sizeof(*inst));
            k = calloc(1, sizeof(*k));
            if (inst && k && n < max) {
                inst->name = name;
                inst->type = type;
                name = type = NULL;
                snprintf(inst->service_id, sizeof(inst->service_id), "%s", sid);
                inst->port = port;
                inst->pid = pid;
                snprintf(inst->path, sizeof(inst->path), "%s", path);
                inst->next_all = g_instances;
                g_instances = inst;
                snprintf(k->file, sizeof(k->file), "%s", e->d_name);
                k->instance = inst;
                k->next = b->known;
                b->known = k;
                changes[n].kind = 0;
                changes[n++].instance = inst;
            } else {
                free(inst);
                free(k);
            }
        } else {
            instance_t *inst = k->instance;
            inst->removed = 0;
            if ((strcmp(inst->name, name) != 0 || inst->port != port) && n < max) {
                free(inst->name);
                inst->name = name;
                name = NULL;
                inst->port = port;
                changes[n].kind = 2;
                changes[n++].instance = inst;
            }
        }
        pthread_mutex_unlock(&g_lock);
        free(name);
        free(type);
    }
    closedir(d);
    /* whatever stayed unseen has gone */
    pthread_mutex_lock(&g_lock);
    for (known_t **kp = &b->known; *kp;) {
        known_t *k = *kp;
        if (k->instance->removed == -1 && n < max) {
            k->instance->removed = 1;
            changes[n].kind = 1;
            changes[n++].instance = k->instance;
            *kp = k->next;
            free(k);
        } else {
            if (k->instance->removed == -1)
                k->instance->removed = 0; /* reported next time */
            kp = &k->next;
        }
    }
    pthread_mutex_unlock(&g_lock);
    return n;
}

#define MAX_CHANGES 64
#define MAX_SUBS 8

static void *browse_thread(void *arg)
{
    browser_t *b = arg;
    change_t changes[MAX_CHANGES];
    for (;;) {
        pthread_mutex_lock(&g_lock);
        int running = b->running;
        pthread_mutex_unlock(&g_lock);
        if (!running)
            break;
        int n = browse_once(b, changes, MAX_CHANGES);
        for (int i = 0; i < n; i++) {
            browser_sub_t subs[MAX_SUBS];
            int count = 0;
            pthread_mutex_lock(&g_lock);
            running = b->running;
            for (browser_sub_t *s = b->subs; s && count < MAX_SUBS; s = s->next)
                subs[count++] = *s;
            pthread_mutex_unlock(&g_lock);
            if (!running)
                break;
            for (int j = 0; j < count; j++) {
                on_service_t cb = changes[i].kind == 0 ? subs[j].added : changes[i].kind == 1 ? subs[j].removed : subs[j].updated;
                if (cb)
                    cb(IAP_NO_ERROR, i + 1 < n, changes[i].instance, subs[j].context);
            }
        }
        sleep_ms(BROWSE_INTERVAL_MS);
    }
    return NULL;
}

EXPORT iap_status IapBrowserCreate(void **browser)
{
    char dir[PATH_MAX];
    if (!browser)
        return IAP_INTERNAL;
    *browser = NULL;
    browser_t *b = calloc(1, sizeof(*b));
    if (!b)
        return IAP_INTERNAL;
    if (standin_dir(dir, sizeof(dir)) != 0 || discovery_dir(dir, b->discovery, sizeof(b->discovery)) != 0) {
        free(b);
        return IAP_INTERNAL;
    }
    pthread_mutex_lock(&g_lock);
    b->next_all = g_browsers;
    g_browsers = b;
    pthread_mutex_unlock(&g_lock);
    *browser = b;
    return IAP_NO_ERROR;
}

EXPORT iap_status IapBrowserStop(void *browser)
{
    browser_t *b = browser;
    pthread_mutex_lock(&g_lock);
    if (!browser_valid(b)) {
        pthread_mutex_unlock(&g_lock);
        return IAP_INTERNAL;
    }
    int was_running = b->running;
    b->running = 0;
    pthread_mutex_unlock(&g_lock);
    if (was_running) {
        if (pthread_equal(pthread_self(), b->thread))
            pthread_detach(b->thread); /* stopped from one of its own callbacks */
        else
            pthread_join(b->thread, NULL);
    }
    return IAP_NO_ERROR;
}

EXPORT iap_status IapBrowserStart(void *browser)
{
    browser_t *b = browser;
    pthread_mutex_lock(&g_lock);
    if (!browser_valid(b)) {
        pthread_mutex_unlock(&g_lock);
        return IAP_INTERNAL;
    }
    iap_status status = IAP_NO_ERROR;
    if (!b->running) {
        b->running = 1;
        if (pthread_create(&b->thread, NULL, browse_thread, b) != 0) {
            b->running = 0;
            status = IAP_INTERNAL;
        }
    }
    pthread_mutex_unlock(&g_lock);
    return status;
}

EXPORT iap_status IapBrowserDestroy(void *browser)
{
    browser_t *b = browser;
    if (IapBrowserStop(b) != IAP_NO_ERROR)
        return IAP_INTERNAL;
    pthread_mutex_lock(&g_lock);
    for (browser_t **p = &g_browsers; *p; p = &(*p)->next_all) {
        if (*p == b) {
            *p = b->next_all;
            break;
        }
    }
    pthread_mutex_unlock(&g_lock);
    while (b->subs) {
        browser_sub_t *s = b->subs;
        b->subs = s->next;
        free(s);
    }
    while (b->types) {
        service_type_t *t = b->types;
        b->types = t->next;
        free(t->type);
        free(t);
    }
    while (b->known) {
        known_t *k = b->known;
        b->known = k->next;
        free(k);
    }
    free(b);
    return IAP_NO_ERROR;
}

/* the callback table, in the field order of the managed BrowserEvents */
typedef struct {
    on_service_t added;
    on_service_t removed;
    on_service_t updated;
    on_browse_error_t error;
} browser_events_t;

EXPORT iap_status IapBrowserSubscribe(void *browser, const browser_events_t *subscriber, void *context, void **handle)
{
    browser_t *b = browser;
    if (!subscriber || !handle)
        return IAP_INTERNAL;
    browser_sub_t *s = calloc(1, sizeof(*s));
    if (!s)
        return IAP_INTERNAL;
    s->added = subscriber->added;
    s->removed = subscriber->removed;
    s->updated = subscriber->updated;
    s->error = subscriber->error;
    s->context = context;
    pthread_mutex_lock(&g_lock);
    if (!browser_valid(b)) {
        pthread_mutex_unlock(&g_lock);
        free(s);
        return IAP_INTERNAL;
    }
    s->next = b->subs;
    b->subs = s;
    pthread_mutex_unlock(&g_lock);
    *handle = s;
    return IAP_NO_ERROR;
}

EXPORT iap_status IapBrowserUnsubscribe(void *browser, void *handle)
{
    browser_t *b = browser;
    iap_status status = IAP_INTERNAL;
    pthread_mutex_lock(&g_lock);
    if (browser_valid(b)) {
        for (browser_sub_t **p = &b->subs; *p; p = &(*p)->next) {
            if (*p == handle) {
                *p = ((browser_sub_t *)handle)->next;
                free(handle);
                status = IAP_NO_ERROR;
                break;
            }
        }
    }
    pthread_mutex_unlock(&g_lock);
    return status;
}

EXPORT iap_status IapBrowserAddServiceType(void *browser, const w16 *applicationProtocol, int32_t domain, void **handle)
{
    browser_t *b = browser;
    (void)domain; /* the discovery folder is the only (local) domain */
    char *type = w16_to_utf8(applicationProtocol);
    service_type_t *t = calloc(1, sizeof(*t));
    if (!type || !*type || !t || !handle) {
        free(type);
        free(t);
        return IAP_INTERNAL;
    }
    t->type = type;
    pthread_mutex_lock(&g_lock);
    if (!browser_valid(b)) {
        pthread_mutex_unlock(&g_lock);
        free(type);
        free(t);
        return IAP_INTERNAL;
    }
    t->next = b->types;
    b->types = t;
    pthread_mutex_unlock(&g_lock);
    *handle = t;
    return IAP_NO_ERROR;
}

/* ---------------------------------------------------------------- service instance */

EXPORT iap_status IapServiceInstanceGetProperty(void *serviceInstance, const w16 *nmspace, const w16 *name,
                                                w16 *valuebuff, int32_t *buffsize)
{
    (void)nmspace; /* every property lives in the default namespace */
    char *prop = w16_to_utf8(name), *value = NULL, number[16];
    iap_status status = IAP_INTERNAL;
    if (!prop || !buffsize) {
        free(prop);
        return IAP_INTERNAL;
    }
    pthread_mutex_lock(&g_lock);
    if (instance_valid(serviceInstance)) {
        instance_t *inst = serviceInstance;
        if (strcmp(prop, "serviceId") == 0) {
            value = strdup(inst->service_id);
        } else if (strcmp(prop, "instanceName") == 0) {
            value = strdup(inst->name);
        } else if (strcmp(prop, "serviceType") == 0) {
            value = strdup(inst->type);
        } else if (strcmp(prop, "port") == 0) {
            snprintf(number, sizeof(number), "%d", inst->port);
            value = strdup(number);
        }
    }
    pthread_mutex_unlock(&g_lock);
    if (value)
        status = copy_out(value, valuebuff, buffsize);
    free(value);
    free(prop);
    return status;
}

/* ---------------------------------------------------------------- resolver */

static int resolver_valid(void *r)
{
    for (resolver_t *p = g_resolvers; p; p = p->next_all)
        if (p == r)
            return 1;
    return 0;
}

EXPORT iap_status IapResolverCreate(void **resolver)
{
    if (!resolver)
        return IAP_INTERNAL;
    resolver_t *r = calloc(1, sizeof(*r));
    if (!r)
        return IAP_INTERNAL;
    pthread_mutex_lock(&g_lock);
    r->next_all = g_resolvers;
    g_resolvers = r;
    pthread_mutex_unlock(&g_lock);
    *resolver = r;
    return IAP_NO_ERROR;
}

EXPORT iap_status IapResolverDestroy(void *resolver)
{
    iap_status status = IAP_INTERNAL;
    pthread_mutex_lock(&g_lock);
    for (resolver_t **p = &g_resolvers; *p; p = &(*p)->next_all) {
        if (*p == resolver) {
            *p = ((resolver_t *)resolver)->next_all;
            free(resolver);
            status = IAP_NO_ERROR;
            break;
        }
    }
    pthread_mutex_unlock(&g_lock);
    return status;
}

/* Succeeds while the instance is still advertised by a live process; refreshes its port. */
EXPORT iap_status IapResolverResolve(void *resolver, void *sihandle)
{
    char path[PATH_MAX], want[GUID_TEXT], *name, *type, sid[GUID_TEXT];
    int port;
    long pid;
    pthread_mutex_lock(&g_lock);
    int ok = resolver_valid(resolver) && instance_valid(sihandle);
    if (ok) {
        snprintf(path, sizeof(path), "%s", ((instance_t *)sihandle)->path);
        snprintf(want, sizeof(want), "%s", ((instance_t *)sihandle)->service_id);
    }
    pthread_mutex_unlock(&g_lock);
    if (!ok || ad_read(path, &name, &type, sid, &port, &pid) != 0)
        return IAP_INTERNAL;
    ok = strcmp(sid, want) == 0 && pid_alive(pid);
    free(name);
    free(type);
    if (!ok)
        return IAP_INTERNAL;
    pthread_mutex_lock(&g_lock);
    ((instance_t *)sihandle)->port = port;
    pthread_mutex_unlock(&g_lock);
    return IAP_NO_ERROR;
}
