/*
 * Stand-in for an RP1210 vehicle adapter and its vendor driver (API name STUB1939, ini files
 * RP121032.ini and STUB1939.ini beside it). There is no hardware: the driver simulates one J1939
 * bus with two ECUs, an engine (address 00) and a transmission (address 03), which answer from
 * their own small tables. Every reply is built when it is asked for: address claim, component,
 * software and vehicle identity, DM1 active and DM2 previously active faults (cleared by DM11 and
 * DM3 requests), a few parameter values that move with time, and the engine's time and date from
 * the machine's clock. Frames use the RP1210 J1939 formats: sent = PGN(3, LSB first),
 * how/priority, SA, DA, data; read = timestamp(4, MSB first), PGN(3), how/priority, SA, DA, data.
 * Built by Diagnostics/Diagnostics.csproj with gcc into the output folder as STUB1939.dll (an
 * ELF shared object under the name Windows would load).
 */
#define _GNU_SOURCE
#include <math.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>
#include <time.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))
/* Clients of the ISO 15765 (UDS) channel are served by uds.c. */
short uds_connect(const char *protocol); int uds_owns(short client); short uds_disconnect(short client);
short uds_send(short client, const uint8_t *msg, short size); short uds_read(short client, uint8_t *buf, short size, short block); short uds_command(short command, short client);

int regen_build(uint8_t sa, uint32_t pgn, uint8_t *out, double t);   /* regen.c */
int regen_request(uint8_t da, const uint8_t *data, int len, uint8_t *reply, double t);

enum {
    ERR_INVALID_CLIENT_ID = 129, ERR_CLIENT_AREA_FULL = 131, ERR_INVALID_DEVICE = 134,
    ERR_INVALID_PROTOCOL = 136, ERR_MESSAGE_TOO_LONG = 141, ERR_COMMAND_NOT_SUPPORTED = 143,
    ERR_MESSAGE_NOT_SENT = 159, ERR_CODE_NOT_FOUND = 154
};

#define MAX_CLIENTS 16
#define QUEUE_LEN 512
#define FRAME_MAX 256

typedef struct { uint8_t bytes[FRAME_MAX]; int len; } frame_t;

typedef struct {
    int used, pass_all;
    frame_t queue[QUEUE_LEN];
    int head, count;
} client_t;

typedef struct { int spn, fmi, oc; } fault_t;

typedef struct {
    uint8_t sa;
    uint64_t name;
    const char *component, *software, *vin;
    fault_t active[4]; int n_active;
    fault_t previous[4]; int n_previous;
    const uint32_t *pgns; int n_pgns;          /* parameter groups this ECU answers */
    double next_dm1, next_fast, next_slow;     /* broadcast schedule, seconds */
} ecu_t;

static const uint32_t ENGINE_PGNS[] = { 61444, 65262, 65263, 65253, 65254 };
static const uint32_t TRANS_PGNS[] = { 61445, 65265 };

static ecu_t ecus[] = {
    { 0x00, 0x9000000000100001ULL /* function 0 engine */, "STANDIN*ENG-1000*SN100001*ENGINE*", "ENG 1.0.2*",
      "1XKYD49X8NJ401736*", { { 110, 0, 3 }, { 100, 1, 1 } }, 2, { { 94, 18, 5 } }, 1, ENGINE_PGNS, 5, 0, 0, 0 },
    { 0x03, 0x9000030000100002ULL /* function 3 transmission */, "STANDIN*TRN-200*SN300002*TRANS*", "TRN 2.1*",
      "1XKYD49X8NJ401736*", { { 191, 2, 2 } }, 1, { { 177, 0, 1 } }, 1, TRANS_PGNS, 2, 0, 0, 0 },
};
#define N_ECUS ((int)(sizeof ecus / sizeof ecus[0]))

static client_t clients[MAX_CLIENTS];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static struct timespec t0;
static int started;

static double now_s(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    if (!started) { t0 = t; started = 1; }
    return (t.tv_sec - t0.tv_sec) + (t.tv_nsec - t0.tv_nsec) / 1e9;
}

/* Puts one frame on the bus: every connected client that lets frames pass gets it, except the
   client that sent it (no echo). */
