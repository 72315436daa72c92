/*
 * Stand-in for the native AgentOS connector library (libAgentOSConnector.so).
 * The real library is outside code that cannot be had here; this small replacement is written from
 * the P/Invoke declarations in BridaVan.AgentOS/src/Interop/NativeApi.cs and their callers. It
 * connects over TCP to an AgentOS application (here: stubs/AgentOSStandIn) and exchanges
 * length-prefixed messages in the wire format described in stubs/README.md.
 */
#include <errno.h>
#include <netdb.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/types.h>
#include <unistd.h>

enum { T_NOTSET = 0, T_INT64, T_FLOAT64, T_GUID, T_STRING, T_BYTES, T_ARRAY, T_TYPEDARRAY };

typedef struct { uint8_t b[16]; } BridgeGuid;
typedef struct { const char *ptr; uint64_t len; } BridgeString;
typedef struct { const uint8_t *ptr; uint64_t count; } BridgeBytes;
typedef struct { void *items; uint32_t count; } BridgeArray;
typedef union { int64_t i64; double f64; BridgeGuid guid; BridgeString str; BridgeBytes bytes; BridgeArray arr; } BridgeValueData;
typedef struct { int32_t type; BridgeValueData value; } BridgeValue;
typedef struct { int32_t type; int32_t attribute; BridgeValueData value; } BridgeProperty;

typedef struct { char *name; uint32_t count; BridgeProperty *params; } Command;
typedef struct {
    BridgeGuid session; uint32_t id; int32_t type; int32_t state; char *set_name;
    uint32_t command_count; Command *commands; BridgeValue result;
} Message;

typedef void (*MessageCallback)(void *owner, Message *message);
typedef struct { void *owner; MessageCallback fn; } Callback;
typedef struct {
    int fd; int connected;
    pthread_mutex_t send_lock, cb_lock;
    Callback callbacks[16]; int callback_count;
    uint8_t *in; size_t in_len, in_cap;
} Connector;

/* ---- values: deep copies and freeing ---- */

static void *dup_bytes(const void *src, size_t n) {
    void *p = malloc(n ? n : 1);
    if (n) memcpy(p, src, n);
    return p;
}

static void value_copy(int32_t type, BridgeValueData *dst, const BridgeValueData *src) {
    *dst = *src;
    if (type == T_STRING) dst->str.ptr = dup_bytes(src->str.ptr, src->str.len);
    else if (type == T_BYTES) dst->bytes.ptr = dup_bytes(src->bytes.ptr, src->bytes.count);
    else if (type == T_ARRAY || type == T_TYPEDARRAY) {
        BridgeValue *items = calloc(src->arr.count ? src->arr.count : 1, sizeof(BridgeValue));
        const BridgeValue *from = src->arr.items;
        for (uint32_t i = 0; i < src->arr.count; i++) {
            items[i].type = from[i].type;
            value_copy(from[i].type, &items[i].value, &from[i].value);
        }
        dst->arr.items = items;
    }
}

static void value_free(int32_t type, BridgeValueData *v) {
    if (type == T_STRING) free((void *)v->str.ptr);
    else if (type == T_BYTES) free((void *)v->bytes.ptr);
    else if (type == T_ARRAY || type == T_TYPEDARRAY) {
        BridgeValue *items = v->arr.items;
        for (uint32_t i = 0; i < v->arr.count; i++) value_free(items[i].type, &items[i].value);
        free(items);
    }
}

/* ---- writing ---- */

typedef struct { uint8_t *p; size_t len, cap; } Buf;

static void put(Buf *b, const void *src, size_t n) {
    if (b->len + n > b->cap) {
        while (b->len + n > b->cap) b->cap = b->cap ? b->cap * 2 : 256;
        b->p = realloc(b->p, b->cap);
    }
    memcpy(b->p + b->len, src, n);
    b->len += n;
}
static void put_u32(Buf *b, uint32_t v) { put(b, &v, 4); }
static void put_text(Buf *b, const char *s, uint64_t n) { put_u32(b, (uint32_t)n); put(b, s, n); }

