/* Stand-in: the virtual CAN bus core (see bus.h). */
#include "bus.h"
#include <pthread.h>
#include <string.h>
#include <time.h>

#define BUS_QUEUE 4096

typedef struct
{
    int open;
    int count;
    bus_frame queue[BUS_QUEUE];
} bus_port;

static bus_port ports[BUS_PORTS];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t arrived = PTHREAD_COND_INITIALIZER;

int bus_open(void)
{
    int port = -1;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < BUS_PORTS && port < 0; i++)
        if (!ports[i].open)
        {
            ports[i].open = 1;
            ports[i].count = 0;
            port = i;
        }
    pthread_mutex_unlock(&lock);
    return port;
}

void bus_close(int port)
{
    if (port < 0 || port >= BUS_PORTS)
        return;
    pthread_mutex_lock(&lock);
    ports[port].open = 0;
    ports[port].count = 0;
    pthread_cond_broadcast(&arrived);
    pthread_mutex_unlock(&lock);
}

void bus_send(int port, const bus_frame *frame)
{
    pthread_mutex_lock(&lock);
    for (int i = 0; i < BUS_PORTS; i++)
        if (i != port && ports[i].open && ports[i].count < BUS_QUEUE)
            ports[i].queue[ports[i].count++] = *frame;
    pthread_cond_broadcast(&arrived);
    pthread_mutex_unlock(&lock);
}

static void deadline(struct timespec *ts, int timeout_ms)
{
    clock_gettime(CLOCK_REALTIME, ts);
    ts->tv_sec += timeout_ms / 1000;
    ts->tv_nsec += (long)(timeout_ms % 1000) * 1000000;
    if (ts->tv_nsec >= 1000000000)
    {
        ts->tv_sec++;
        ts->tv_nsec -= 1000000000;
    }
}

static void remove_at(bus_port *p, int i)
{
    memmove(&p->queue[i], &p->queue[i + 1], (size_t)(p->count - i - 1) * sizeof(bus_frame));
    p->count--;
}

int bus_take(int port, int kind, bus_frame *frame, int timeout_ms, bus_accept accept, void *ctx)
{
    struct timespec until;
    deadline(&until, timeout_ms);
    pthread_mutex_lock(&lock);
    for (;;)
    {
        bus_port *p = &ports[port];
        for (int i = 0; p->open && i < p->count; )
        {
            if (kind >= 0 && p->queue[i].ext != kind)
            {
                i++;
                continue;
            }
            bus_frame f = p->queue[i];
            remove_at(p, i);
            if (accept == NULL || accept(ctx, &f))
            {
                *frame = f;
                pthread_mutex_unlock(&lock);
                return 1;
            }
        }
        if (!p->open || timeout_ms <= 0 || pthread_cond_timedwait(&arrived, &lock, &until) != 0)
            break;
    }
    pthread_mutex_unlock(&lock);
    return 0;
}

int bus_count(int port, int kind)
{
    int n = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < ports[port].count; i++)
        if (kind < 0 || ports[port].queue[i].ext == kind)
            n++;
    pthread_mutex_unlock(&lock);
    return n;
}

int bus_wait(int port, int timeout_ms)
{
    struct timespec until;
    deadline(&until, timeout_ms);
    pthread_mutex_lock(&lock);
    while (ports[port].open && ports[port].count == 0)
        if (pthread_cond_timedwait(&arrived, &lock, &until) != 0)
            break;
    int waiting = ports[port].count > 0;
    pthread_mutex_unlock(&lock);
    return waiting;
}

uint32_t bus_millis(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (uint32_t)(ts.tv_sec * 1000 + ts.tv_nsec / 1000000);
}
