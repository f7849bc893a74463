/*
 * Stand-in for the ECOM driver (ecommlib.dll): every function that ecommlib.cs looks up,
 * over the virtual bus of bus.c. A device search finds two devices; a device opens once at
 * a time. Handles are the device's index plus one.
 */
#include "bus.h"
#include <stdio.h>
#include <string.h>

enum
{
    ECI_NO_ERROR = 0x00, ECI_NO_MORE_DEVICES = 0x80, CAN_NO_RX_MESSAGES = 0x88, CAN_NO_ERROR_MESSAGES = 0x89,
    ERR_COULD_NOT_START_CAN = 0xFF, ERR_SERIAL_NUMBER_NOT_FOUND = 0xFD, ERR_INVALID_HANDLE = 0xF6,
    ERR_ALREADY_OPEN = 0xDF, ERR_INVALID_DEV_SEARCH_HANDLE = 0xDB
};
#define DEVICES 2
#define QUEUE_MAX 4096

typedef struct { uint8_t idh, idl, data[8], options, length; uint32_t timestamp; } SFFMessage;
typedef struct { uint32_t id; uint8_t data[8], options, length; uint32_t timestamp; } EFFMessage;
typedef struct { uint32_t fifo_size; uint8_t code, data; double timestamp; } ErrorMessage;

static const uint32_t serials[DEVICES] = { 50001, 50002 };
static int ports[DEVICES] = { -1, -1 };
static uint32_t codes[DEVICES], masks[DEVICES];
static int search_next = -1;

static int device(uint32_t handle)
{
    return handle >= 1 && handle <= DEVICES && ports[handle - 1] >= 0 ? (int)handle - 1 : -1;
}

static int accept(void *ctx, const bus_frame *f)
{
    int d = (int)(intptr_t)ctx;
    return (f->id & masks[d]) == (codes[d] & masks[d]);
}

/* The 22-byte DeviceInfo: serial number at 0, CAN open flag at 4, device handle at 8. */
static void device_info(int d, uint8_t *info)
{
    uint32_t handle = ports[d] >= 0 ? (uint32_t)d + 1 : 0;
    memset(info, 0, 0x16);
    memcpy(info, &serials[d], 4);
    info[4] = ports[d] >= 0;
    memcpy(info + 8, &handle, 4);
}

EXPORT uint32_t CANOpenFiltered(uint32_t serial, uint8_t baud, uint32_t code, uint32_t mask, uint8_t *error)
{
    for (int d = 0; d < DEVICES; d++)
        if (serials[d] == serial)
        {
            if (ports[d] >= 0)
                return *error = ERR_ALREADY_OPEN, 0;
            if ((baud & 0x7F) > 3 || (ports[d] = bus_open()) < 0)
                return *error = ERR_COULD_NOT_START_CAN, 0;
            codes[d] = code;
            masks[d] = mask;
            *error = ECI_NO_ERROR;
            return (uint32_t)d + 1;
        }
    *error = ERR_SERIAL_NUMBER_NOT_FOUND;
    return 0;
}

EXPORT uint32_t CANOpen(uint32_t serial, uint8_t baud, uint8_t *error)
{
    return CANOpenFiltered(serial, baud, 0, 0, error);
}

EXPORT uint8_t CANSetupDevice(uint32_t handle, uint8_t command, uint8_t property)
{
    (void)command; (void)property;
    return device(handle) < 0 ? ERR_INVALID_HANDLE : ECI_NO_ERROR;
}

static uint8_t transmit(uint32_t handle, uint32_t id, int ext, const uint8_t *data, uint8_t length)
{
    int d = device(handle);
    if (d < 0)
        return ERR_INVALID_HANDLE;
    bus_frame f = { id, (uint8_t)ext, 0, length > 8 ? 8 : length, { 0 } };
    memcpy(f.data, data, f.dlc);
    bus_send(ports[d], &f);
    return ECI_NO_ERROR;
}

EXPORT uint8_t CANTransmitMessage(uint32_t handle, SFFMessage *m)
{
    return transmit(handle, (uint32_t)(m->idh & 7) << 8 | m->idl, 0, m->data, m->length);
}

