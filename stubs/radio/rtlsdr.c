/*
 * Stand-in for librtlsdr, the RTL-SDR USB dongle driver, so RtlSdrMemoryScanner runs without a
 * dongle. It offers one device and answers the calls the scanner makes. Its unsigned 8-bit I/Q
 * is noise plus, when the environment setting RTLSDR_STUB_SIGNAL_HZ names a frequency inside the
 * tuned band, a carrier there FM-modulated (2.5 kHz deviation) by a 1 kHz tone. The setting is
 * read for every buffer, so a transmission can start and stop while the device runs.
 * rtlsdr_read_async hands out buffers paced at the sample rate until rtlsdr_cancel_async.
 */
#include <errno.h>
#include <math.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef void (*rtlsdr_read_async_cb_t)(unsigned char *buf, uint32_t len, void *ctx);

typedef struct rtlsdr_dev {
    pthread_mutex_t lock;
    pthread_cond_t wake;
    uint32_t center_hz, sample_rate;
    int running, cancel;
    double carrier_phase, tone_phase;
    uint32_t noise;
} rtlsdr_dev_t;

/* The gain steps of an R820T tuner, in tenths of a dB. */
static const int gains[] = { 0, 9, 14, 27, 37, 77, 87, 125, 144, 157, 166, 197, 207, 229, 254,
    280, 297, 328, 338, 364, 372, 386, 402, 421, 434, 439, 445, 480, 496 };

uint32_t rtlsdr_get_device_count(void) { return 1; }

const char *rtlsdr_get_device_name(uint32_t index)
{
    return index == 0 ? "Generic RTL2832U OEM (stand-in)" : "";
}

int rtlsdr_get_device_usb_strings(uint32_t index, char *manufacturer, char *product, char *serial)
{
    if (index != 0)
        return -1;
    strcpy(manufacturer, "Realtek");
    strcpy(product, "RTL2838UHIDIR");
    strcpy(serial, "00000001");
    return 0;
}

int rtlsdr_open(rtlsdr_dev_t **out, uint32_t index)
{
    if (index != 0)
        return -1;
    rtlsdr_dev_t *dev = calloc(1, sizeof *dev);
    pthread_mutex_init(&dev->lock, NULL);
    pthread_cond_init(&dev->wake, NULL);
    dev->center_hz = 100000000;
    dev->sample_rate = 2048000;
    dev->noise = 2463534242u;
    *out = dev;
    return 0;
}

int rtlsdr_close(rtlsdr_dev_t *dev)
{
    pthread_cond_destroy(&dev->wake);
    pthread_mutex_destroy(&dev->lock);
    free(dev);
    return 0;
}

int rtlsdr_set_center_freq(rtlsdr_dev_t *dev, uint32_t hz) { dev->center_hz = hz; return 0; }
uint32_t rtlsdr_get_center_freq(rtlsdr_dev_t *dev) { return dev->center_hz; }
int rtlsdr_set_freq_correction(rtlsdr_dev_t *dev, int ppm) { (void)dev; (void)ppm; return 0; }
int rtlsdr_set_sample_rate(rtlsdr_dev_t *dev, uint32_t rate) { dev->sample_rate = rate; return rate ? 0 : -EINVAL; }
uint32_t rtlsdr_get_sample_rate(rtlsdr_dev_t *dev) { return dev->sample_rate; }
int rtlsdr_set_tuner_gain_mode(rtlsdr_dev_t *dev, int manual) { (void)dev; (void)manual; return 0; }
int rtlsdr_set_tuner_gain(rtlsdr_dev_t *dev, int gain) { (void)dev; (void)gain; return 0; }
int rtlsdr_set_agc_mode(rtlsdr_dev_t *dev, int on) { (void)dev; (void)on; return 0; }
int rtlsdr_set_offset_tuning(rtlsdr_dev_t *dev, int on) { (void)dev; (void)on; return 0; }
int rtlsdr_reset_buffer(rtlsdr_dev_t *dev) { (void)dev; return 0; }

