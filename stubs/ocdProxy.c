/*
 * Stand-in for the ETAS BOA OCI driver (dll-ocdProxy.dll): the ten OCI_ functions that
 * OCDProxy looks up, over the virtual bus of bus.c. Controllers open by the URIs that
 * dll-csiBind lists, once at a time; an Rx queue delivers, from a thread of its own, the
 * frames that pass one of its filters. Handles are indexes plus one.
 */
#include "bus.h"
#include <pthread.h>
#include <stdio.h>
#include <string.h>

#define OCI_SUCCESS 0
#define OCI_ERR_INVALID_PARAM -1
#define OCI_ERR_INVALID_HANDLE -2
#define OCI_ERR_NO_RESOURCE -3
#define OCI_ERR_IN_USE -4
#define OCI_CAN_RX_MESSAGE 1
#define OCI_CAN_MSG_FLAG_EXTENDED 1
#define CONTROLLERS 2
#define FILTERS 16

typedef struct
{
    uint32_t type, reserved;
    union
    {
        struct { int64_t time; uint32_t tag, id; uint16_t flags; uint8_t res, dlc, res1[4], data[8]; } rx;
        struct { uint32_t id; uint16_t flags; uint8_t res, dlc, data[8]; } tx;
        uint8_t size[32];
    } data;
} OCI_CANMessage;

typedef void (*OCI_Callback)(void *user, OCI_CANMessage *msg);
typedef struct { OCI_Callback function; void *user; } OCI_CallbackSingleMsg;
typedef struct { OCI_CallbackSingleMsg on_frame, on_event; uint32_t self_reception; } OCI_CANRxQueueConfiguration;
typedef struct { uint32_t value, mask, tag; } OCI_CANRxFilter;

static const char *uris[CONTROLLERS] = { "ETAS://ES581:1/CAN:1", "ETAS://ES581:1/CAN:2" };

typedef struct
{
    int used, port, running, filter_count;
    OCI_CallbackSingleMsg on_frame;
    OCI_CANRxFilter filters[FILTERS];
    pthread_t thread;
    pthread_mutex_t lock;
} controller;

static controller controllers[CONTROLLERS];

/* Controllers, Tx queues and Rx queues: 1-2, 11-12 and 21-22. */
static controller *get(int handle, int base)
{
    int c = handle - base - 1;
    return c >= 0 && c < CONTROLLERS && controllers[c].used ? &controllers[c] : NULL;
}

static int accept(void *ctx, const bus_frame *f)
{
    controller *c = ctx;
    int pass = 0;
    pthread_mutex_lock(&c->lock);
    for (int i = 0; i < c->filter_count && !pass; i++)
        pass = (f->id & c->filters[i].mask) == (c->filters[i].value & c->filters[i].mask);
    pthread_mutex_unlock(&c->lock);
    return pass;
}

static void *receive(void *arg)
{
    controller *c = arg;
    bus_frame f;
    while (c->running)
        if (bus_take(c->port, -1, &f, 10, accept, c))
        {
            OCI_CANMessage m;
            memset(&m, 0, sizeof m);
            m.type = OCI_CAN_RX_MESSAGE;
            m.data.rx.time = bus_millis();
            m.data.rx.id = f.id;
            m.data.rx.flags = f.ext ? OCI_CAN_MSG_FLAG_EXTENDED : 0;
            m.data.rx.dlc = f.dlc;
            memcpy(m.data.rx.data, f.data, 8);
            c->on_frame.function(c->on_frame.user, &m);
        }
    return NULL;
}

EXPORT int OCI_CreateCANControllerVersion(const char *uri, const void *version, int *handle)
{
    (void)version;
    for (int i = 0; i < CONTROLLERS; i++)
        if (strcmp(uri, uris[i]) == 0)
        {
            if (controllers[i].used)
                return OCI_ERR_IN_USE;
            if ((controllers[i].port = bus_open()) < 0)
                return OCI_ERR_NO_RESOURCE;
            controllers[i].used = 1;
            controllers[i].filter_count = 0;
            pthread_mutex_init(&controllers[i].lock, NULL);
            *handle = i + 1;
            return OCI_SUCCESS;
        }
    return OCI_ERR_INVALID_PARAM;
}

EXPORT int OCI_OpenCANController(int handle, const void *configuration, const void *properties)
{
    (void)configuration; (void)properties;
    return get(handle, 0) ? OCI_SUCCESS : OCI_ERR_INVALID_HANDLE;
}

