/*
 * Stand-in: the virtual CAN bus shared by the stand-in vendor drivers in this folder.
 * Each driver links its own copy, so each driver has one bus in the process: a frame sent on
 * one open port reaches every other open port of that driver, not the sender.
 */
#ifndef BUS_H
#define BUS_H
#include <stdint.h>

#define EXPORT __attribute__((visibility("default")))
#define BUS_PORTS 32

typedef struct
{
    uint32_t id;
    uint8_t ext;   /* 1 for a 29-bit id */
    uint8_t net;   /* network id, for drivers with several networks on a device */
    uint8_t dlc;
    uint8_t data[8];
} bus_frame;

/* Decides whether a port takes a frame; ctx is the driver's own state for the port. */
typedef int (*bus_accept)(void *ctx, const bus_frame *frame);

int bus_open(void);                          /* a new port, or -1 when all are in use */
void bus_close(int port);
void bus_send(int port, const bus_frame *frame);
/* Takes the oldest frame of a kind (-1 any, 0 standard, 1 extended) that accept passes (NULL
 * passes all), dropping the ones it refuses; waits up to timeout_ms. 1 when a frame was taken. */
int bus_take(int port, int kind, bus_frame *frame, int timeout_ms, bus_accept accept, void *ctx);
int bus_count(int port, int kind);
int bus_wait(int port, int timeout_ms);      /* 1 when a frame is waiting */
uint32_t bus_millis(void);

#endif