static void deliver(int from_client, uint32_t pgn, int prio, uint8_t sa, uint8_t da, const uint8_t *data, int len)
{
    if (len > FRAME_MAX - 10) len = FRAME_MAX - 10;
    uint32_t ts = (uint32_t)(now_s() * 1000.0);  /* TimeStampWeight=1000 us */
    for (int c = 0; c < MAX_CLIENTS; c++) {
        client_t *cl = &clients[c];
        if (!cl->used || !cl->pass_all || c == from_client) continue;
        if (cl->count == QUEUE_LEN) { cl->head = (cl->head + 1) % QUEUE_LEN; cl->count--; }
        frame_t *f = &cl->queue[(cl->head + cl->count) % QUEUE_LEN];
        uint8_t *b = f->bytes;
        b[0] = ts >> 24; b[1] = ts >> 16; b[2] = ts >> 8; b[3] = ts;
        b[4] = pgn; b[5] = pgn >> 8; b[6] = pgn >> 16;
        b[7] = prio & 7; b[8] = sa; b[9] = da;
        memcpy(b + 10, data, len);
        f->len = 10 + len;
        cl->count++;
    }
}

static int put_text(uint8_t *out, const char *s) { int n = (int)strlen(s); memcpy(out, s, n); return n; }

static int put_faults(uint8_t *out, const fault_t *list, int n)
{
    out[0] = n > 0 ? 0x04 : 0x00;   /* amber warning lamp on while there are faults */
    out[1] = 0xFF;
    if (n == 0) { memset(out + 2, 0, 4); out[6] = out[7] = 0xFF; return 8; }
    for (int i = 0; i < n; i++) {
        uint8_t *r = out + 2 + 4 * i;
        r[0] = list[i].spn; r[1] = list[i].spn >> 8;
        r[2] = ((list[i].spn >> 16) & 7) << 5 | (list[i].fmi & 0x1F);
        r[3] = list[i].oc & 0x7F;
    }
    return n == 1 ? 8 : 2 + 4 * n;  /* a single record is padded to 8 bytes */
}

/* Builds the data of one parameter group for this ECU, from its table and the time.
   Returns the length, or -1 when the ECU does not have that group. */
static int build(ecu_t *e, uint32_t pgn, uint8_t *out)
{
    double t = now_s();
    memset(out, 0xFF, 8);
    int r = regen_build(e->sa, pgn, out, t); if (r >= 0) return r;
    switch (pgn) {
    case 60928: for (int i = 0; i < 8; i++) out[i] = (uint8_t)(e->name >> (8 * i)); return 8;
    case 65259: return put_text(out, e->component);
    case 65242: out[0] = 1; return 1 + put_text(out + 1, e->software);
    case 65260: return put_text(out, e->vin);
    case 65226: return put_faults(out, e->active, e->n_active);
    case 65227: return put_faults(out, e->previous, e->n_previous);
    }
    int have = 0;
    for (int i = 0; i < e->n_pgns; i++) if (e->pgns[i] == pgn) have = 1;
    if (!have) return -1;
    switch (pgn) {
    case 61444: {                                  /* EEC1: torque, engine speed */
        unsigned rpm = (unsigned)((700.0 + 50.0 * sin(t / 3.0)) / 0.125);
        out[2] = 125 + 20; out[3] = rpm; out[4] = rpm >> 8; out[5] = e->sa;
        return 8; }
    case 65262: {                                  /* ET1: coolant, fuel, oil temperatures */
        out[0] = 40 + 88 + (int)(4 * sin(t / 20.0)); out[1] = 40 + 45;
        unsigned oil = (unsigned)((95.0 + 273.0) / 0.03125); out[2] = oil; out[3] = oil >> 8;
        return 8; }
    case 65263: out[3] = (uint8_t)(320 / 4); return 8;   /* oil pressure 320 kPa */
    case 65253: {                                  /* engine hours, 0.05 h per bit */
        uint32_t h = (uint32_t)((12345.6 + t / 3600.0) / 0.05);
        out[0] = h; out[1] = h >> 8; out[2] = h >> 16; out[3] = h >> 24; memset(out + 4, 0, 4);
        return 8; }
    case 65254: {                                  /* time/date from the machine's clock (UTC) */
        time_t now = time(NULL); struct tm u; gmtime_r(&now, &u);
        out[0] = (uint8_t)(u.tm_sec * 4); out[1] = (uint8_t)u.tm_min; out[2] = (uint8_t)u.tm_hour;
        out[3] = (uint8_t)(u.tm_mon + 1); out[4] = (uint8_t)(u.tm_mday * 4); out[5] = (uint8_t)(u.tm_year + 1900 - 1985);
        return 8; }
    case 61445: out[0] = 125 + 1; out[3] = 125 + 1; return 8;   /* ETC2: gear 1 */
    case 65265: out[0] = 0xF7; out[1] = 0; out[2] = 0; return 8;   /* CCVS: parked (brake set), 0 km/h */
    }
    return -1;
}

