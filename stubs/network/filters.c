/* Stand-in for zalvinex-network.dll (the kill-switch helper) and for the Windows
   Filtering Platform's fwpuclnt.dll. One source, built under both names:
     gcc -shared -fPIC -O2 -o <dir>/zalvinex-network.dll stubs/network/filters.c
     gcc -shared -fPIC -O2 -o <dir>/fwpuclnt.dll stubs/network/filters.c
   Both share one filter store between processes: the file /tmp/zalvinex-filters,
   one filter key per line as the GUID's 16 raw bytes in 32 lowercase hex digits. */
#define _DEFAULT_SOURCE /* flock, ftruncate, pwrite, fdopen under -std=c99 */
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <unistd.h>

#define STORE "/tmp/zalvinex-filters"
#define NOT_FOUND 0x80320003u /* FWP_E_FILTER_NOT_FOUND */

/* Windows GUID layout; on a little-endian host its raw bytes match C#'s Guid. */
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct { char hex[33]; } Key;

/* An engine handle: the open transaction and the deletions it will commit. */
typedef struct { int in_transaction; int count; Key *pending; } Engine;

static Key to_key(const GUID *g)
{
    Key k;
    const uint8_t *b = (const uint8_t *)g;
    for (int i = 0; i < 16; i++) sprintf(k.hex + 2 * i, "%02x", b[i]);
    return k;
}

/* The kill switch's key for one family (0..3) and role (0..6). */
static Key switch_key(int family, int role)
{
    GUID g = { 0x96A12DB4, 0x87C9, 0x40A4,
               { 0xA5, 0x5D, 0xD8, 0xF3, 0x71, 0x89, (uint8_t)family, (uint8_t)role } };
    return to_key(&g);
}

/* The store as read under a lock; save() rewrites it, done() frees it and drops the lock. */
typedef struct { int fd, count, cap; Key *keys; } Store;

static void add_line(Store *s, const Key *k)
{
    if (s->count == s->cap) {
        s->cap = s->cap ? 2 * s->cap : 64;
        s->keys = realloc(s->keys, (size_t)s->cap * sizeof(Key));
    }
    s->keys[s->count++] = *k;
}

static int load(Store *s, int lock)
{
    memset(s, 0, sizeof *s);
    s->fd = open(STORE, O_RDWR | O_CREAT, 0666);
    if (s->fd < 0 || flock(s->fd, lock) != 0) return -1;
    FILE *f = fdopen(dup(s->fd), "r");
    if (!f) return -1;
    char line[64];
    Key k;
    while (fgets(line, sizeof line, f))
        if (strlen(line) >= 32) { memcpy(k.hex, line, 32); k.hex[32] = 0; add_line(s, &k); }
    fclose(f);
    return 0;
}

static void save(Store *s)
{
    char *text = malloc((size_t)s->count * 33 + 1), *p = text;
    for (int i = 0; i < s->count; i++) p += sprintf(p, "%s\n", s->keys[i].hex);
    if (ftruncate(s->fd, 0) == 0 && pwrite(s->fd, text, (size_t)(p - text), 0) < 0) {}
    free(text);
}

static void done(Store *s)
{
    free(s->keys);
    if (s->fd >= 0) close(s->fd); /* closing drops the flock */
}

static int find(const Key *keys, int count, const Key *k)
{
    for (int i = 0; i < count; i++) if (!strcmp(keys[i].hex, k->hex)) return i;
    return -1;
}

static void add(Store *s, const Key *k)
{
    if (find(s->keys, s->count, k) < 0) add_line(s, k);
}

static void drop(Store *s, const Key *k)
{
    int i = find(s->keys, s->count, k);
    if (i >= 0) s->keys[i] = s->keys[--s->count];
}

/* ---- zalvinex-network.dll ---- */

uint32_t JsKillSwitchEnable(const uint16_t *owner, const uint16_t *core,
                            const uint16_t *tunnel, uint32_t index)
{
    (void)owner; (void)core; (void)tunnel; (void)index;
    Store s;
    if (load(&s, LOCK_EX)) { done(&s); return 1; }
    for (int f = 0; f < 4; f++)
        for (int r = 0; r < 7; r++) { Key k = switch_key(f, r); add(&s, &k); }
    save(&s);
    done(&s);
    return 0;
}

uint32_t JsKillSwitchDisable(void)
{
    Store s;
    if (load(&s, LOCK_EX)) { done(&s); return 1; }
    for (int f = 0; f < 4; f++)
        for (int r = 0; r < 7; r++) { Key k = switch_key(f, r); drop(&s, &k); }
    save(&s);
    done(&s);
    return 0;
}

uint32_t JsKillSwitchStatus(int32_t *active)
{
    Store s;
    if (load(&s, LOCK_SH)) { done(&s); return 1; }
    *active = 0;
    for (int f = 0; f < 4; f++)
        for (int r = 0; r < 7; r++) {
            Key k = switch_key(f, r);
            if (find(s.keys, s.count, &k) >= 0) *active = 1;
        }
    done(&s);
    return 0;
}

/* ---- fwpuclnt.dll ---- */

uint32_t FwpmEngineOpen0(const uint16_t *server, uint32_t authn, void *identity,
                         void *session, void **engine)
{
    (void)server; (void)authn; (void)identity; (void)session;
    *engine = calloc(1, sizeof(Engine));
    return *engine ? 0 : 1;
}

uint32_t FwpmEngineClose0(void *engine)
{
    if (engine) free(((Engine *)engine)->pending);
    free(engine);
    return 0;
}

uint32_t FwpmTransactionBegin0(void *engine, uint32_t flags)
{
    (void)flags;
    Engine *e = engine;
    e->in_transaction = 1;
    e->count = 0;
    return 0;
}

uint32_t FwpmTransactionCommit0(void *engine)
{
    Engine *e = engine;
    Store s;
    if (load(&s, LOCK_EX)) { done(&s); return 1; }
    for (int i = 0; i < e->count; i++) drop(&s, &e->pending[i]);
    save(&s);
    done(&s);
    e->in_transaction = 0;
    e->count = 0;
    return 0;
}

uint32_t FwpmTransactionAbort0(void *engine)
{
    Engine *e = engine;
    e->in_transaction = 0;
    e->count = 0;
    return 0;
}

/* A key stands if the store holds it and this engine's open transaction hasn't deleted it. */
static int stands(Engine *e, const Key *k)
{
    Store s;
    int found = load(&s, LOCK_SH) == 0 && find(s.keys, s.count, k) >= 0;
    done(&s);
    return found && !(e->in_transaction && find(e->pending, e->count, k) >= 0);
}

uint32_t FwpmFilterGetByKey0(void *engine, const GUID *key, void **filter)
{
    Key k = to_key(key);
    *filter = NULL;
    if (!stands(engine, &k)) return NOT_FOUND;
    *filter = calloc(1, 64); /* the caller only frees it */
    return 0;
}

uint32_t FwpmFilterDeleteByKey0(void *engine, const GUID *key)
{
    Engine *e = engine;
    Key k = to_key(key);
    if (!stands(e, &k)) return NOT_FOUND;
    if (e->in_transaction) {
        Key *grown = realloc(e->pending, (size_t)(e->count + 1) * sizeof(Key));
        if (!grown) return 1;
        e->pending = grown;
        e->pending[e->count++] = k;
        return 0;
    }
    Store s;
    if (load(&s, LOCK_EX)) { done(&s); return 1; }
    drop(&s, &k);
    save(&s);
    done(&s);
    return 0;
}

void FwpmFreeMemory0(void **pointer)
{
    free(*pointer);
    *pointer = NULL;
}
