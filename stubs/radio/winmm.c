/*
 * Stand-in for the waveOut calls of winmm.dll that NAudio's WaveOutEvent makes, so the scanner's
 * sound output runs on Linux. Each buffer written is taken at playback pace (the format's bytes
 * per second) and then marked done; the event handed to waveOutOpen is never signalled, and
 * WaveOutEvent finds the done buffers when it polls after each latency period. When the
 * environment setting WINMM_STUB_OUTPUT names a file at waveOutOpen, every buffer played is
 * appended to it as the raw samples given.
 */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <time.h>

enum { WHDR_DONE = 1, WHDR_PREPARED = 2, WHDR_INQUEUE = 0x10, WAVERR_STILLPLAYING = 33, WAVERR_UNPREPARED = 34 };

typedef struct wavehdr {
    char *data;
    uint32_t length, recorded;
    uintptr_t user;
    uint32_t flags, loops;
    struct wavehdr *next;
    uintptr_t reserved;
} WAVEHDR;

typedef struct {
    uint16_t tag, channels;
    uint32_t sample_rate, bytes_per_second;
    uint16_t block_align, bits, extra;
} WAVEFORMATEX;

typedef struct {
    pthread_mutex_t lock;
    pthread_cond_t wake;
    pthread_t thread;
    WAVEHDR *head, *tail;
    struct timespec end;
    uint32_t bytes_per_second;
    int closing;
    FILE *output;
} device;

static void later(struct timespec *time, long long ns)
{
    ns += time->tv_nsec;
    time->tv_sec += ns / 1000000000LL;
    time->tv_nsec = ns % 1000000000LL;
}

static void *play(void *arg)
{
    device *dev = arg;
    pthread_mutex_lock(&dev->lock);
    while (!dev->closing) {
        WAVEHDR *header = dev->head;
        if (!header) {
            pthread_cond_wait(&dev->wake, &dev->lock);
            continue;
        }
        /* The buffer plays after the audio queued before it, or from now when nothing was. */
        struct timespec now;
        clock_gettime(CLOCK_REALTIME, &now);
        if (now.tv_sec > dev->end.tv_sec || (now.tv_sec == dev->end.tv_sec && now.tv_nsec > dev->end.tv_nsec))
            dev->end = now;
        later(&dev->end, header->length * 1000000000LL / dev->bytes_per_second);
        while (!dev->closing && dev->head == header && pthread_cond_timedwait(&dev->wake, &dev->lock, &dev->end) != ETIMEDOUT) {
        }
        if (dev->closing || dev->head != header)
            continue;
        if (dev->output)
            fwrite(header->data, 1, header->length, dev->output);
        dev->head = header->next;
        if (!dev->head)
            dev->tail = NULL;
        header->flags = (header->flags & ~WHDR_INQUEUE) | WHDR_DONE;
    }
    pthread_mutex_unlock(&dev->lock);
    return NULL;
}

uint32_t waveOutOpen(device **out, uintptr_t device_id, const WAVEFORMATEX *format, uintptr_t callback, uintptr_t instance, uint32_t flags)
{
    (void)device_id; (void)callback; (void)instance; (void)flags;
    device *dev = calloc(1, sizeof *dev);
    pthread_mutex_init(&dev->lock, NULL);
    pthread_cond_init(&dev->wake, NULL);
    dev->bytes_per_second = format->bytes_per_second ? format->bytes_per_second : 1;
    const char *path = getenv("WINMM_STUB_OUTPUT");
    if (path && *path)
        dev->output = fopen(path, "ab");
    pthread_create(&dev->thread, NULL, play, dev);
    *out = dev;
    return 0;
}

uint32_t waveOutPrepareHeader(device *dev, WAVEHDR *header, uint32_t size)
{
    (void)dev; (void)size;
    header->flags |= WHDR_PREPARED;
    return 0;
}

uint32_t waveOutUnprepareHeader(device *dev, WAVEHDR *header, uint32_t size)
{
    (void)size;
    pthread_mutex_lock(&dev->lock);
    int queued = header->flags & WHDR_INQUEUE;
    if (!queued)
        header->flags &= ~WHDR_PREPARED;
    pthread_mutex_unlock(&dev->lock);
    return queued ? WAVERR_STILLPLAYING : 0;
}

uint32_t waveOutWrite(device *dev, WAVEHDR *header, uint32_t size)
{
    (void)size;
    if (!(header->flags & WHDR_PREPARED))
        return WAVERR_UNPREPARED;
    pthread_mutex_lock(&dev->lock);
    header->flags = (header->flags & ~WHDR_DONE) | WHDR_INQUEUE;
    header->next = NULL;
    if (dev->tail)
        dev->tail->next = header;
    else
        dev->head = header;
    dev->tail = header;
    pthread_cond_signal(&dev->wake);
    pthread_mutex_unlock(&dev->lock);
    return 0;
}

/* Stops playback and hands every queued buffer back as done. */
uint32_t waveOutReset(device *dev)
{
    pthread_mutex_lock(&dev->lock);
    for (WAVEHDR *header = dev->head; header; header = header->next)
        header->flags = (header->flags & ~WHDR_INQUEUE) | WHDR_DONE;
    dev->head = dev->tail = NULL;
    pthread_cond_signal(&dev->wake);
    pthread_mutex_unlock(&dev->lock);
    return 0;
}

uint32_t waveOutClose(device *dev)
{
    pthread_mutex_lock(&dev->lock);
    dev->closing = 1;
    dev->head = dev->tail = NULL;
    pthread_cond_signal(&dev->wake);
    pthread_mutex_unlock(&dev->lock);
    pthread_join(dev->thread, NULL);
    if (dev->output)
        fclose(dev->output);
    pthread_cond_destroy(&dev->wake);
    pthread_mutex_destroy(&dev->lock);
    free(dev);
    return 0;
}