static void put_value(Buf *b, int32_t type, const BridgeValueData *v) {
    uint8_t tag = (uint8_t)type;
    put(b, &tag, 1);
    switch (type) {
    case T_INT64: put(b, &v->i64, 8); break;
    case T_FLOAT64: put(b, &v->f64, 8); break;
    case T_GUID: put(b, v->guid.b, 16); break;
    case T_STRING: put_text(b, v->str.ptr, v->str.len); break;
    case T_BYTES: put_text(b, (const char *)v->bytes.ptr, v->bytes.count); break;
    case T_ARRAY: case T_TYPEDARRAY: {
        const BridgeValue *items = v->arr.items;
        put_u32(b, v->arr.count);
        for (uint32_t i = 0; i < v->arr.count; i++) put_value(b, items[i].type, &items[i].value);
        break;
    }
    default: break;
    }
}

/* ---- reading ---- */

typedef struct { const uint8_t *p; size_t len, pos; int ok; } Reader;

static int take(Reader *r, void *dst, size_t n) {
    if (!r->ok || r->len - r->pos < n) { r->ok = 0; return 0; }
    memcpy(dst, r->p + r->pos, n);
    r->pos += n;
    return 1;
}
static uint32_t take_u32(Reader *r) { uint32_t v = 0; take(r, &v, 4); return v; }
static char *take_text(Reader *r, uint64_t *len) {
    uint32_t n = take_u32(r);
    if (!r->ok || r->len - r->pos < n) { r->ok = 0; *len = 0; return calloc(1, 1); }
    char *s = malloc(n + 1);
    memcpy(s, r->p + r->pos, n);
    s[n] = 0;
    r->pos += n;
    *len = n;
    return s;
}

static int32_t take_value(Reader *r, BridgeValueData *v) {
    uint8_t tag = 0;
    memset(v, 0, sizeof *v);
    if (!take(r, &tag, 1)) return T_NOTSET;
    switch (tag) {
    case T_INT64: take(r, &v->i64, 8); break;
    case T_FLOAT64: take(r, &v->f64, 8); break;
    case T_GUID: take(r, v->guid.b, 16); break;
    case T_STRING: v->str.ptr = take_text(r, &v->str.len); break;
    case T_BYTES: v->bytes.ptr = (const uint8_t *)take_text(r, &v->bytes.count); break;
    case T_ARRAY: case T_TYPEDARRAY: {
        uint32_t n = take_u32(r);
        if (!r->ok || n > r->len - r->pos) { r->ok = 0; return T_NOTSET; }
        BridgeValue *items = calloc(n ? n : 1, sizeof(BridgeValue));
        for (uint32_t i = 0; i < n; i++) items[i].type = take_value(r, &items[i].value);
        v->arr.items = items;
        v->arr.count = n;
        break;
    }
    default: tag = T_NOTSET; break;
    }
    return tag;
}

/* ---- framework and connector ---- */

void FrameworkInitialize(void) {}

Connector *CreateConnectorClient(BridgeString address, int32_t port) {
    char host[256], service[16];
    size_t n = address.len < sizeof host - 1 ? address.len : sizeof host - 1;
    memcpy(host, address.ptr, n);
    host[n] = 0;
    snprintf(service, sizeof service, "%d", port);

    struct addrinfo hints = {0}, *found = NULL;
    hints.ai_socktype = SOCK_STREAM;
    if (getaddrinfo(host, service, &hints, &found) != 0) return NULL;
    int fd = -1;
    for (struct addrinfo *a = found; a; a = a->ai_next) {
        fd = socket(a->ai_family, a->ai_socktype, a->ai_protocol);
        if (fd < 0) continue;
        if (connect(fd, a->ai_addr, a->ai_addrlen) == 0) break;
        close(fd);
        fd = -1;
    }
    freeaddrinfo(found);
    if (fd < 0) return NULL;

    Connector *c = calloc(1, sizeof *c);
    c->fd = fd;
    c->connected = 1;
    pthread_mutex_init(&c->send_lock, NULL);
    pthread_mutex_init(&c->cb_lock, NULL);
    return c;
}