EXPORT int OCI_CreateCANTxQueue(int handle, const void *configuration, int *queue)
{
    (void)configuration;
    if (!get(handle, 0))
        return OCI_ERR_INVALID_HANDLE;
    *queue = handle + 10;
    return OCI_SUCCESS;
}

EXPORT int OCI_WriteCANData(int queue, int64_t timeout, const OCI_CANMessage *messages, uint32_t count, uint32_t *remaining)
{
    (void)timeout;
    controller *c = get(queue, 10);
    if (c == NULL)
        return OCI_ERR_INVALID_HANDLE;
    for (uint32_t i = 0; i < count; i++)
    {
        bus_frame f = { messages[i].data.tx.id, (messages[i].data.tx.flags & OCI_CAN_MSG_FLAG_EXTENDED) != 0, 0,
                        messages[i].data.tx.dlc > 8 ? 8 : messages[i].data.tx.dlc, { 0 } };
        memcpy(f.data, messages[i].data.tx.data, f.dlc);
        bus_send(c->port, &f);
    }
    *remaining = 0;
    return OCI_SUCCESS;
}

EXPORT int OCI_CreateCANRxQueue(int handle, const OCI_CANRxQueueConfiguration *configuration, int *queue)
{
    controller *c = get(handle, 0);
    if (c == NULL)
        return OCI_ERR_INVALID_HANDLE;
    if (c->running || configuration->on_frame.function == NULL)
        return OCI_ERR_INVALID_PARAM;
    c->on_frame = configuration->on_frame;
    c->running = 1;
    pthread_create(&c->thread, NULL, receive, c);
    *queue = handle + 20;
    return OCI_SUCCESS;
}

EXPORT int OCI_AddCANFrameFilter(int queue, const OCI_CANRxFilter *filters, uint32_t count)
{
    controller *c = get(queue, 20);
    if (c == NULL)
        return OCI_ERR_INVALID_HANDLE;
    pthread_mutex_lock(&c->lock);
    int fits = c->filter_count + (int)count <= FILTERS;
    for (uint32_t i = 0; fits && i < count; i++)
        c->filters[c->filter_count++] = filters[i];
    pthread_mutex_unlock(&c->lock);
    return fits ? OCI_SUCCESS : OCI_ERR_NO_RESOURCE;
}

EXPORT int OCI_RemoveCANFrameFilter(int queue, const OCI_CANRxFilter *filters, uint32_t count)
{
    controller *c = get(queue, 20);
    if (c == NULL)
        return OCI_ERR_INVALID_HANDLE;
    pthread_mutex_lock(&c->lock);
    for (uint32_t i = 0; i < count; i++)
        for (int j = 0; j < c->filter_count; j++)
            if (memcmp(&c->filters[j], &filters[i], sizeof filters[i]) == 0)
            {
                c->filters[j] = c->filters[--c->filter_count];
                break;
            }
    pthread_mutex_unlock(&c->lock);
    return OCI_SUCCESS;
}

EXPORT int OCI_DestroyCANRxQueue(int queue)
{
    controller *c = get(queue, 20);
    if (c == NULL || !c->running)
        return OCI_ERR_INVALID_HANDLE;
    c->running = 0;
    pthread_join(c->thread, NULL);
    return OCI_SUCCESS;
}

EXPORT int OCI_DestroyCANController(int handle)
{
    controller *c = get(handle, 0);
    if (c == NULL)
        return OCI_ERR_INVALID_HANDLE;
    if (c->running)
        OCI_DestroyCANRxQueue(handle + 20);
    bus_close(c->port);
    c->used = 0;
    return OCI_SUCCESS;
}

EXPORT int OCI_GetError(int handle, int code, char *text, uint32_t size)
{
    const char *what;
    switch (code)
    {
        case OCI_ERR_INVALID_PARAM: what = "Invalid parameter"; break;
        case OCI_ERR_INVALID_HANDLE: what = "Invalid handle"; break;
        case OCI_ERR_NO_RESOURCE: what = "No resource left"; break;
        case OCI_ERR_IN_USE: what = "Controller already in use"; break;
        default: what = "Unknown error"; break;
    }
    snprintf(text, size, "%s (handle %d, code %d)", what, handle, code);
    return OCI_SUCCESS;
}
