/* Stand-in for the native pairing library (Intel.AppPairingNative.dll): listener, connections, data streams. */
/*
 * A listener listens on 127.0.0.1 and advertises itself in the discovery folder; each accepted
 * socket becomes a listener-side connection handed to OnClientAdded. A client connection connects
 * to the port of a browsed service instance.
 *
 * Before the data stream starts, the two sides exchange frames: a type byte, a 2-byte big-endian
 * length and that many bytes of payload.
 *   'H' client -> listener   the client's identity           (sent by Pair on the client)
 *   'T' listener -> client   the 6-digit visual token        (pairing needed)
 *   'A' listener -> client   the listener's identity         (allowed, or remembered: connected)
 *   'D' either way           denied
 *   'C' either way           canceled
 * When the listener receives 'H' it looks the two identities up in the store's pairings. A known
 * pair is connected at once; otherwise the listener side raises OnAuthorizationRequired and
 * OnVisual(token), sends 'T', and the client side raises the same two with the same token. The
 * listener side decides through its AuthorizationCommands (Allow, Deny, Cancel). Allow remembers
 * the pair on both sides. The side that receives 'D' or 'C' raises OnDenied or OnCanceled and
 * closes; a side that loses its peer before it connected raises OnFailed (if a decision was
 * pending) and OnError, and a listener side also raises the listener's OnClientDropped.
 *
 * The listener side raises OnConnected before it sends 'A', so its handlers run before the client
 * can send data; what the listener side writes before 'A' has gone out is queued and sent right
 * after it. After 'A' the socket carries the data stream only.
 *
 * A connection's owner subscribes to it after Pair has returned (and, on the listener side, inside
 * OnClientAdded), so its pairing thread raises nothing before both have returned.
 */
#include "iap_standin.h"

#include <arpa/inet.h>
#include <errno.h>
#include <netinet/in.h>
#include <netinet/tcp.h>
#include <poll.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

#define MAX_SUBS 8
#define POLL_MS 100

/* ---------------------------------------------------------------- callback tables */

typedef void (*on_started_t)(iap_status, void *);
typedef void (*on_client_t)(iap_status, void *connection, void *);
typedef void (*on_listener_error_t)(iap_status, int32_t, void *);
typedef void (*on_listener_progress_t)(iap_status, int32_t, void *);

/* in the field order of the managed ListenerEvents */
typedef struct {
    on_started_t started;
    on_started_t stopped;
    on_client_t client_added;
    on_client_t client_dropped;
    on_listener_error_t error;
    on_listener_progress_t progress;
} listener_events_t;

typedef void (*on_connected_t)(iap_status, void *);
typedef void (*on_connection_error_t)(iap_status, int32_t, void *);
typedef void (*on_connection_progress_t)(iap_status, int32_t, void *);
typedef void (*on_auth_required_t)(iap_status, void *);

/* in the field order of the managed ConnectionEvents */
typedef struct {
    on_connected_t connected;
    on_connection_error_t error;
    on_connection_progress_t progress;
    on_auth_required_t auth_required;
} connection_events_t;

/* in the field order of the managed AuthorizationListener */
typedef struct {
    void (*visual_pending)(const w16 *);
    void (*visual)(const w16 *);
    void (*passcode_display_pending)(const w16 *);
    void (*passcode_display)(const w16 *);
    void (*passcode_entry_pending)(const w16 *);
    void (*passcode_entry)(int32_t, int32_t);
    void (*login)(const w16 *, int32_t, int32_t, int32_t);
    void (*success)(void);
    void (*failed)(int32_t);
    void (*denied)(void);
    void (*canceled)(void);
} auth_listener_t;

/* in the field order of the managed AuthorizationCommands */
typedef struct {
    iap_status (*allow)(void *);
    iap_status (*deny)(void *);
    iap_status (*cancel)(void *);
    iap_status (*try_passcode)(void *, const w16 *);
} auth_commands_t;

typedef struct listener_sub {
    struct listener_sub *next;
    listener_events_t events;
    void *context;
} listener_sub_t;

typedef struct connection_sub {
    struct connection_sub *next;
    connection_events_t events;
    void *context;
} connection_sub_t;

/* ---------------------------------------------------------------- objects */

enum conn_state { ST_NEW, ST_PAIRING, ST_AWAITING, ST_CONNECTED, ST_DENIED, ST_CANCELED, ST_ENDED };

typedef struct listener listener_t;

typedef struct conn {
    struct conn *next_all;
    struct conn *next_in_listener;
    int refs;          /* the managed handle, the pairing thread, each data stream */
    int destroyed;     /* the managed handle has gone: no more callbacks */
    int closed;        /* closed here: no more callbacks */
    int fd;
    int listener_side;
    listener_t *owner; /* listener side: the listener that accepted it */
    char dir[PATH_MAX];
    iap_guid identity;
    iap_guid peer;
    int visual;        /* visual pairing among the pairing methods */
    enum conn_state state;
    char token[7];
    int drop_reported;
    int handed_out;    /* listener side: the OnClientAdded callbacks that handed it out have returned */
    int pair_returned; /* IapConnectionPair has returned to its caller */
    connection_sub_t *subs;
    auth_listener_t auth;
    pthread_mutex_t write_lock; /* orders frames and data on the socket */
    int accept_sent;            /* the data stream has started on the wire */
    unsigned char *pending;     /* data written before that */
    size_t pending_len;
} conn_t;