void DestroyConnectorClient(Connector **connector) {
    Connector *c = *connector;
    if (!c) return;
    close(c->fd);
    pthread_mutex_destroy(&c->send_lock);
    pthread_mutex_destroy(&c->cb_lock);
    free(c->in);
    free(c);
    *connector = NULL;
}

int32_t ConnectorIsConnected(Connector *c) { return c && c->connected; }

void ConnectorAddCallback(Connector *c, void *owner, MessageCallback fn) {
    pthread_mutex_lock(&c->cb_lock);
    if (c->callback_count < 16) c->callbacks[c->callback_count++] = (Callback){owner, fn};
    pthread_mutex_unlock(&c->cb_lock);
}

void ConnectorRemoveCallback(Connector *c, void *owner) {
    pthread_mutex_lock(&c->cb_lock);
    for (int i = 0; i < c->callback_count; i++) {
        if (c->callbacks[i].owner == owner) {
            c->callbacks[i] = c->callbacks[--c->callback_count];
            i--;
        }
    }
    pthread_mutex_unlock(&c->cb_lock);
}

/* ---- messages ---- */

Message *CreateMessage(BridgeGuid session, uint32_t id, BridgeString set_name) {
    Message *m = calloc(1, sizeof *m);
    m->session = session;
    m->id = id;
    m->type = 1; /* Request */
    m->set_name = dup_bytes(set_name.ptr, set_name.len + 1);
    m->set_name[set_name.len] = 0;
    return m;
}

void DestroyMessage(Message **message) {
    Message *m = *message;
    if (!m) return;
    for (uint32_t i = 0; i < m->command_count; i++) {
        for (uint32_t j = 0; j < m->commands[i].count; j++)
            value_free(m->commands[i].params[j].type, &m->commands[i].params[j].value);
        free(m->commands[i].params);
        free(m->commands[i].name);
    }
    free(m->commands);
    free(m->set_name);
    value_free(m->result.type, &m->result.value);
    free(m);
    *message = NULL;
}

int32_t MessageAddCommand(Message *m, BridgeString name, const BridgeProperty *params, uint32_t count) {
    if (!m) return 0;
    Command *grown = realloc(m->commands, (m->command_count + 1) * sizeof(Command));
    if (!grown) return 0;
    m->commands = grown;
    Command *cmd = &m->commands[m->command_count++];
    cmd->name = dup_bytes(name.ptr, name.len + 1);
    cmd->name[name.len] = 0;
    cmd->count = count;
    cmd->params = calloc(count ? count : 1, sizeof(BridgeProperty));
    for (uint32_t i = 0; i < count; i++) {
        cmd->params[i].type = params[i].type;
        cmd->params[i].attribute = params[i].attribute;
        value_copy(params[i].type, &cmd->params[i].value, &params[i].value);
    }
    return 1;
}

void MessageGetType(Message *m, int32_t *type) { *type = m->type; }
void MessageGetId(Message *m, uint32_t *id) { *id = m->id; }
void MessageGetState(Message *m, int32_t *state) { *state = m->state; }
void MessageGetResult(Message *m, BridgeValue *result) { *result = m->result; }

void ArrayGetItemAt(BridgeArray array, uint32_t index, BridgeValue *item) {
    if (index < array.count) *item = ((BridgeValue *)array.items)[index];
    else memset(item, 0, sizeof *item);
}

