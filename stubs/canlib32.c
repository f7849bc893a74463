/*
 * Stand-in for the Kvaser CANlib driver (canlib32.dll): the functions DynCanlib looks up,
 * over the virtual bus of bus.c. Two channels of one device; canAccept filters are applied
 * to what canReadWait returns. A channel opens once at a time.
 */
#include "bus.h"
#include <string.h>

enum { canOK = 0, canERR_PARAM = -1, canERR_NOMSG = -2, canERR_NOCHANNELS = -5, canERR_INVHANDLE = -10 };
#define CHANNELS 2
#define HANDLES 16
#define canMSG_EXT 0x0004

typedef struct
{
    int used, channel, port, bitrate;
    uint32_t code[2], mask[2];  /* [0] standard, [1] extended */
} handle;

static handle handles[HANDLES];

static handle *get(int hnd)
{
    return hnd >= 0 && hnd < HANDLES && handles[hnd].used ? &handles[hnd] : NULL;
}

static int accept(void *ctx, const bus_frame *f)
{
    handle *h = ctx;
    return (f->id & h->mask[f->ext]) == (h->code[f->ext] & h->mask[f->ext]);
}

EXPORT void canInitializeLibrary(void) { }

EXPORT int canGetNumberOfChannels(int *count)
{
    *count = CHANNELS;
    return canOK;
}

EXPORT int canGetChannelData(int channel, int item, void *buffer, int size)
{
    if (channel < 0 || channel >= CHANNELS)
        return canERR_PARAM;
    memset(buffer, 0, (size_t)size);
    switch (item)
    {
        case 26: /* canCHANNELDATA_DEVDESCR_ASCII */
            strncpy(buffer, "Stand-in CANlib Device", (size_t)size - 1);
            return canOK;
        case 6: /* canCHANNELDATA_CHAN_NO_ON_CARD */
            *(uint32_t *)buffer = (uint32_t)channel;
            return canOK;
        case 7: /* canCHANNELDATA_CARD_SERIAL_NO */
            *(int64_t *)buffer = 10001;
            return canOK;
    }
    return canERR_PARAM;
}

EXPORT int canOpenChannel(int channel, int flags)
{
    (void)flags;
    if (channel < 0 || channel >= CHANNELS)
        return canERR_PARAM;
    for (int i = 0; i < HANDLES; i++)
        if (handles[i].used && handles[i].channel == channel)
            return canERR_NOCHANNELS;
    for (int i = 0; i < HANDLES; i++)
        if (!handles[i].used)
        {
            memset(&handles[i], 0, sizeof handles[i]);
            handles[i].used = 1;
            handles[i].channel = channel;
            handles[i].port = -1;
            return i;
        }
    return canERR_NOCHANNELS;
}

EXPORT int canSetBusParams(int hnd, int freq, unsigned tseg1, unsigned tseg2, unsigned sjw, unsigned noSamp, unsigned syncmode)
{
    (void)tseg1; (void)tseg2; (void)sjw; (void)noSamp; (void)syncmode;
    handle *h = get(hnd);
    if (h == NULL)
        return canERR_INVHANDLE;
    if (freq == 0 || freq < -9)  /* the predefined canBITRATE_ values are -1 to -9 */
        return canERR_PARAM;
    h->bitrate = freq;
    return canOK;
}

EXPORT int canAccept(int hnd, int envelope, unsigned flag)
{
    handle *h = get(hnd);
    if (h == NULL)
        return canERR_INVHANDLE;
    switch (flag)
    {
        case 3: h->code[0] = (uint32_t)envelope; break;
        case 4: h->mask[0] = (uint32_t)envelope; break;
        case 5: h->code[1] = (uint32_t)envelope; break;
        case 6: h->mask[1] = (uint32_t)envelope; break;
        default: return canERR_PARAM;
    }
    return canOK;
}

EXPORT int canBusOn(int hnd)
{
    handle *h = get(hnd);
    if (h == NULL)
        return canERR_INVHANDLE;
    if (h->bitrate == 0)
        return canERR_PARAM;
    if (h->port < 0)
        h->port = bus_open();
    return h->port < 0 ? canERR_NOCHANNELS : canOK;
}

EXPORT int canBusOff(int hnd)
{
    handle *h = get(hnd);
    if (h == NULL)
        return canERR_INVHANDLE;
    bus_close(h->port);
    h->port = -1;
    return canOK;
}

EXPORT int canClose(int hnd)
{
    handle *h = get(hnd);
    if (h == NULL)
        return canERR_INVHANDLE;
    bus_close(h->port);
    h->used = 0;
    return canOK;
}

EXPORT int canWrite(int hnd, int id, const uint8_t *msg, unsigned dlc, unsigned flag)
{
    handle *h = get(hnd);
    if (h == NULL)
        return canERR_INVHANDLE;
    if (h->port < 0 || dlc > 8)
        return canERR_PARAM;
    bus_frame f = { (uint32_t)id, (flag & canMSG_EXT) != 0, 0, (uint8_t)dlc, { 0 } };
    memcpy(f.data, msg, dlc);
    bus_send(h->port, &f);
    return canOK;
}

EXPORT int canReadWait(int hnd, int *id, uint8_t *msg, unsigned *dlc, unsigned *flag, unsigned *time, unsigned timeout)
{
    handle *h = get(hnd);
    bus_frame f;
    if (h == NULL)
        return canERR_INVHANDLE;
    if (h->port < 0 || !bus_take(h->port, -1, &f, (int)timeout, accept, h))
        return canERR_NOMSG;
    *id = (int)f.id;
    memcpy(msg, f.data, 8);
    *dlc = f.dlc;
    *flag = f.ext ? canMSG_EXT : 0x0002;
    *time = bus_millis();
    return canOK;
}

EXPORT int canIoCtl(int hnd, unsigned func, void *buf, unsigned buflen)
{
    (void)func; (void)buf; (void)buflen;
    return get(hnd) == NULL ? canERR_INVHANDLE : canOK;
}