struct listener {
    struct listener *next_all;
    char dir[PATH_MAX];
    iap_guid identity;
    iap_guid service;
    char *type;
    char *name;
    int requested_port;
    int port;
    char ad_path[PATH_MAX];
    int running;
    int fd;
    pthread_t thread;
    listener_sub_t *subs;
    conn_t *conns;
};

typedef struct stream {
    struct stream *next_all;
    conn_t *conn;
} stream_t;

static pthread_cond_t g_ready = PTHREAD_COND_INITIALIZER; /* with g_lock: handed_out, pair_returned */
static listener_t *g_listeners;
static conn_t *g_conns;
static stream_t *g_streams;

static int listener_valid(listener_t *l)
{
    for (listener_t *p = g_listeners; p; p = p->next_all)
        if (p == l)
            return 1;
    return 0;
}

/* A connection the managed side may still use; g_lock held. */
static conn_t *conn_find(void *ptr)
{
    for (conn_t *p = g_conns; p; p = p->next_all)
        if (p == ptr && !p->destroyed)
            return p;
    return NULL;
}

/* Drops one reference; g_lock held. The last one closes the socket and frees the connection. */
static void conn_release_locked(conn_t *c)
{
    if (--c->refs > 0)
        return;
    for (conn_t **p = &g_conns; *p; p = &(*p)->next_all) {
        if (*p == c) {
            *p = c->next_all;
            break;
        }
    }
    if (c->owner) {
        for (conn_t **p = &c->owner->conns; *p; p = &(*p)->next_in_listener) {
            if (*p == c) {
                *p = c->next_in_listener;
                break;
            }
        }
    }
    while (c->subs) {
        connection_sub_t *s = c->subs;
        c->subs = s->next;
        free(s);
    }
    if (c->fd >= 0)
        close(c->fd);
    pthread_mutex_destroy(&c->write_lock);
    free(c->pending);
    free(c);
}

static conn_t *conn_new(int fd, int listener_side, const char *dir, const iap_guid *identity)
{
    conn_t *c = calloc(1, sizeof(*c));
    if (!c)
        return NULL;
    c->refs = 1;
    c->fd = fd;
    c->listener_side = listener_side;
    c->visual = 1;
    c->accept_sent = !listener_side; /* a client writes straight to the socket */
    c->handed_out = !listener_side;
    snprintf(c->dir, sizeof(c->dir), "%s", dir);
    c->identity = *identity;
    pthread_mutex_init(&c->write_lock, NULL);
    int one = 1;
    setsockopt(fd, IPPROTO_TCP, TCP_NODELAY, &one, sizeof(one));
    return c;
}

/* ---------------------------------------------------------------- raising events (never under g_lock) */

/* Copies the connection's subscriptions, unless it may no longer call back. */
static int conn_subs(conn_t *c, connection_sub_t *out)
{
    int n = 0;
    pthread_mutex_lock(&g_lock);
    if (!c->closed && !c->destroyed)
        for (connection_sub_t *s = c->subs; s && n < MAX_SUBS; s = s->next)
            out[n++] = *s;
    pthread_mutex_unlock(&g_lock);
    return n;
}

static void raise_connected(conn_t *c)
{
    connection_sub_t subs[MAX_SUBS];
    int n = conn_subs(c, subs);
    for (int i = 0; i < n; i++)
        if (subs[i].events.connected)
            subs[i].events.connected(IAP_NO_ERROR, subs[i].context);
}

static void raise_error(conn_t *c, int error)
{
    connection_sub_t subs[MAX_SUBS];
    int n = conn_subs(c, subs);
    for (int i = 0; i < n; i++)
        if (subs[i].events.error)
            subs[i].events.error(IAP_INTERNAL, error, subs[i].context);
}

static void raise_auth_required(conn_t *c)
{
    connection_sub_t subs[MAX_SUBS];
    int n = conn_subs(c, subs);
    for (int i = 0; i < n; i++)
        if (subs[i].events.auth_required)
            subs[i].events.auth_required(IAP_NO_ERROR, subs[i].context);
}

/* The attached authorization listener, unless the connection may no longer call back. */
static auth_listener_t conn_auth(conn_t *c)
{
    auth_listener_t auth;
    memset(&auth, 0, sizeof(auth));
    pthread_mutex_lock(&g_lock);
    if (!c->closed && !c->destroyed)
        auth = c->auth;
    pthread_mutex_unlock(&g_lock);
    return auth;
}

static void raise_visual(conn_t *c, const char *token)
{
    w16 text[8];
    utf8_to_w16(token, text, 8);
    auth_listener_t auth = conn_auth(c);
    if (auth.visual)
        auth.visual(text);
}

static void raise_outcome(conn_t *c, enum conn_state outcome)
{
    auth_listener_t auth = conn_auth(c);
    if (outcome == ST_CONNECTED && auth.success)
        auth.success();
    else if (outcome == ST_DENIED && auth.denied)
        auth.denied();
    else if (outcome == ST_CANCELED && auth.canceled)
        auth.canceled();
    else if (outcome == ST_ENDED && auth.failed)
        auth.failed(IAP_AUTH_CONNECTION_LOST);
}

