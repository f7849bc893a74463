/*
 * Stand-in for the neoVI driver (icsneo40.dll): every function that icsNeoDLL.cs looks up,
 * over the virtual bus of bus.c. Finds two ValueCAN3 devices (networks HS and LS CAN each).
 * Each open is an object of its own on the bus; messages carry their network id.
 */
#include "bus.h"
#include <stdio.h>
#include <string.h>

#define NEODEVICE_VCAN3 0x10
#define SPY_STATUS_XTD_FRAME 0x4
#define SPY_PROTOCOL_CAN 1
#define OBJECTS 16
#define MAX_MESSAGES 20000
#define ERROR_INVALID_OBJECT 1
#define ERROR_BIT_RATE 2

typedef struct { uint32_t type; int handle, clients, serial, max_clients; } NeoDevice;

typedef struct
{
    uint32_t status, status2, time_hw, time_hw2, time_sys, time_sys2;
    uint8_t ts_hw_id, ts_sys_id, network, node, protocol, piece, extra_enabled, header_bytes, data_bytes;
    int16_t description;
    int32_t arb_id;
    uint8_t data[8];
    uint32_t status3, status4;
    void *extra;
    uint8_t misc;
} icsSpyMessage;

static int ports[OBJECTS] = { -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1 };
static int errors[OBJECTS];

static int object(intptr_t h)
{
    return h >= 1 && h <= OBJECTS && ports[h - 1] >= 0 ? (int)h - 1 : -1;
}

static int fail(intptr_t h, int error)
{
    int o = object(h);
    if (o >= 0)
        errors[o] = error;
    return 0;
}

EXPORT int icsneoFindNeoDevices(uint32_t types, NeoDevice *devices, int *count)
{
    int found = 0;
    for (int i = 0; i < 2 && found < *count && (types & NEODEVICE_VCAN3); i++, found++)
    {
        NeoDevice d = { NEODEVICE_VCAN3, i + 1, 0, 70001 + i, 4 };
        devices[found] = d;
    }
    *count = found;
    return 1;
}

EXPORT int icsneoOpenNeoDevice(NeoDevice *device, void **h, uint8_t *networks, int config_read, int sync)
{
    (void)networks; (void)config_read; (void)sync;
    if (device->type != NEODEVICE_VCAN3 || device->handle < 1 || device->handle > 2)
        return 0;
    for (int o = 0; o < OBJECTS; o++)
        if (ports[o] < 0)
        {
            if ((ports[o] = bus_open()) < 0)
                return 0;
            errors[o] = 0;
            *h = (void *)(intptr_t)(o + 1);
            return 1;
        }
    return 0;
}

EXPORT int icsneoSetBitRate(intptr_t h, int bit_rate, int network)
{
    (void)network;
    if (object(h) < 0)
        return 0;
    switch (bit_rate)
    {
        case 20000: case 33333: case 50000: case 62500: case 83333: case 100000:
        case 125000: case 250000: case 500000: case 800000: case 1000000:
            return 1;
    }
    return fail(h, ERROR_BIT_RATE);
}

EXPORT int icsneoClosePort(intptr_t h, int *error_count)
{
    int o = object(h);
    *error_count = 0;
    if (o < 0)
        return 0;
    bus_close(ports[o]);
    ports[o] = -1;
    return 1;
}

EXPORT void icsneoFreeObject(intptr_t h)
{
    (void)h;
}

EXPORT int icsneoTxMessages(intptr_t h, icsSpyMessage *messages, int network, int count)
{
    int o = object(h);
    if (o < 0)
        return 0;
    for (int i = 0; i < count; i++)
    {
        bus_frame f = { (uint32_t)messages[i].arb_id, (messages[i].status & SPY_STATUS_XTD_FRAME) != 0,
                        (uint8_t)network, messages[i].data_bytes > 8 ? 8 : messages[i].data_bytes, { 0 } };
        memcpy(f.data, messages[i].data, f.dlc);
        bus_send(ports[o], &f);
    }
    return 1;
}

EXPORT int icsneoGetMessages(intptr_t h, icsSpyMessage *messages, int *count, int *error_count)
{
    int o = object(h);
    bus_frame f;
    *count = *error_count = 0;
    if (o < 0)
        return fail(h, ERROR_INVALID_OBJECT);
    while (*count < MAX_MESSAGES && bus_take(ports[o], -1, &f, 0, NULL, NULL))
    {
        icsSpyMessage *m = &messages[(*count)++];
        memset(m, 0, sizeof *m);
        m->status = f.ext ? SPY_STATUS_XTD_FRAME : 0;
        m->time_sys = bus_millis();
        m->network = f.net;
        m->protocol = SPY_PROTOCOL_CAN;
        m->arb_id = (int32_t)f.id;
        m->data_bytes = f.dlc;
        memcpy(m->data, f.data, 8);
    }
    return 1;
}

EXPORT int icsneoWaitForRxMessagesWithTimeOut(intptr_t h, unsigned timeout)
{
    int o = object(h);
    if (o < 0)
        return -1;
    return bus_wait(ports[o], (int)timeout);
}

EXPORT int icsneoGetLastAPIError(intptr_t h, int *error)
{
    int o = object(h);
    if (o < 0 || errors[o] == 0)
        return 0;
    *error = errors[o];
    errors[o] = 0;
    return 1;
}

EXPORT int icsneoGetErrorInfo(int error, char *short_text, char *long_text, int *max_short, int *max_long, int *severity, int *restart)
{
    const char *text = error == ERROR_BIT_RATE ? "Bit rate not supported" : error == ERROR_INVALID_OBJECT ? "Invalid object" : "Unknown error";
    snprintf(short_text, (size_t)*max_short, "%s", text);
    snprintf(long_text, (size_t)*max_long, "%s (error %d)", text, error);
    *severity = 0x10;
    *restart = 0;
    return 1;
}
