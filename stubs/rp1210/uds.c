/*
 * Stand-in for the ISO 15765 channel of the RP1210 stand-in adapter (stub1939.c hands it every
 * client connected with protocol "ISO15765..."). There is no hardware: three ECUs answer UDS
 * requests on 29-bit physical ids (request 18 DA <ecu> F1, reply 18 DA F1 <ecu>), each from its own
 * identity table and its own memory image: an engine controller (00), a Detroit MCM (01) and an
 * aftertreatment controller (3D). Services: 10 session control, 11 reset, 22 read identity DIDs,
 * 23 read memory (address/length format 0x44, up to 0x400 bytes), 34/36/37 download into the
 * memory (programming session, sequence counter, range and size checked per request); anything
 * else gets a negative reply. Frames use the RP1210 ISO 15765 formats: sent = type(1) CAN id(4, MSB
 * first) extended address(1) data; read = timestamp(4, MSB first) echo(1) type(1) CAN id(4)
 * extended address(1) data. Memory starts erased (0xFF) and lives as long as the driver is loaded.
 */
#define _GNU_SOURCE
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>
#include <unistd.h>

#define UDS_FIRST_ID 64           /* client ids 64..79; the J1939 clients use 0..15 */
#define UDS_CLIENTS 16
#define UDS_QUEUE 64
#define UDS_BLOCK 0x400           /* largest read or transfer block */
#define UDS_FRAME (11 + 2 + UDS_BLOCK)
#define ERR_INVALID_CLIENT_ID 129
#define ERR_CLIENT_AREA_FULL 131
#define ERR_MESSAGE_TOO_LONG 141
#define ERR_MESSAGE_NOT_SENT 159
#define ERR_COMMAND_NOT_SUPPORTED 143

typedef struct { uint8_t b[UDS_FRAME]; int len; } uframe_t;
typedef struct { int used, pass; uframe_t q[UDS_QUEUE]; int head, count; } uclient_t;

typedef struct {
    uint8_t sa;
    const char *serial, *hardware, *software, *upgrade, *system, *vin;
    uint32_t size;                 /* memory image: addresses 0 .. size-1 */
    uint8_t *mem;
    int programming, loading;      /* session 02 entered; a download is open */
    uint32_t at, left;             /* next address and bytes still expected by the download */
    uint8_t seq;                   /* next block sequence counter */
} uecu_t;

static uecu_t uecus[] = {
    { 0x00, "SN100001", "ENG-1000", "ENG 1.0.2", "ENG-UPG-7", "ENG-SYS-3", "1XKYD49X8NJ401736", 0x1000000 },
    { 0x01, "MCM-0042117", "MCM21T-HW01", "MCM21T-SW 12.4", "MCM-UPG-2", "MCM-SYS-21", "1XKYD49X8NJ401736", 0x400000 },
    { 0x3D, "ACM-0077310", "ACM21T-HW02", "ACM21T-SW 8.1", "ACM-UPG-1", "ACM-SYS-21", "1XKYD49X8NJ401736", 0x200000 },
};
#define N_UECUS ((int)(sizeof uecus / sizeof uecus[0]))

static uclient_t uclients[UDS_CLIENTS];
static pthread_mutex_t ulock = PTHREAD_MUTEX_INITIALIZER;

static uclient_t *find(short id)
{
    int i = id - UDS_FIRST_ID;
    return i >= 0 && i < UDS_CLIENTS && uclients[i].used ? &uclients[i] : NULL;
}

int uds_owns(short client) { return client >= UDS_FIRST_ID && client < UDS_FIRST_ID + UDS_CLIENTS; }

static uint8_t *memory(uecu_t *e)
{
    if (e->mem == NULL && (e->mem = malloc(e->size)) != NULL) memset(e->mem, 0xFF, e->size);
    return e->mem;
}