/* A listener-side connection whose peer went away: the listener's OnClientDropped, once. */
static void raise_dropped(conn_t *c)
{
    listener_sub_t subs[MAX_SUBS];
    int n = 0;
    pthread_mutex_lock(&g_lock);
    if (c->listener_side && c->owner && !c->closed && !c->destroyed && !c->drop_reported) {
        c->drop_reported = 1;
        for (listener_sub_t *s = c->owner->subs; s && n < MAX_SUBS; s = s->next)
            subs[n++] = *s;
    }
    pthread_mutex_unlock(&g_lock);
    for (int i = 0; i < n; i++)
        if (subs[i].events.client_dropped)
            subs[i].events.client_dropped(IAP_NO_ERROR, c, subs[i].context);
}

/* ---------------------------------------------------------------- frames */

static int send_all(int fd, const void *buf, size_t len)
{
    const char *p = buf;
    while (len > 0) {
        ssize_t n = send(fd, p, len, MSG_NOSIGNAL);
        if (n < 0 && errno == EINTR)
            continue;
        if (n <= 0)
            return -1;
        p += n;
        len -= (size_t)n;
    }
    return 0;
}

static int send_frame(conn_t *c, char type, const char *payload)
{
    unsigned char head[3];
    size_t len = payload ? strlen(payload) : 0;
    head[0] = (unsigned char)type;
    head[1] = (unsigned char)(len >> 8);
    head[2] = (unsigned char)len;
    pthread_mutex_lock(&c->write_lock);
    int result = send_all(c->fd, head, 3);
    if (result == 0 && len)
        result = send_all(c->fd, payload, len);
    pthread_mutex_unlock(&c->write_lock);
    return result;
}

/* Listener side: 'A', then whatever was written while it was pending. */
static void send_accept(conn_t *c)
{
    char id[GUID_TEXT];
    guid_format(&c->identity, id);
    unsigned char head[3] = { 'A', 0, (unsigned char)strlen(id) };
    pthread_mutex_lock(&c->write_lock);
    if (send_all(c->fd, head, 3) == 0 && send_all(c->fd, id, strlen(id)) == 0 && c->pending_len)
        send_all(c->fd, c->pending, c->pending_len);
    free(c->pending);
    c->pending = NULL;
    c->pending_len = 0;
    c->accept_sent = 1;
    pthread_mutex_unlock(&c->write_lock);
}

static int recv_all(int fd, void *buf, size_t len)
{
    char *p = buf;
    while (len > 0) {
        ssize_t n = recv(fd, p, len, 0);
        if (n < 0 && errno == EINTR)
            continue;
        if (n <= 0)
            return -1;
        p += n;
        len -= (size_t)n;
    }
    return 0;
}

/*
 * Waits for the next frame. Returns 1 with a frame, 0 when the connection is over (peer gone or
 * closed here), 2 when the state became connected (the rest of the socket is the data stream and
 * is left unread).
 */
static int next_frame(conn_t *c, char *type, char *payload, size_t size)
{
    for (;;) {
        pthread_mutex_lock(&g_lock);
        int closed = c->closed || c->destroyed;
        int connected = c->state == ST_CONNECTED;
        pthread_mutex_unlock(&g_lock);
        if (closed)
            return 0;
        if (connected)
            return 2;
        struct pollfd p = { c->fd, POLLIN, 0 };
        int r = poll(&p, 1, POLL_MS);
        if (r < 0 && errno != EINTR)
            return 0;
        if (r <= 0)
            continue;
        /* data that arrives once connected belongs to the stream: look at the state again */
        pthread_mutex_lock(&g_lock);
        connected = c->state == ST_CONNECTED;
        pthread_mutex_unlock(&g_lock);
        if (connected)
            return 2;
        unsigned char head[3];
        if (recv_all(c->fd, head, 3) != 0)
            return 0;
        size_t len = ((size_t)head[1] << 8) | head[2];
        char buf[65536];
        if (recv_all(c->fd, buf, len) != 0)
            return 0;
        *type = (char)head[0];
        if (len >= size)
            len = size - 1;
        memcpy(payload, buf, len);
        payload[len] = 0;
        return 1;
    }
}

/* The connection ended before it connected. */
static void pairing_lost(conn_t *c)
{
    pthread_mutex_lock(&g_lock);
    enum conn_state was = c->state;
    if (c->state != ST_CONNECTED)
        c->state = ST_ENDED;
    pthread_mutex_unlock(&g_lock);
    if (was == ST_CONNECTED)
        return;
    if (was == ST_AWAITING)
        raise_outcome(c, ST_ENDED);
    raise_error(c, ECONNRESET);
    raise_dropped(c);
}

/* ---------------------------------------------------------------- pairing threads */

