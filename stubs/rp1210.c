/*
 * Stand-in for an RP1210 vendor DLL (RPSTUB.dll, listed by windows/RPSTUB.ini): the RP1210
 * functions that RP1210.CANChannel calls, over the virtual bus of bus.c. Devices 1 and 2
 * connect with "CAN" or "CAN:Baud=125|250|500|1000|Auto", one client a device. CAN messages
 * go in and out in RP1210's byte layout; the CAN filter commands are applied to what is read.
 */
#include "bus.h"
#include <stdio.h>
#include <string.h>

enum
{
    ERR_INVALID_CLIENT_ID = 129, ERR_INVALID_DEVICE = 134, ERR_DEVICE_IN_USE = 135, ERR_INVALID_PROTOCOL = 136,
    ERR_MESSAGE_TOO_LONG = 141, ERR_COMMAND_NOT_SUPPORTED = 143, ERR_INVALID_COMMAND = 144,
    ERR_CODE_NOT_FOUND = 154, ERR_MAX_FILTERS_EXCEEDED = 161, ERR_CAN_BAUD_SET_NONSTANDARD = 454
};
enum { SetAllFilterStatesToPass = 3, SetMessageFilteringForCAN = 5, SetAllFilterStatesToDiscard = 17 };
#define DEVICES 2
#define FILTERS 16

typedef struct { uint8_t type; uint32_t mask, header; } can_filter;

typedef struct
{
    int port, pass_all, filter_count;
    can_filter filters[FILTERS];
} client;

static client clients[DEVICES] = { { -1, 0, 0, { { 0 } } }, { -1, 0, 0, { { 0 } } } };

static client *get(int16_t id)
{
    return id >= 0 && id < DEVICES && clients[id].port >= 0 ? &clients[id] : NULL;
}

static uint32_t big_endian(const uint8_t *p, int length)
{
    uint32_t v = 0;
    for (int i = 0; i < length; i++)
        v = v << 8 | p[i];
    return v;
}

static int accept(void *ctx, const bus_frame *f)
{
    client *c = ctx;
    int pass = c->pass_all;
    for (int i = 0; i < c->filter_count && !pass; i++)
        pass = c->filters[i].type == f->ext && (f->id & c->filters[i].mask) == (c->filters[i].header & c->filters[i].mask);
    return pass;
}

/* Client ids are the device id less one. */
EXPORT int16_t RP1210_ClientConnect(void *hwnd, int16_t device, const char *protocol, int32_t tx, int32_t rx, int16_t packetizing)
{
    (void)hwnd; (void)tx; (void)rx; (void)packetizing;
    if (device == 3)
        return ERR_INVALID_PROTOCOL;
    if (device < 1 || device > DEVICES)
        return ERR_INVALID_DEVICE;
    if (strncmp(protocol, "CAN", 3) != 0 || (protocol[3] != 0 && strncmp(protocol + 3, ":Baud=", 6) != 0))
        return ERR_INVALID_PROTOCOL;
    const char *baud = protocol[3] ? protocol + 9 : "Auto";
    if (strcmp(baud, "125") && strcmp(baud, "250") && strcmp(baud, "500") && strcmp(baud, "1000") && strcmp(baud, "Auto"))
        return ERR_CAN_BAUD_SET_NONSTANDARD;
    client *c = &clients[device - 1];
    if (c->port >= 0)
        return ERR_DEVICE_IN_USE;
    if ((c->port = bus_open()) < 0)
        return ERR_INVALID_DEVICE;
    c->pass_all = 0;
    c->filter_count = 0;
    return device - 1;
}

EXPORT int16_t RP1210_ClientDisconnect(int16_t id)
{
    client *c = get(id);
    if (c == NULL)
        return ERR_INVALID_CLIENT_ID;
    bus_close(c->port);
    c->port = -1;
    return 0;
}

EXPORT int16_t RP1210_SendMessage(int16_t id, const uint8_t *message, int16_t size, int16_t notify, int16_t block)
{
    (void)notify; (void)block;
    client *c = get(id);
    if (c == NULL)
        return ERR_INVALID_CLIENT_ID;
    int id_length = size > 0 && message[0] ? 4 : 2;
    if (size < 1 + id_length || size > 1 + id_length + 8)
        return ERR_MESSAGE_TOO_LONG;
    bus_frame f = { big_endian(message + 1, id_length), id_length == 4, 0, (uint8_t)(size - 1 - id_length), { 0 } };
    memcpy(f.data, message + 1 + id_length, f.dlc);
    bus_send(c->port, &f);
    return 0;
}

EXPORT int16_t RP1210_ReadMessage(int16_t id, uint8_t *buffer, int16_t size, int16_t block)
{
    client *c = get(id);
    bus_frame f;
    if (c == NULL)
        return -ERR_INVALID_CLIENT_ID;
    if (!bus_take(c->port, -1, &f, block ? 1000 : 0, accept, c))
        return 0;
    int id_length = f.ext ? 4 : 2, length = 5 + id_length + f.dlc;
    if (length > size)
        return -ERR_MESSAGE_TOO_LONG;
    uint32_t time = bus_millis();
    for (int i = 0; i < 4; i++)
        buffer[3 - i] = (uint8_t)(time >> (8 * i));
    buffer[4] = f.ext;
    for (int i = 0; i < id_length; i++)
        buffer[4 + id_length - i] = (uint8_t)(f.id >> (8 * i));
    memcpy(buffer + 5 + id_length, f.data, f.dlc);
    return (int16_t)length;
}

EXPORT int16_t RP1210_SendCommand(int16_t command, int16_t id, const uint8_t *data, int16_t size)
{
    client *c = get(id);
    if (c == NULL)
        return ERR_INVALID_CLIENT_ID;
    switch (command)
    {
        case SetAllFilterStatesToPass:
        case SetAllFilterStatesToDiscard:
            c->pass_all = command == SetAllFilterStatesToPass;
            c->filter_count = 0;
            return 0;
        case SetMessageFilteringForCAN:
            if (size <= 0 || size % 9 != 0)
                return ERR_INVALID_COMMAND;
            if (c->filter_count + size / 9 > FILTERS)
                return ERR_MAX_FILTERS_EXCEEDED;
            for (int i = 0; i < size; i += 9)
            {
                can_filter filter = { data[i], big_endian(data + i + 1, 4), big_endian(data + i + 5, 4) };
                c->filters[c->filter_count++] = filter;
            }
            c->pass_all = 0;
            return 0;
    }
    return ERR_COMMAND_NOT_SUPPORTED;
}

EXPORT int16_t RP1210_GetErrorMsg(int16_t code, char *description)
{
    const char *text;
    switch (code)
    {
        case ERR_INVALID_CLIENT_ID: text = "Invalid client id"; break;
        case ERR_INVALID_DEVICE: text = "Invalid device"; break;
        case ERR_DEVICE_IN_USE: text = "Device in use"; break;
        case ERR_INVALID_PROTOCOL: text = "Protocol not supported by the device"; break;
        case ERR_MESSAGE_TOO_LONG: text = "Message too long"; break;
        case ERR_COMMAND_NOT_SUPPORTED: text = "Command not supported"; break;
        case ERR_INVALID_COMMAND: text = "Invalid command"; break;
        case ERR_MAX_FILTERS_EXCEEDED: text = "Too many filters"; break;
        case ERR_CAN_BAUD_SET_NONSTANDARD: text = "CAN baud rate not supported"; break;
        default: return ERR_CODE_NOT_FOUND;
    }
    snprintf(description, 80, "%s", text);
    return 0;
}