static void acknowledge(ecu_t *e, int control, uint32_t pgn, uint8_t requester)
{
    uint8_t d[8] = { (uint8_t)control, 0xFF, 0xFF, 0xFF, requester, (uint8_t)pgn, (uint8_t)(pgn >> 8), (uint8_t)(pgn >> 16) };
    deliver(-1, 59392, 6, e->sa, 0xFF, d, 8);
}

/* How an ECU answers a request (PGN 59904) for one parameter group. */
static void answer(ecu_t *e, uint32_t pgn, uint8_t requester, int global)
{
    uint8_t out[FRAME_MAX];
    if (pgn == 65235) { e->n_active = 0; acknowledge(e, 0, pgn, requester); return; }    /* DM11 */
    if (pgn == 65228) { e->n_previous = 0; acknowledge(e, 0, pgn, requester); return; }  /* DM3 */
    int n = build(e, pgn, out);
    if (n < 0) { if (!global) acknowledge(e, 1, pgn, requester); return; }
    deliver(-1, pgn, pgn == 60928 || pgn == 65226 || pgn == 65227 ? 6 : 7, e->sa,
            pgn < 0xF000 && pgn != 60928 ? requester : 0xFF, out, n);
}

/* Periodic broadcasts, sent when a client reads: DM1 each second, EEC1/ETC2 every 100 ms and
   the slower groups each second. */
static void broadcast(void)
{
    double t = now_s();
    uint8_t out[FRAME_MAX];
    for (int i = 0; i < N_ECUS; i++) {
        ecu_t *e = &ecus[i];
        if (t >= e->next_dm1) { e->next_dm1 = t + 1.0; deliver(-1, 65226, 6, e->sa, 0xFF, out, build(e, 65226, out)); }
        if (t >= e->next_fast) { e->next_fast = t + 0.1; deliver(-1, e->pgns[0], 3, e->sa, 0xFF, out, build(e, e->pgns[0], out)); }
        if (t >= e->next_slow) {
            e->next_slow = t + 1.0;
            for (int k = 1; k < e->n_pgns; k++) if (e->pgns[k] != 65253) deliver(-1, e->pgns[k], 6, e->sa, 0xFF, out, build(e, e->pgns[k], out));
        }
    }
}

static int valid(short id) { return id >= 0 && id < MAX_CLIENTS && clients[id].used; }

EXPORT short RP1210_ClientConnect(void *hwnd, short device, const char *protocol, int32_t tx, int32_t rx, short packetizing)
{
    (void)hwnd; (void)tx; (void)rx; (void)packetizing;
    if (device != 1) return ERR_INVALID_DEVICE;
    if (protocol != NULL && strncasecmp(protocol, "ISO15765", 8) == 0) return uds_connect(protocol);
    if (protocol == NULL || strncasecmp(protocol, "J1939", 5) != 0) return ERR_INVALID_PROTOCOL;
    const char *ch = strcasestr(protocol, "Channel=");
    if (ch != NULL && ch[8] != '1') return ERR_INVALID_PROTOCOL;   /* one J1939 channel only */
    pthread_mutex_lock(&lock);
    now_s();
    short id = ERR_CLIENT_AREA_FULL;
    for (short c = 0; c < MAX_CLIENTS; c++)
        if (!clients[c].used) { memset(&clients[c], 0, sizeof clients[c]); clients[c].used = 1; id = c; break; }
    pthread_mutex_unlock(&lock);
    return id;
}

EXPORT short RP1210_ClientDisconnect(short client)
{
    if (uds_owns(client)) return uds_disconnect(client);
    pthread_mutex_lock(&lock);
    short rc = valid(client) ? 0 : ERR_INVALID_CLIENT_ID;
    if (rc == 0) clients[client].used = 0;
    pthread_mutex_unlock(&lock);
    return rc;
}