static void listener_side_pairing(conn_t *c)
{
    char type, payload[256];
    int r = next_frame(c, &type, payload, sizeof(payload));
    iap_guid peer;
    if (r != 1 || type != 'H' || guid_parse(payload, &peer) != 0) {
        if (r == 1)
            shutdown(c->fd, SHUT_RDWR); /* not a client of this protocol */
        pairing_lost(c);
        return;
    }
    pthread_mutex_lock(&g_lock);
    c->peer = peer;
    pthread_mutex_unlock(&g_lock);

    if (store_pairing_find(c->dir, &c->identity, &peer)) {
        pthread_mutex_lock(&g_lock);
        c->state = ST_CONNECTED;
        pthread_mutex_unlock(&g_lock);
        raise_connected(c);
        send_accept(c);
        return;
    }

    char token[7];
    random_token(token);
    pthread_mutex_lock(&g_lock);
    memcpy(c->token, token, sizeof(token));
    c->state = ST_AWAITING;
    pthread_mutex_unlock(&g_lock);
    send_frame(c, 'T', token);
    raise_auth_required(c);
    raise_visual(c, token);

    /* wait for the decision (made by the commands) or for the client to give up */
    for (;;) {
        r = next_frame(c, &type, payload, sizeof(payload));
        if (r == 2)
            return;
        if (r == 0) {
            pairing_lost(c);
            return;
        }
        if (type == 'D' || type == 'C') {
            enum conn_state outcome = type == 'D' ? ST_DENIED : ST_CANCELED;
            pthread_mutex_lock(&g_lock);
            int pending = c->state == ST_AWAITING;
            if (pending)
                c->state = outcome;
            pthread_mutex_unlock(&g_lock);
            if (pending)
                raise_outcome(c, outcome);
            shutdown(c->fd, SHUT_RDWR);
        }
    }
}

static void client_side_pairing(conn_t *c)
{
    char type, payload[256];
    for (;;) {
        int r = next_frame(c, &type, payload, sizeof(payload));
        if (r == 2)
            return;
        if (r == 0) {
            pairing_lost(c);
            return;
        }
        if (type == 'T' && strlen(payload) == 6) {
            pthread_mutex_lock(&g_lock);
            memcpy(c->token, payload, 7);
            if (c->state == ST_PAIRING)
                c->state = ST_AWAITING;
            pthread_mutex_unlock(&g_lock);
            raise_auth_required(c);
            raise_visual(c, payload);
        } else if (type == 'A') {
            iap_guid peer;
            if (guid_parse(payload, &peer) == 0)
                store_pairing_add(c->dir, &c->identity, &peer);
            pthread_mutex_lock(&g_lock);
            enum conn_state was = c->state;
            c->peer = peer;
            c->state = ST_CONNECTED;
            pthread_mutex_unlock(&g_lock);
            if (was == ST_AWAITING)
                raise_outcome(c, ST_CONNECTED);
            raise_connected(c);
            return;
        } else if (type == 'D' || type == 'C') {
            enum conn_state outcome = type == 'D' ? ST_DENIED : ST_CANCELED;
            pthread_mutex_lock(&g_lock);
            int pending = c->state == ST_AWAITING || c->state == ST_PAIRING;
            if (pending)
                c->state = outcome;
            pthread_mutex_unlock(&g_lock);
            if (pending)
                raise_outcome(c, outcome);
            shutdown(c->fd, SHUT_RDWR);
        }
    }
}

static void *pairing_thread(void *arg)
{
    conn_t *c = arg;
    /* The owner subscribes after Pair returned (and, on the listener side, inside OnClientAdded):
     * raise nothing before both have returned. */
    pthread_mutex_lock(&g_lock);
    while ((!c->handed_out || !c->pair_returned) && !c->closed && !c->destroyed)
        pthread_cond_wait(&g_ready, &g_lock);
    pthread_mutex_unlock(&g_lock);
    if (c->listener_side)
        listener_side_pairing(c);
    else
        client_side_pairing(c);
    pthread_mutex_lock(&g_lock);
    conn_release_locked(c);
    pthread_mutex_unlock(&g_lock);
    return NULL;
}

/* ---------------------------------------------------------------- authorization commands */

/* Listener side decides. Returns the connection with its state moved from awaiting to to. */
static conn_t *decide(void *connection, enum conn_state to)
{
    pthread_mutex_lock(&g_lock);
    conn_t *c = conn_find(connection);
    if (c && c->listener_side && c->state == ST_AWAITING && !c->closed) {
        c->state = to;
        c->refs++; /* held until the command is done */
    } else {
        c = NULL;
    }
    pthread_mutex_unlock(&g_lock);
    return c;
}

static void command_done(conn_t *c)
{
    pthread_mutex_lock(&g_lock);
    conn_release_locked(c);
    pthread_mutex_unlock(&g_lock);
}

/* A client's own answer: denying or canceling ends the pairing from its side. */
static iap_status client_answer(void *connection, char frame)
{
    pthread_mutex_lock(&g_lock);
    conn_t *c = conn_find(connection);
    int ok = c && !c->listener_side && (c->state == ST_PAIRING || c->state == ST_AWAITING) && !c->closed;
    if (ok && frame) {
        c->state = frame == 'D' ? ST_DENIED : ST_CANCELED;
        c->refs++;
    }
    pthread_mutex_unlock(&g_lock);
    if (!ok)
        return IAP_INTERNAL;
    if (frame) {
        send_frame(c, frame, NULL);
        raise_outcome(c, frame == 'D' ? ST_DENIED : ST_CANCELED);
        command_done(c);
    }
    return IAP_NO_ERROR;
}

static iap_status cmd_allow(void *connection)
{
    conn_t *c = decide(connection, ST_CONNECTED);
    if (!c)
        return client_answer(connection, 0); /* the client agrees: the listener side decides */
    pthread_mutex_lock(&g_lock);
    iap_guid peer = c->peer;
    pthread_mutex_unlock(&g_lock);
    store_pairing_add(c->dir, &c->identity, &peer);
    raise_outcome(c, ST_CONNECTED);
    raise_connected(c);
    send_accept(c);
    command_done(c);
    return IAP_NO_ERROR;
}