/* Frame: u32 length, then session guid, id, type, state, set name, commands, result. */
int32_t ConnectorSendMessage(Connector *c, Message *m) {
    if (!c || !m || !c->connected) return 0;
    Buf b = {0};
    put_u32(&b, 0);
    put(&b, m->session.b, 16);
    put_u32(&b, m->id);
    put(&b, &m->type, 4);
    put(&b, &m->state, 4);
    put_text(&b, m->set_name, strlen(m->set_name));
    put_u32(&b, m->command_count);
    for (uint32_t i = 0; i < m->command_count; i++) {
        put_text(&b, m->commands[i].name, strlen(m->commands[i].name));
        put_u32(&b, m->commands[i].count);
        for (uint32_t j = 0; j < m->commands[i].count; j++) {
            put(&b, &m->commands[i].params[j].attribute, 4);
            put_value(&b, m->commands[i].params[j].type, &m->commands[i].params[j].value);
        }
    }
    put_value(&b, m->result.type, &m->result.value);
    uint32_t body = (uint32_t)(b.len - 4);
    memcpy(b.p, &body, 4);

    int ok = 1;
    pthread_mutex_lock(&c->send_lock);
    for (size_t sent = 0; sent < b.len;) {
        ssize_t n = send(c->fd, b.p + sent, b.len - sent, MSG_NOSIGNAL);
        if (n < 0 && errno == EINTR) continue;
        if (n <= 0) { ok = 0; c->connected = 0; break; }
        sent += (size_t)n;
    }
    pthread_mutex_unlock(&c->send_lock);
    free(b.p);
    return ok;
}

static Message *decode(const uint8_t *p, size_t len) {
    Reader r = {p, len, 0, 1};
    Message *m = calloc(1, sizeof *m);
    uint64_t n;
    take(&r, m->session.b, 16);
    m->id = take_u32(&r);
    take(&r, &m->type, 4);
    take(&r, &m->state, 4);
    m->set_name = take_text(&r, &n);
    uint32_t commands = take_u32(&r);
    for (uint32_t i = 0; i < commands && r.ok; i++) {
        char *name = take_text(&r, &n);
        uint32_t count = take_u32(&r);
        if (!r.ok || count > r.len - r.pos) { free(name); r.ok = 0; break; }
        BridgeProperty *params = calloc(count ? count : 1, sizeof(BridgeProperty));
        for (uint32_t j = 0; j < count; j++) {
            take(&r, &params[j].attribute, 4);
            params[j].type = take_value(&r, &params[j].value);
        }
        m->commands = realloc(m->commands, (m->command_count + 1) * sizeof(Command));
        m->commands[m->command_count++] = (Command){name, count, params};
    }
    m->result.type = take_value(&r, &m->result.value);
    return m;
}

/* Reads what has arrived without blocking and hands each whole message to every callback. */
void ConnectorProcess(Connector *c) {
    if (!c || !c->connected) return;
    for (;;) {
        if (c->in_cap - c->in_len < 65536) {
            c->in_cap = c->in_cap ? c->in_cap * 2 : 131072;
            c->in = realloc(c->in, c->in_cap);
        }
        ssize_t n = recv(c->fd, c->in + c->in_len, c->in_cap - c->in_len, MSG_DONTWAIT);
        if (n > 0) { c->in_len += (size_t)n; continue; }
        if (n < 0 && errno == EINTR) continue;
        if (n == 0 || (errno != EAGAIN && errno != EWOULDBLOCK)) c->connected = 0;
        break;
    }

    size_t pos = 0;
    while (c->in_len - pos >= 4) {
        uint32_t body;
        memcpy(&body, c->in + pos, 4);
        if (c->in_len - pos - 4 < body) break;
        Message *m = decode(c->in + pos + 4, body);
        pos += 4 + (size_t)body;
        pthread_mutex_lock(&c->cb_lock);
        Callback callbacks[16];
        int count = c->callback_count;
        memcpy(callbacks, c->callbacks, sizeof callbacks);
        pthread_mutex_unlock(&c->cb_lock);
        for (int i = 0; i < count; i++) callbacks[i].fn(callbacks[i].owner, m);
        DestroyMessage(&m);
    }
    memmove(c->in, c->in + pos, c->in_len - pos);
    c->in_len -= pos;
}
