/* Stand-in for the native pairing library (Intel.AppPairingNative.dll): shared declarations. */
/*
 * The stand-in keeps its persistent objects (stores, identities, service descriptions, pairings,
 * policy flags) in a text file and its service advertisements in a discovery folder, both under
 * the folder named by IAP_STANDIN_DIR. Connections are TCP sockets on 127.0.0.1. Strings cross the
 * boundary as UTF-16 (what the managed side marshals as LPWStr) and are kept as UTF-8 inside.
 */
#ifndef IAP_STANDIN_H
#define IAP_STANDIN_H

#include <limits.h>
#include <pthread.h>
#include <stddef.h>
#include <stdint.h>

#define EXPORT __attribute__((visibility("default")))

typedef int32_t iap_status;
enum {
    IAP_NO_ERROR = 0,
    IAP_INTERNAL = 1,
    IAP_NOT_INITIALIZED = 2,
    IAP_INCOMPATIBLE = 3,
    IAP_NOT_SUPPORTED = 4,
    IAP_BONJOUR_NOT_RUNNING = 5,
    IAP_SERVICE_DISABLED = 6
};

/* AuthorizationError values */
enum { IAP_AUTH_CONNECTION_LOST = 1 };

/* PairingMethod.Visual */
enum { IAP_PAIRING_VISUAL = 1 };

/* System.Guid, passed by value or by pointer */
typedef struct {
    uint32_t d1;
    uint16_t d2;
    uint16_t d3;
    uint8_t d4[8];
} iap_guid;

typedef uint16_t w16; /* one UTF-16 code unit */

#define GUID_TEXT 37 /* 36 characters and the terminator */

/* util.c */
extern pthread_mutex_t g_lock; /* guards every object list, subscription and connection state */
int standin_dir(char *out, size_t size);             /* $IAP_STANDIN_DIR (or a default), created */
int discovery_dir(const char *dir, char *out, size_t size);
void guid_new(iap_guid *g);
void guid_format(const iap_guid *g, char out[GUID_TEXT]);
int guid_parse(const char *text, iap_guid *g);
int guid_is_empty(const iap_guid *g);
char *w16_to_utf8(const w16 *s);                     /* malloc'd; NULL stays NULL */
int utf8_to_w16(const char *s, w16 *out, int capacity); /* units needed incl. terminator; writes if it fits */
iap_status copy_out(const char *value, w16 *buffer, int32_t *size); /* the size-query protocol */
char *escape_field(const char *s);                   /* malloc'd, no spaces or newlines */
char *unescape_field(const char *s);                 /* malloc'd */
int pid_alive(long pid);
void random_token(char out[7]);
int write_file_atomic(const char *path, const char *text);
char *read_file(const char *path);                   /* malloc'd, NULL when missing */

/* store.c */
int store_identity_app(const char *dir, const iap_guid *identity, char **app); /* 1 when found */
int store_service(const char *dir, const iap_guid *service, char **type, char **name, int *port);
int store_pairing_find(const char *dir, const iap_guid *local, const iap_guid *peer);
void store_pairing_add(const char *dir, const iap_guid *local, const iap_guid *peer);
int store_host_enabled(const char *dir);

/* browse.c */
int instance_port(const void *instance, int *port); /* 0 when the instance is known */

/* Reads the advertisement file at path. 0 on success; the strings are malloc'd. */
int ad_read(const char *path, char **name, char **type, char *service_id, int *port, long *pid);

#endif