/* Deny ('D') or Cancel ('C'): the listener side refuses and tells the client; a client answers for itself. */
static iap_status refuse(void *connection, char frame, enum conn_state outcome)
{
    conn_t *c = decide(connection, outcome);
    if (!c)
        return client_answer(connection, frame);
    /* the outcome first: once told, the client drops the connection, and the owner detaches its listener */
    raise_outcome(c, outcome);
    send_frame(c, frame, NULL);
    command_done(c);
    return IAP_NO_ERROR;
}

static iap_status cmd_deny(void *connection)
{
    return refuse(connection, 'D', ST_DENIED);
}

static iap_status cmd_cancel(void *connection)
{
    return refuse(connection, 'C', ST_CANCELED);
}

static iap_status cmd_try_passcode(void *connection, const w16 *passcode)
{
    (void)connection;
    (void)passcode;
    return IAP_NOT_SUPPORTED; /* only visual pairing */
}

/* ---------------------------------------------------------------- listener */

static void listener_write_ad(listener_t *l)
{
    char *name = escape_field(l->name), *type = escape_field(l->type), sid[GUID_TEXT], text[4096];
    guid_format(&l->service, sid);
    snprintf(text, sizeof(text), "name=%s\ntype=%s\nserviceId=%s\nport=%d\npid=%ld\n", name ? name : "-",
             type ? type : "-", sid, l->port, (long)getpid());
    write_file_atomic(l->ad_path, text);
    free(name);
    free(type);
}

static int listener_subs(listener_t *l, listener_sub_t *out)
{
    int n = 0;
    pthread_mutex_lock(&g_lock);
    for (listener_sub_t *s = l->subs; s && n < MAX_SUBS; s = s->next)
        out[n++] = *s;
    pthread_mutex_unlock(&g_lock);
    return n;
}

static void *accept_thread(void *arg)
{
    listener_t *l = arg;
    for (;;) {
        int fd = accept(l->fd, NULL, NULL);
        pthread_mutex_lock(&g_lock);
        int running = l->running;
        pthread_mutex_unlock(&g_lock);
        if (!running) {
            if (fd >= 0)
                close(fd);
            break;
        }
        listener_sub_t subs[MAX_SUBS];
        int n = listener_subs(l, subs);
        if (fd < 0) {
            if (errno == EINTR || errno == ECONNABORTED)
                continue;
            int error = errno;
            for (int i = 0; i < n; i++)
                if (subs[i].events.error)
                    subs[i].events.error(IAP_INTERNAL, error, subs[i].context);
            if (error == EBADF || error == EINVAL)
                break;
            struct timespec ts = { 0, 100000000L };
            nanosleep(&ts, NULL);
            continue;
        }
        conn_t *c = conn_new(fd, 1, l->dir, &l->identity);
        if (!c) {
            close(fd);
            continue;
        }
        pthread_mutex_lock(&g_lock);
        c->owner = l;
        c->next_in_listener = l->conns;
        l->conns = c;
        c->next_all = g_conns;
        g_conns = c;
        c->refs++; /* this thread's, until the callbacks have returned */
        pthread_mutex_unlock(&g_lock);
        /* the receiver of OnClientAdded owns the connection's first reference */
        for (int i = 0; i < n; i++)
            if (subs[i].events.client_added)
                subs[i].events.client_added(IAP_NO_ERROR, c, subs[i].context);
        pthread_mutex_lock(&g_lock);
        c->handed_out = 1;
        pthread_cond_broadcast(&g_ready);
        conn_release_locked(c);
        pthread_mutex_unlock(&g_lock);
    }
    return NULL;
}

EXPORT iap_status IapListenerCreate(void **listener, iap_guid identityMoniker, iap_guid serviceDescriptionMoniker)
{
    char dir[PATH_MAX], discovery[PATH_MAX], id[GUID_TEXT];
    if (!listener)
        return IAP_INTERNAL;
    *listener = NULL;
    if (standin_dir(dir, sizeof(dir)) != 0 || discovery_dir(dir, discovery, sizeof(discovery)) != 0)
        return IAP_INTERNAL;
    listener_t *l = calloc(1, sizeof(*l));
    if (!l)
        return IAP_INTERNAL;
    if (!store_identity_app(dir, &identityMoniker, NULL) ||
        !store_service(dir, &serviceDescriptionMoniker, &l->type, &l->name, &l->requested_port)) {
        free(l);
        return IAP_INTERNAL;
    }
    if (!*l->name) {
        /* no name given: the host name, until SetInstanceName */
        char host[256] = "localhost";
        gethostname(host, sizeof(host) - 1);
        free(l->name);
        l->name = strdup(host);
    }
    iap_guid unique;
    guid_new(&unique);
    guid_format(&unique, id);
    snprintf(l->dir, sizeof(l->dir), "%s", dir);
    int len = snprintf(l->ad_path, sizeof(l->ad_path), "%s/%s.ad", discovery, id);
    if (len < 0 || len >= (int)sizeof(l->ad_path)) {
        free(l->type);
        free(l->name);
        free(l);
        return IAP_INTERNAL;
    }
    l->identity = identityMoniker;
    l->service = serviceDescriptionMoniker;
    l->fd = -1;
    pthread_mutex_lock(&g_lock);
    l->next_all = g_listeners;
    g_listeners = l;
    pthread_mutex_unlock(&g_lock);
    *listener = l;
    return IAP_NO_ERROR;
}