int rtlsdr_get_tuner_gains(rtlsdr_dev_t *dev, int *out)
{
    (void)dev;
    if (out)
        memcpy(out, gains, sizeof gains);
    return sizeof gains / sizeof gains[0];
}

/* Triangular noise of about 0.8 LSB, from a xorshift generator. */
static double noise(rtlsdr_dev_t *dev)
{
    double sum = 0;
    for (int i = 0; i < 2; i++) {
        dev->noise ^= dev->noise << 13;
        dev->noise ^= dev->noise >> 17;
        dev->noise ^= dev->noise << 5;
        sum += dev->noise / 4294967295.0 - 0.5;
    }
    return sum * 2;
}

static unsigned char to_byte(double value)
{
    value = floor(value + 0.5);
    return value < 0 ? 0 : value > 255 ? 255 : (unsigned char)value;
}

static void fill(rtlsdr_dev_t *dev, unsigned char *buf, uint32_t len)
{
    const char *setting = getenv("RTLSDR_STUB_SIGNAL_HZ");
    double rate = dev->sample_rate, offset = setting ? atof(setting) - dev->center_hz : 0;
    int carrier = setting && atof(setting) > 0 && fabs(offset) < rate / 2;

    for (uint32_t n = 0; n + 1 < len; n += 2) {
        double i = 127.5 + noise(dev), q = 127.5 + noise(dev);
        if (carrier) {
            dev->tone_phase = fmod(dev->tone_phase + 2 * M_PI * 1000 / rate, 2 * M_PI);
            dev->carrier_phase = fmod(dev->carrier_phase + 2 * M_PI * (offset + 2500 * sin(dev->tone_phase)) / rate, 2 * M_PI);
            i += 50 * cos(dev->carrier_phase);
            q += 50 * sin(dev->carrier_phase);
        }
        buf[n] = to_byte(i);
        buf[n + 1] = to_byte(q);
    }
}

int rtlsdr_read_async(rtlsdr_dev_t *dev, rtlsdr_read_async_cb_t cb, void *ctx, uint32_t buf_num, uint32_t buf_len)
{
    (void)buf_num;
    if (buf_len == 0)
        buf_len = 16 * 16384;
    pthread_mutex_lock(&dev->lock);
    if (dev->running) {
        pthread_mutex_unlock(&dev->lock);
        return -2;
    }
    dev->running = 1;
    dev->cancel = 0;
    pthread_mutex_unlock(&dev->lock);

    unsigned char *buf = malloc(buf_len);
    struct timespec due;
    clock_gettime(CLOCK_REALTIME, &due);
    for (;;) {
        fill(dev, buf, buf_len);
        /* Each buffer is handed out once the time it takes to sample has passed. */
        long long ns = due.tv_nsec + (long long)(buf_len / 2) * 1000000000LL / dev->sample_rate;
        due.tv_sec += ns / 1000000000LL;
        due.tv_nsec = ns % 1000000000LL;
        pthread_mutex_lock(&dev->lock);
        while (!dev->cancel && pthread_cond_timedwait(&dev->wake, &dev->lock, &due) != ETIMEDOUT) {
        }
        int cancel = dev->cancel;
        pthread_mutex_unlock(&dev->lock);
        if (cancel)
            break;
        cb(buf, buf_len, ctx);
    }
    free(buf);

    pthread_mutex_lock(&dev->lock);
    dev->running = 0;
    dev->cancel = 0;
    pthread_mutex_unlock(&dev->lock);
    return 0;
}

int rtlsdr_cancel_async(rtlsdr_dev_t *dev)
{
    pthread_mutex_lock(&dev->lock);
    int running = dev->running;
    if (running) {
        dev->cancel = 1;
        pthread_cond_signal(&dev->wake);
    }
    pthread_mutex_unlock(&dev->lock);
    return running ? 0 : -2;
}