EXPORT uint8_t CANTransmitMessageEx(uint32_t handle, EFFMessage *m)
{
    return transmit(handle, m->id, 1, m->data, m->length);
}

EXPORT int GetQueueSize(uint32_t handle, int flag)
{
    int d = device(handle);
    if (d < 0)
        return 0;
    switch (flag)
    {
        case 0: return bus_count(ports[d], 1);  /* CAN_GET_EFF_SIZE */
        case 2: return bus_count(ports[d], 0);  /* CAN_GET_SFF_SIZE */
        case 1: case 3: return QUEUE_MAX;
    }
    return 0;
}

EXPORT uint8_t CANReceiveMessage(uint32_t handle, SFFMessage *m)
{
    int d = device(handle);
    bus_frame f;
    if (d < 0)
        return ERR_INVALID_HANDLE;
    if (!bus_take(ports[d], 0, &f, 0, accept, (void *)(intptr_t)d))
        return CAN_NO_RX_MESSAGES;
    memset(m, 0, sizeof *m);
    m->idh = (uint8_t)(f.id >> 8 & 7);
    m->idl = (uint8_t)f.id;
    memcpy(m->data, f.data, 8);
    m->length = f.dlc;
    m->timestamp = bus_millis();
    return ECI_NO_ERROR;
}

EXPORT uint8_t CANReceiveMessageEx(uint32_t handle, EFFMessage *m)
{
    int d = device(handle);
    bus_frame f;
    if (d < 0)
        return ERR_INVALID_HANDLE;
    if (!bus_take(ports[d], 1, &f, 0, accept, (void *)(intptr_t)d))
        return CAN_NO_RX_MESSAGES;
    memset(m, 0, sizeof *m);
    m->id = f.id;
    memcpy(m->data, f.data, 8);
    m->length = f.dlc;
    m->timestamp = bus_millis();
    return ECI_NO_ERROR;
}

EXPORT uint8_t GetErrorMessage(uint32_t handle, ErrorMessage *m)
{
    memset(m, 0, sizeof *m);
    return device(handle) < 0 ? ERR_INVALID_HANDLE : CAN_NO_ERROR_MESSAGES;
}

EXPORT uint8_t GetDeviceInfo(uint32_t handle, uint8_t *info)
{
    int d = device(handle);
    if (d < 0)
        return ERR_INVALID_HANDLE;
    device_info(d, info);
    return ECI_NO_ERROR;
}

EXPORT uint8_t CloseDevice(uint32_t handle)
{
    int d = device(handle);
    if (d < 0)
        return ERR_INVALID_HANDLE;
    bus_close(ports[d]);
    ports[d] = -1;
    return ECI_NO_ERROR;
}

EXPORT uint32_t StartDeviceSearch(uint8_t flag)
{
    (void)flag;
    search_next = 0;
    return 1;
}

EXPORT uint8_t FindNextDevice(uint32_t search, uint8_t *info)
{
    if (search != 1 || search_next < 0)
        return ERR_INVALID_DEV_SEARCH_HANDLE;
    if (search_next >= DEVICES)
        return ECI_NO_MORE_DEVICES;
    device_info(search_next++, info);
    return ECI_NO_ERROR;
}

EXPORT uint8_t CloseDeviceSearch(uint32_t search)
{
    if (search != 1 || search_next < 0)
        return ERR_INVALID_DEV_SEARCH_HANDLE;
    search_next = -1;
    return ECI_NO_ERROR;
}

EXPORT void GetFriendlyErrorMessage(uint8_t error, char *buffer, int size)
{
    const char *text;
    switch (error)
    {
        case ECI_NO_ERROR: text = "No error"; break;
        case ERR_COULD_NOT_START_CAN: text = "Could not start CAN"; break;
        case ERR_SERIAL_NUMBER_NOT_FOUND: text = "Serial number not found"; break;
        case ERR_INVALID_HANDLE: text = "Invalid device handle"; break;
        case ERR_ALREADY_OPEN: text = "Device already open"; break;
        case ERR_INVALID_DEV_SEARCH_HANDLE: text = "Invalid device search handle"; break;
        default: text = "Unknown error"; break;
    }
    snprintf(buffer, (size_t)size, "%s (0x%02X)", text, error);
}