/* Stops listening and withdraws the advertisement; 1 when it was running. */
static int listener_halt(listener_t *l)
{
    pthread_mutex_lock(&g_lock);
    int was_running = l->running;
    l->running = 0;
    pthread_mutex_unlock(&g_lock);
    if (!was_running)
        return 0;
    unlink(l->ad_path);
    shutdown(l->fd, SHUT_RDWR); /* wakes accept() */
    if (pthread_equal(pthread_self(), l->thread))
        pthread_detach(l->thread);
    else
        pthread_join(l->thread, NULL);
    close(l->fd);
    l->fd = -1;
    return 1;
}

EXPORT iap_status IapListenerStart(void *listener)
{
    listener_t *l = listener;
    pthread_mutex_lock(&g_lock);
    int valid = listener_valid(l), running = valid && l->running;
    pthread_mutex_unlock(&g_lock);
    if (!valid)
        return IAP_INTERNAL;
    if (running)
        return IAP_NO_ERROR;
    if (!store_host_enabled(l->dir))
        return IAP_SERVICE_DISABLED;

    int fd = socket(AF_INET, SOCK_STREAM | SOCK_CLOEXEC, 0);
    struct sockaddr_in addr;
    socklen_t len = sizeof(addr);
    memset(&addr, 0, sizeof(addr));
    addr.sin_family = AF_INET;
    addr.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    addr.sin_port = htons((uint16_t)l->requested_port);
    if (fd < 0 || bind(fd, (struct sockaddr *)&addr, sizeof(addr)) != 0 || listen(fd, 16) != 0 ||
        getsockname(fd, (struct sockaddr *)&addr, &len) != 0) {
        if (fd >= 0)
            close(fd);
        return IAP_INTERNAL;
    }
    pthread_mutex_lock(&g_lock);
    l->fd = fd;
    l->port = ntohs(addr.sin_port);
    l->running = 1;
    listener_write_ad(l);
    int failed = pthread_create(&l->thread, NULL, accept_thread, l) != 0;
    if (failed)
        l->running = 0;
    pthread_mutex_unlock(&g_lock);
    if (failed) {
        unlink(l->ad_path);
        close(fd);
        l->fd = -1;
        return IAP_INTERNAL;
    }

    listener_sub_t subs[MAX_SUBS];
    int n = listener_subs(l, subs);
    for (int i = 0; i < n; i++)
        if (subs[i].events.started)
            subs[i].events.started(IAP_NO_ERROR, subs[i].context);
    return IAP_NO_ERROR;
}

EXPORT iap_status IapListenerStop(void *listener)
{
    listener_t *l = listener;
    pthread_mutex_lock(&g_lock);
    int valid = listener_valid(l);
    pthread_mutex_unlock(&g_lock);
    if (!valid)
        return IAP_INTERNAL;
    if (listener_halt(l)) {
        listener_sub_t subs[MAX_SUBS];
        int n = listener_subs(l, subs);
        for (int i = 0; i < n; i++)
            if (subs[i].events.stopped)
                subs[i].events.stopped(IAP_NO_ERROR, subs[i].context);
    }
    return IAP_NO_ERROR;
}

EXPORT iap_status IapListenerSetInstanceName(void *listener, const w16 *instname)
{
    listener_t *l = listener;
    char *name = w16_to_utf8(instname);
    if (!name || !*name) {
        free(name);
        return IAP_INTERNAL;
    }
    pthread_mutex_lock(&g_lock);
    if (!listener_valid(l)) {
        pthread_mutex_unlock(&g_lock);
        free(name);
        return IAP_INTERNAL;
    }
    free(l->name);
    l->name = name;
    if (l->running)
        listener_write_ad(l);
    pthread_mutex_unlock(&g_lock);
    return IAP_NO_ERROR;
}

EXPORT iap_status IapListenerDestroy(void *listener)
{
    listener_t *l = listener;
    pthread_mutex_lock(&g_lock);
    int valid = listener_valid(l);
    pthread_mutex_unlock(&g_lock);
    if (!valid)
        return IAP_INTERNAL;
    listener_halt(l);
    pthread_mutex_lock(&g_lock);
    for (listener_t **p = &g_listeners; *p; p = &(*p)->next_all) {
        if (*p == l) {
            *p = l->next_all;
            break;
        }
    }
    for (conn_t *c = l->conns; c; c = c->next_in_listener)
        c->owner = NULL; /* its connections outlive it */
    pthread_mutex_unlock(&g_lock);
    while (l->subs) {
        listener_sub_t *s = l->subs;
        l->subs = s->next;
        free(s);
    }
    free(l->type);
    free(l->name);
    free(l);
    return IAP_NO_ERROR;
}

EXPORT iap_status IapListenerSubscribe(void *listener, const listener_events_t *subscriber, void *context, void **handle)
{
    listener_t *l = listener;
    if (!subscriber || !handle)
        return IAP_INTERNAL;
    listener_sub_t *s = calloc(1, sizeof(*s));
    if (!s)
        return IAP_INTERNAL;
    s->events = *subscriber;
    s->context = context;
    pthread_mutex_lock(&g_lock);
    if (!listener_valid(l)) {
        pthread_mutex_unlock(&g_lock);
        free(s);
        return IAP_INTERNAL;
    }
    s->next = l->subs;
    l->subs = s;
    pthread_mutex_unlock(&g_lock);
    *handle = s;
    return IAP_NO_ERROR;
}