/* Queues one reply of ECU e for every client that lets frames pass. */
static void reply(uecu_t *e, const uint8_t *uds, int len)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    uint32_t ts = (uint32_t)(t.tv_sec * 1000u + t.tv_nsec / 1000000);
    for (int c = 0; c < UDS_CLIENTS; c++) {
        uclient_t *cl = &uclients[c];
        if (!cl->used || !cl->pass) continue;
        if (cl->count == UDS_QUEUE) { cl->head = (cl->head + 1) % UDS_QUEUE; cl->count--; }
        uframe_t *f = &cl->q[(cl->head + cl->count) % UDS_QUEUE];
        uint8_t *b = f->b;
        b[0] = ts >> 24; b[1] = ts >> 16; b[2] = ts >> 8; b[3] = ts;
        b[4] = 0x00; b[5] = 0x01; b[6] = 0x18; b[7] = 0xDA; b[8] = 0xF1; b[9] = e->sa; b[10] = 0x00;
        memcpy(b + 11, uds, len);
        f->len = 11 + len;
        cl->count++;
    }
}

static void refuse(uecu_t *e, uint8_t sid, uint8_t nrc)
{
    uint8_t r[3] = { 0x7F, sid, nrc };
    reply(e, r, 3);
}

static uint32_t be32(const uint8_t *p) { return (uint32_t)p[0] << 24 | p[1] << 16 | p[2] << 8 | p[3]; }

/* A 4-byte address and 4-byte size (format 0x44) naming a non-empty span inside the memory. */
static int span(uecu_t *e, const uint8_t *p, uint32_t *addr, uint32_t *size)
{
    *addr = be32(p); *size = be32(p + 4);
    return *size > 0 && *addr < e->size && *size <= e->size - *addr;
}

static const char *did_text(uecu_t *e, int did)
{
    switch (did) {
    case 0xF18C: return e->serial;
    case 0xF100: return e->hardware;
    case 0xF195: return e->software;
    case 0xF116: return e->upgrade;
    case 0xF126: return e->system;
    case 0xF1A0: return e->vin;
    }
    return NULL;
}

/* How ECU e answers one UDS request. */
static void answer(uecu_t *e, const uint8_t *d, int n)
{
    uint8_t r[2 + UDS_BLOCK];
    uint32_t addr, size;
    switch (d[0]) {
    case 0x10:                                       /* session control: 01 default, 02 programming */
        if (n != 2) { refuse(e, 0x10, 0x13); return; }
        if (d[1] != 0x01 && d[1] != 0x02) { refuse(e, 0x10, 0x12); return; }
        e->programming = d[1] == 0x02; e->loading = 0;   /* a new session drops an open download */
        r[0] = 0x50; r[1] = d[1]; reply(e, r, 2); return;
    case 0x11:                                       /* hard reset */
        if (n != 2) { refuse(e, 0x11, 0x13); return; }
        if (d[1] != 0x01) { refuse(e, 0x11, 0x12); return; }
        e->programming = 0; e->loading = 0;
        r[0] = 0x51; r[1] = 0x01; reply(e, r, 2); return;
    case 0x22: {                                     /* read identity DID */
        if (n != 3) { refuse(e, 0x22, 0x13); return; }
        const char *s = did_text(e, d[1] << 8 | d[2]);
        if (s == NULL) { refuse(e, 0x22, 0x31); return; }
        int len = (int)strlen(s);
        r[0] = 0x62; r[1] = d[1]; r[2] = d[2]; memcpy(r + 3, s, len);
        reply(e, r, 3 + len); return; }
    case 0x23:                                       /* read memory by address */
        if (n != 10) { refuse(e, 0x23, 0x13); return; }
        if (d[1] != 0x44 || !span(e, d + 2, &addr, &size) || size > UDS_BLOCK) { refuse(e, 0x23, 0x31); return; }
        if (memory(e) == NULL) { refuse(e, 0x23, 0x22); return; }
        r[0] = 0x63; memcpy(r + 1, e->mem + addr, size);
        reply(e, r, 1 + (int)size); return;
    case 0x34:                                       /* request download */
        if (n != 11) { refuse(e, 0x34, 0x13); return; }
        if (!e->programming || e->loading) { refuse(e, 0x34, 0x22); return; }
        if (d[1] != 0x00 || d[2] != 0x44 || !span(e, d + 3, &addr, &size)) { refuse(e, 0x34, 0x31); return; }
        if (memory(e) == NULL) { refuse(e, 0x34, 0x22); return; }
        e->loading = 1; e->at = addr; e->left = size; e->seq = 1;
        r[0] = 0x74; r[1] = 0x20; r[2] = (2 + UDS_BLOCK) >> 8; r[3] = (uint8_t)(2 + UDS_BLOCK);
        reply(e, r, 4); return;
    case 0x36:                                       /* transfer data: sequence counter, then bytes */
        if (!e->loading) { refuse(e, 0x36, 0x24); return; }
        if (n < 3 || n - 2 > UDS_BLOCK) { refuse(e, 0x36, 0x13); return; }
        if (d[1] != e->seq) { refuse(e, 0x36, 0x73); return; }
        if ((uint32_t)(n - 2) > e->left) { refuse(e, 0x36, 0x71); return; }
        memcpy(e->mem + e->at, d + 2, n - 2);
        e->at += n - 2; e->left -= n - 2; e->seq++;
        r[0] = 0x76; r[1] = d[1]; reply(e, r, 2); return;
    case 0x37:                                       /* transfer exit: only once every byte came */
        if (n != 1) { refuse(e, 0x37, 0x13); return; }
        if (!e->loading || e->left != 0) { refuse(e, 0x37, 0x24); return; }
        e->loading = 0;
        r[0] = 0x77; reply(e, r, 1); return;
    }
    refuse(e, d[0], 0x11);
}

