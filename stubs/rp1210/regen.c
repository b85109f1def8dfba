/*
 * Stand-in, part of the RP1210 stand-in driver STUB1939 (stubs/rp1210/stub1939.c, which calls the
 * two functions below): the simulated engine's (address 00) parked diesel particulate filter
 * regeneration, as the regeneration tool (Diagnostics Views/EngineController.cs) drives it.
 * Everything is computed per request from the time and the cycle's state:
 *  - DPFC1 (PGN 64892): byte 1 bits 1-2 give the active regeneration status, 0 off, 1 active;
 *  - component identification (PGN 65259) of the engine from the setting STUB1939_ENGINE when it
 *    is set (e.g. "VOLVO*D13K500*SN100001*ENGINE*"), so the simulated engine can be a make the tool
 *    supports; otherwise the engine's own table answers;
 *  - diagnostic requests to the engine (ISO 15765-2 single frames on PGN 0xDA00): session control
 *    0x10 (50 xx 00 32 01 F4) and routine control 0x31 of routine 0x0400 (parked regeneration):
 *    01 start -> 71 01 04 00 <option> 00 (7F 31 22 while a cycle runs), 02 stop -> 71 02 04 00
 *    (7F 31 24 when none runs), 03 results -> 7F 31 21 while a cycle runs, 7F 31 24 after a stop,
 *    71 03 04 00 00 00 when none ever ran or the last one completed (a session change clears a
 *    stop's result). A cycle completes by itself after REGEN_SECONDS.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define REGEN_SECONDS 60.0

static double regen_started = -1;   /* start time of the last cycle, -1 before any */
static int regen_stopped;           /* the last cycle was stopped by request */

static int regen_active(double t) { return regen_started >= 0 && !regen_stopped && t < regen_started + REGEN_SECONDS; }

/* Data of one parameter group from an ECU, or -1 when this file does not answer it. */
int regen_build(uint8_t sa, uint32_t pgn, uint8_t *out, double t)
{
    if (sa != 0x00) return -1;
    if (pgn == 64892) { out[0] = 0xFC | regen_active(t); return 8; }
    const char *id = getenv("STUB1939_ENGINE");
    if (pgn == 65259 && id != NULL && *id != 0) {
        int n = (int)strlen(id);
        if (n > 200) n = 200;
        memcpy(out, id, n);
        return n;
    }
    return -1;
}

static int reply(uint8_t *r, const uint8_t *p, int n)
{
    memset(r, 0xAA, 8);
    r[0] = (uint8_t)n;
    memcpy(r + 1, p, n);
    return 1;
}

/* Answers one diagnostic frame sent to address da: fills the 8-byte reply frame and returns 1, or
   returns 0 when the frame is not one this file answers. */
int regen_request(uint8_t da, const uint8_t *d, int len, uint8_t *r, double t)
{
    if (da != 0x00 || len < 3 || (d[0] & 0xF0) != 0 || (d[0] & 0x0F) < 2) return 0;
    int n = d[0] & 0x0F;
    if (n + 1 > len) return 0;
    if (d[1] == 0x10) {
        if (!regen_active(t)) regen_stopped = 0;   /* a session change clears the last routine's result */
        uint8_t p[] = { 0x50, d[2], 0x00, 0x32, 0x01, 0xF4 };
        return reply(r, p, 6);
    }
    if (d[1] != 0x31 || n < 4 || len < 5 || d[3] != 0x04 || d[4] != 0x00) return 0;
    int active = regen_active(t);
    uint8_t nrc = 0;
    switch (d[2]) {
    case 0x01:
        if (active) { nrc = 0x22; break; }
        regen_started = t; regen_stopped = 0;
        { uint8_t p[] = { 0x71, 0x01, 0x04, 0x00, n > 4 ? d[5] : 0, 0x00 }; return reply(r, p, n > 4 ? 6 : 5); }
    case 0x02:
        if (!active) { nrc = 0x24; break; }
        regen_stopped = 1;
        { uint8_t p[] = { 0x71, 0x02, 0x04, 0x00 }; return reply(r, p, 4); }
    case 0x03:
        if (active) { nrc = 0x21; break; }
        if (regen_stopped) { nrc = 0x24; break; }
        { uint8_t p[] = { 0x71, 0x03, 0x04, 0x00, 0x00, 0x00 }; return reply(r, p, 6); }
    default:
        nrc = 0x12;
    }
    uint8_t p[] = { 0x7F, 0x31, nrc };
    return reply(r, p, 3);
}