EXPORT iap_status IapListenerUnsubscribe(void *listener, void *handle)
{
    listener_t *l = listener;
    iap_status status = IAP_INTERNAL;
    pthread_mutex_lock(&g_lock);
    if (listener_valid(l)) {
        for (listener_sub_t **p = &l->subs; *p; p = &(*p)->next) {
            if (*p == handle) {
                *p = ((listener_sub_t *)handle)->next;
                free(handle);
                status = IAP_NO_ERROR;
                break;
            }
        }
    }
    pthread_mutex_unlock(&g_lock);
    return status;
}

/* ---------------------------------------------------------------- connection */

EXPORT iap_status IapConnectionCreate(iap_guid identityMoniker, void *serviceInstance, void **connection)
{
    char dir[PATH_MAX];
    int port;
    if (!connection)
        return IAP_INTERNAL;
    *connection = NULL;
    if (standin_dir(dir, sizeof(dir)) != 0 || !store_identity_app(dir, &identityMoniker, NULL) ||
        instance_port(serviceInstance, &port) != 0)
        return IAP_INTERNAL;
    int fd = socket(AF_INET, SOCK_STREAM | SOCK_CLOEXEC, 0);
    struct sockaddr_in addr;
    memset(&addr, 0, sizeof(addr));
    addr.sin_family = AF_INET;
    addr.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    addr.sin_port = htons((uint16_t)port);
    int r = -1;
    if (fd >= 0) {
        do
            r = connect(fd, (struct sockaddr *)&addr, sizeof(addr));
        while (r != 0 && errno == EINTR);
    }
    if (r != 0) {
        if (fd >= 0)
            close(fd);
        return IAP_INTERNAL;
    }
    conn_t *c = conn_new(fd, 0, dir, &identityMoniker);
    if (!c) {
        close(fd);
        return IAP_INTERNAL;
    }
    pthread_mutex_lock(&g_lock);
    c->next_all = g_conns;
    g_conns = c;
    pthread_mutex_unlock(&g_lock);
    *connection = c;
    return IAP_NO_ERROR;
}

EXPORT iap_status IapConnectionDestroy(void *connection)
{
    pthread_mutex_lock(&g_lock);
    conn_t *c = conn_find(connection);
    if (c) {
        c->destroyed = 1;
        pthread_cond_broadcast(&g_ready);
        if (c->fd >= 0)
            shutdown(c->fd, SHUT_RDWR);
        conn_release_locked(c);
    }
    pthread_mutex_unlock(&g_lock);
    return c ? IAP_NO_ERROR : IAP_INTERNAL;
}

EXPORT iap_status IapConnectionSubscribe(void *connection, const connection_events_t *subscriber, void *context, void **handle)
{
    if (!subscriber || !handle)
        return IAP_INTERNAL;
    connection_sub_t *s = calloc(1, sizeof(*s));
    if (!s)
        return IAP_INTERNAL;
    s->events = *subscriber;
    s->context = context;
    pthread_mutex_lock(&g_lock);
    conn_t *c = conn_find(connection);
    if (c) {
        s->next = c->subs;
        c->subs = s;
    }
    pthread_mutex_unlock(&g_lock);
    if (!c) {
        free(s);
        return IAP_INTERNAL;
    }
    *handle = s;
    return IAP_NO_ERROR;
}

EXPORT iap_status IapConnectionUnsubscribe(void *connection, void *handle)
{
    iap_status status = IAP_INTERNAL;
    pthread_mutex_lock(&g_lock);
    conn_t *c = conn_find(connection);
    if (c) {
        for (connection_sub_t **p = &c->subs; *p; p = &(*p)->next) {
            if (*p == handle) {
                *p = ((connection_sub_t *)handle)->next;
                free(handle);
                status = IAP_NO_ERROR;
                break;
            }
        }
    }
    pthread_mutex_unlock(&g_lock);
    return status;
}

EXPORT iap_status IapConnectionSetPairingMethods(void *connection, const int32_t *methods, int32_t count)
{
    if (!methods || count < 0)
        return IAP_INTERNAL;
    int visual = 0;
    for (int i = 0; i < count; i++)
        visual |= methods[i] == IAP_PAIRING_VISUAL;
    pthread_mutex_lock(&g_lock);
    conn_t *c = conn_find(connection);
    if (c)
        c->visual = visual;
    pthread_mutex_unlock(&g_lock);
    return c ? IAP_NO_ERROR : IAP_INTERNAL;
}

EXPORT iap_status IapConnectionGetAuthorizationCommands(void *connection, auth_commands_t *authcmds)
{
    if (!authcmds)
        return IAP_INTERNAL;
    pthread_mutex_lock(&g_lock);
    conn_t *c = conn_find(connection);
    pthread_mutex_unlock(&g_lock);
    if (!c)
        return IAP_INTERNAL;
    authcmds->allow = cmd_allow;
    authcmds->deny = cmd_deny;
    authcmds->cancel = cmd_cancel;
    authcmds->try_passcode = cmd_try_passcode;
    return IAP_NO_ERROR;
}