short uds_connect(const char *protocol)
{
    (void)protocol;
    short id = ERR_CLIENT_AREA_FULL;
    pthread_mutex_lock(&ulock);
    for (int c = 0; c < UDS_CLIENTS; c++)
        if (!uclients[c].used) { memset(&uclients[c], 0, sizeof uclients[c]); uclients[c].used = 1; id = (short)(UDS_FIRST_ID + c); break; }
    pthread_mutex_unlock(&ulock);
    return id;
}

short uds_disconnect(short client)
{
    pthread_mutex_lock(&ulock);
    uclient_t *cl = find(client);
    if (cl != NULL) cl->used = 0;
    pthread_mutex_unlock(&ulock);
    return cl != NULL ? 0 : ERR_INVALID_CLIENT_ID;
}

short uds_command(short command, short client)
{
    pthread_mutex_lock(&ulock);
    uclient_t *cl = find(client);
    short rc = cl == NULL ? ERR_INVALID_CLIENT_ID : command == 3 ? 0 : ERR_COMMAND_NOT_SUPPORTED;
    if (rc == 0) cl->pass = 1;                       /* Set_All_Filters_States_to_Pass */
    pthread_mutex_unlock(&ulock);
    return rc;
}

short uds_send(short client, const uint8_t *msg, short size)
{
    pthread_mutex_lock(&ulock);
    short rc = 0;
    if (find(client) == NULL) rc = ERR_INVALID_CLIENT_ID;
    else if (size < 7) rc = ERR_MESSAGE_NOT_SENT;
    else if (size > 6 + 2 + UDS_BLOCK + 16) rc = ERR_MESSAGE_TOO_LONG;
    else if (msg[1] == 0x18 && msg[2] == 0xDA && msg[4] == 0xF1)
        for (int i = 0; i < N_UECUS; i++)
            if (uecus[i].sa == msg[3]) answer(&uecus[i], msg + 6, size - 6);
    pthread_mutex_unlock(&ulock);
    return rc;
}

short uds_read(short client, uint8_t *buf, short size, short block)
{
    for (int waited = 0;; waited++) {
        pthread_mutex_lock(&ulock);
        uclient_t *cl = find(client);
        if (cl == NULL) { pthread_mutex_unlock(&ulock); return -ERR_INVALID_CLIENT_ID; }
        if (cl->count > 0) {
            uframe_t *f = &cl->q[cl->head];
            short n = (short)f->len;
            if (n > size) { pthread_mutex_unlock(&ulock); return -ERR_MESSAGE_TOO_LONG; }
            memcpy(buf, f->b, n);
            cl->head = (cl->head + 1) % UDS_QUEUE; cl->count--;
            pthread_mutex_unlock(&ulock);
            return n;
        }
        pthread_mutex_unlock(&ulock);
        if (!block || waited >= 200) return 0;
        usleep(5000);
    }
}