EXPORT short RP1210_SendMessage(short client, const uint8_t *msg, short size, short notify, short block)
{
    (void)notify; (void)block;
    if (uds_owns(client)) return uds_send(client, msg, size);
    pthread_mutex_lock(&lock);
    short rc = 0;
    if (!valid(client)) rc = ERR_INVALID_CLIENT_ID;
    else if (size < 6) rc = ERR_MESSAGE_NOT_SENT;
    else if (size > 6 + 1785) rc = ERR_MESSAGE_TOO_LONG;
    else {
        uint32_t pgn = msg[0] | msg[1] << 8 | (msg[2] & 3) << 16;
        uint8_t sa = msg[4], da = msg[5];
        const uint8_t *data = msg + 6;
        int len = size - 6;
        deliver(client, pgn, msg[3] & 7, sa, da, data, len);
        if (pgn == 59904 && len >= 3) {
            uint32_t want = data[0] | data[1] << 8 | (data[2] & 3) << 16;
            for (int i = 0; i < N_ECUS; i++)
                if (da == 0xFF || da == ecus[i].sa) answer(&ecus[i], want, sa, da == 0xFF);
        }
        uint8_t reply[8]; if (pgn == 0xDA00 && regen_request(da, data, len, reply, now_s())) deliver(-1, pgn, 6, da, sa, reply, 8);
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

EXPORT short RP1210_ReadMessage(short client, uint8_t *buf, short size, short block)
{
    if (uds_owns(client)) return uds_read(client, buf, size, block);
    for (int waited = 0;; waited++) {
        pthread_mutex_lock(&lock);
        if (!valid(client)) { pthread_mutex_unlock(&lock); return -ERR_INVALID_CLIENT_ID; }
        broadcast();
        client_t *cl = &clients[client];
        if (cl->count > 0) {
            frame_t *f = &cl->queue[cl->head];
            short n = (short)f->len;
            if (n > size) { pthread_mutex_unlock(&lock); return -ERR_MESSAGE_TOO_LONG; }
            memcpy(buf, f->bytes, n);
            cl->head = (cl->head + 1) % QUEUE_LEN; cl->count--;
            pthread_mutex_unlock(&lock);
            return n;
        }
        pthread_mutex_unlock(&lock);
        if (!block || waited >= 200) return 0;
        usleep(5000);
    }
}

EXPORT short RP1210_SendCommand(short command, short client, uint8_t *data, short size)
{
    if (uds_owns(client)) return uds_command(command, client);
    (void)data; (void)size;
    pthread_mutex_lock(&lock);
    short rc = !valid(client) ? ERR_INVALID_CLIENT_ID : command == 3 ? 0 : ERR_COMMAND_NOT_SUPPORTED;
    if (command == 3 && rc == 0) clients[client].pass_all = 1;   /* Set_All_Filters_States_to_Pass */
    pthread_mutex_unlock(&lock);
    return rc;
}

EXPORT void RP1210_ReadVersion(char *dll_major, char *dll_minor, char *api_major, char *api_minor)
{
    strcpy(dll_major, "1"); strcpy(dll_minor, "0"); strcpy(api_major, "3"); strcpy(api_minor, "0");
}

EXPORT short RP1210_ReadDetailedVersion(short client, char *api_version, char *dll_version, char *fw_version)
{
    if (!valid(client)) return ERR_INVALID_CLIENT_ID;
    strcpy(api_version, "3.0"); strcpy(dll_version, "1.0.0"); strcpy(fw_version, "0.0.0");
    return 0;
}

EXPORT short RP1210_GetHardwareStatus(short client, uint8_t *info, short size, short block)
{
    (void)block;
    if (!valid(client)) return ERR_INVALID_CLIENT_ID;
    memset(info, 0, size);
    if (size > 0) info[0] = 0x01;   /* hardware device detected */
    if (size > 2) info[2] = 0x01;   /* J1939 bus active */
    return 0;
}

EXPORT short RP1210_GetErrorMsg(short code, char *text)
{
    const char *s = NULL;
    switch (code) {
    case ERR_INVALID_CLIENT_ID: s = "ERR_INVALID_CLIENT_ID"; break;
    case ERR_CLIENT_AREA_FULL: s = "ERR_CLIENT_AREA_FULL"; break;
    case ERR_INVALID_DEVICE: s = "ERR_INVALID_DEVICE"; break;
    case ERR_INVALID_PROTOCOL: s = "ERR_INVALID_PROTOCOL"; break;
    case ERR_MESSAGE_TOO_LONG: s = "ERR_MESSAGE_TOO_LONG"; break;
    case ERR_COMMAND_NOT_SUPPORTED: s = "ERR_COMMAND_NOT_SUPPORTED"; break;
    case ERR_MESSAGE_NOT_SENT: s = "ERR_MESSAGE_NOT_SENT"; break;
    }
    if (s == NULL) { text[0] = 0; return ERR_CODE_NOT_FOUND; }
    strcpy(text, s);
    return 0;
}