EXPORT iap_status IapConnectionSetAuthorizationListener(void *connection, const auth_listener_t *authlistener)
{
    pthread_mutex_lock(&g_lock);
    conn_t *c = conn_find(connection);
    if (c) {
        if (authlistener)
            c->auth = *authlistener;
        else
            memset(&c->auth, 0, sizeof(c->auth));
    }
    pthread_mutex_unlock(&g_lock);
    return c ? IAP_NO_ERROR : IAP_INTERNAL;
}

EXPORT iap_status IapConnectionPair(void *connection)
{
    pthread_mutex_lock(&g_lock);
    conn_t *c = conn_find(connection);
    iap_status status = IAP_NO_ERROR;
    if (!c || c->closed || c->state != ST_NEW)
        status = IAP_INTERNAL;
    else if (!c->visual)
        status = IAP_NOT_SUPPORTED; /* visual pairing is the only method */
    else {
        c->state = ST_PAIRING;
        c->refs++; /* the pairing thread's */
    }
    pthread_mutex_unlock(&g_lock);
    if (status != IAP_NO_ERROR)
        return status;

    if (!c->listener_side) {
        char id[GUID_TEXT];
        guid_format(&c->identity, id);
        send_frame(c, 'H', id); /* a failure shows as the peer gone */
    }
    pthread_t thread;
    if (pthread_create(&thread, NULL, pairing_thread, c) != 0) {
        pthread_mutex_lock(&g_lock);
        c->state = ST_ENDED;
        conn_release_locked(c);
        pthread_mutex_unlock(&g_lock);
        return IAP_INTERNAL;
    }
    pthread_detach(thread);
    pthread_mutex_lock(&g_lock);
    c->pair_returned = 1;
    pthread_cond_broadcast(&g_ready);
    pthread_mutex_unlock(&g_lock);
    return IAP_NO_ERROR;
}

EXPORT iap_status IapConnectionClose(void *connection)
{
    pthread_mutex_lock(&g_lock);
    conn_t *c = conn_find(connection);
    if (c && !c->closed) {
        c->closed = 1;
        pthread_cond_broadcast(&g_ready);
        shutdown(c->fd, SHUT_RDWR); /* a blocked read returns 0, here and at the peer */
    }
    pthread_mutex_unlock(&g_lock);
    return c ? IAP_NO_ERROR : IAP_INTERNAL;
}

EXPORT iap_status IapConnectionGetStream(void *connection, void **stream)
{
    if (!stream)
        return IAP_INTERNAL;
    *stream = NULL;
    stream_t *s = calloc(1, sizeof(*s));
    if (!s)
        return IAP_INTERNAL;
    pthread_mutex_lock(&g_lock);
    conn_t *c = conn_find(connection);
    int ok = c && c->state == ST_CONNECTED;
    if (ok) {
        c->refs++;
        s->conn = c;
        s->next_all = g_streams;
        g_streams = s;
    }
    pthread_mutex_unlock(&g_lock);
    if (!ok) {
        free(s);
        return IAP_INTERNAL;
    }
    *stream = s;
    return IAP_NO_ERROR;
}

/* ---------------------------------------------------------------- data stream */

static conn_t *stream_conn(void *stream)
{
    conn_t *c = NULL;
    pthread_mutex_lock(&g_lock);
    for (stream_t *s = g_streams; s; s = s->next_all)
        if (s == stream)
            c = s->conn;
    pthread_mutex_unlock(&g_lock);
    return c;
}

EXPORT int32_t IapDataStreamRead(void *datastream, unsigned char *buffer, int32_t offset, int32_t size)
{
    conn_t *c = stream_conn(datastream);
    if (!c || !buffer || offset < 0 || size < 0)
        return -1;
    if (size == 0)
        return 0;
    ssize_t n;
    do
        n = recv(c->fd, buffer + offset, (size_t)size, 0);
    while (n < 0 && errno == EINTR);
    if (n <= 0) {
        raise_dropped(c); /* only when the peer went away: a close here raises nothing */
        return 0;
    }
    return (int32_t)n;
}

EXPORT int32_t IapDataStreamWrite(void *datastream, const unsigned char *buffer, int32_t offset, int32_t size)
{
    conn_t *c = stream_conn(datastream);
    if (!c || !buffer || offset < 0 || size < 0)
        return -1;
    int32_t result = size;
    pthread_mutex_lock(&c->write_lock);
    if (!c->accept_sent) {
        /* the listener side is still inside OnConnected: queue until 'A' has gone out */
        unsigned char *bigger = realloc(c->pending, c->pending_len + (size_t)size);
        if (bigger) {
            memcpy(bigger + c->pending_len, buffer + offset, (size_t)size);
            c->pending = bigger;
            c->pending_len += (size_t)size;
        } else {
            result = -1;
        }
    } else if (send_all(c->fd, buffer + offset, (size_t)size) != 0) {
        result = -1;
    }
    pthread_mutex_unlock(&c->write_lock);
    return result;
}

EXPORT iap_status IapDataStreamDestroy(void *datastream)
{
    iap_status status = IAP_INTERNAL;
    pthread_mutex_lock(&g_lock);
    for (stream_t **p = &g_streams; *p; p = &(*p)->next_all) {
        stream_t *s = *p;
        if (s == datastream) {
            *p = s->next_all;
            conn_release_locked(s->conn);
            free(s);
            status = IAP_NO_ERROR;
            break;
        }
    }
    pthread_mutex_unlock(&g_lock);
    return status;
}
