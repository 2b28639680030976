/*
 * Stand-in for the user32.dll, gdi32.dll and winmm.dll entry points the reader calls, for running
 * it under Mono on Linux, where <dllmap> entries in CylaVikCommentReader.exe.config send those
 * DllImports here.
 *
 * winmm: two fixed output devices, 0 "Stand-in Speakers" and 1 "Stand-in Headphones";
 * WAVE_MAPPER opens device 0. Only 16-bit PCM is accepted and only CALLBACK_NULL is supported.
 * Each opened device has a thread that plays its queued buffers in real time in 10 ms steps while
 * it is not paused: the position (in bytes, samples or ms) advances as the audio plays, a buffer
 * gets WHDR_DONE (keeping WHDR_PREPARED) once all of it has played, and the played bytes are
 * appended to <WINMM_CAPTURE_DIR>/<device>-<n>.wav, where n is the first number not yet used for
 * that device in the folder. The RIFF sizes are brought up to date after every step, so the file
 * is a valid WAV at any time. Nothing is written when WINMM_CAPTURE_DIR is unset or empty. Reset
 * returns every queued buffer as done and sets the position back to zero.
 *
 * user32/gdi32: there are no native windows, so window queries fail, messages go nowhere and
 * BeginPaint gives no device context. GetWindowLong/SetWindowLong keep their values per window
 * and index, and CreateRoundRectRgn/DeleteObject create and free a real region object.
 *
 * Build: gcc -shared -fPIC -O2 -Wall -o libcylavikwin32.so win32.c -lpthread
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

typedef uint32_t MMRESULT;
enum {
    MMSYSERR_NOERROR = 0, MMSYSERR_ERROR = 1, MMSYSERR_BADDEVICEID = 2, MMSYSERR_INVALHANDLE = 5,
    MMSYSERR_NOMEM = 7, MMSYSERR_NOTSUPPORTED = 8, MMSYSERR_INVALFLAG = 10, MMSYSERR_INVALPARAM = 11,
    WAVERR_BADFORMAT = 32, WAVERR_STILLPLAYING = 33, WAVERR_UNPREPARED = 34
};
enum { WHDR_DONE = 1, WHDR_PREPARED = 2, WHDR_INQUEUE = 0x10 };
enum { WAVE_FORMAT_QUERY = 1, CALLBACK_TYPEMASK = 0x70000 };
enum { TIME_MS = 1, TIME_SAMPLES = 2, TIME_BYTES = 4 };
#define WAVE_MAPPER 0xFFFFFFFFu

/* WAVEFORMATEX is packed to 2 bytes; MMTIME to 1. WAVEHDR has natural alignment (48 bytes on x64). */
#pragma pack(push, 2)
typedef struct { uint16_t tag, channels; uint32_t rate, bytes; uint16_t align, bits, extra; } WAVEFORMATEX;
#pragma pack(pop)
#pragma pack(push, 1)
typedef struct { uint32_t type; union { uint32_t value; uint8_t smpte[8]; } u; } MMTIME;
#pragma pack(pop)
typedef struct WAVEHDR {
    char *data; uint32_t length, recorded; uintptr_t user;
    uint32_t flags, loops; struct WAVEHDR *next; uintptr_t reserved;
} WAVEHDR;
typedef struct {
    uint16_t mid, pid; uint32_t driver; uint16_t name[32];
    uint32_t formats; uint16_t channels, reserved; uint32_t support;
} WAVEOUTCAPSW;

static const char *const device_names[] = { "Stand-in Speakers", "Stand-in Headphones" };
#define DEVICE_COUNT 2u

typedef struct Device {
    struct Device *link;
    unsigned index;
    WAVEFORMATEX format;
    pthread_mutex_t lock;
    pthread_cond_t wake;
    pthread_t thread;
    WAVEHDR *head, *tail;   /* queue, linked through WAVEHDR.next */
    uint32_t offset;        /* bytes of head already played */
    uint64_t played;        /* bytes played since open or reset */
    unsigned generation;    /* bumped by reset so a step in flight is dropped */
    int paused, closing;
    int capture;            /* WAV file descriptor, or -1 */
    uint32_t captured;      /* data bytes in the file */
} Device;

static pthread_mutex_t devices_lock = PTHREAD_MUTEX_INITIALIZER;
static Device *devices;

static Device *acquire(void *h)
{
    Device *d;
    pthread_mutex_lock(&devices_lock);
    for (d = devices; d && d != h; d = d->link) {}
    pthread_mutex_unlock(&devices_lock);
    return d;
}

static void put32(uint8_t *p, uint32_t v) { p[0] = v; p[1] = v >> 8; p[2] = v >> 16; p[3] = v >> 24; }
static void put16(uint8_t *p, uint16_t v) { p[0] = v; p[1] = v >> 8; }

static int write_all(int fd, const void *p, size_t n, off_t at)
{
    const char *c = p;
    while (n > 0) {
        ssize_t w = at < 0 ? write(fd, c, n) : pwrite(fd, c, n, at);
        if (w < 0) { if (errno == EINTR) continue; return -1; }
        c += w; n -= (size_t)w; if (at >= 0) at += w;
    }
    return 0;
}

/* Opens <dir>/<device>-<n>.wav for the first n that does not exist yet and writes its header. */
static int open_capture(Device *d)
{
    const char *dir = getenv("WINMM_CAPTURE_DIR");
    char path[4096], stem[64];
    uint8_t h[44];
    int fd = -1;
    if (!dir || !*dir) return -1;
    mkdir(dir, 0777);
    snprintf(stem, sizeof stem, "%s", device_names[d->index]);
    for (char *c = stem; *c; c++) if (*c == ' ') *c = '-';
    for (unsigned n = 1; fd < 0 && n < 100000; n++) {
        snprintf(path, sizeof path, "%s/%s-%u.wav", dir, stem, n);
        fd = open(path, O_WRONLY | O_CREAT | O_EXCL | O_CLOEXEC, 0666);
        if (fd < 0 && errno != EEXIST) break;
    }
    if (fd < 0) { fprintf(stderr, "winmm stand-in: cannot create a capture file in %s: %s\n", dir, strerror(errno)); return -2; }
    memcpy(h, "RIFF", 4); put32(h + 4, 36); memcpy(h + 8, "WAVEfmt ", 8); put32(h + 16, 16);
    put16(h + 20, 1); put16(h + 22, d->format.channels); put32(h + 24, d->format.rate);
    put32(h + 28, d->format.bytes); put16(h + 32, d->format.align); put16(h + 34, 16);
    memcpy(h + 36, "data", 4); put32(h + 40, 0);
    if (write_all(fd, h, sizeof h, 0) < 0) { close(fd); return -2; }
    return fd;
}

/* Appends played bytes and updates the RIFF and data sizes. Called with the device locked. */
static void capture(Device *d, const char *p, uint32_t n)
{
    uint8_t size[4];
    if (d->capture < 0 || n == 0) return;
    if (write_all(d->capture, p, n, 44 + (off_t)d->captured) < 0) return;
    d->captured += n;
    put32(size, 36 + d->captured); write_all(d->capture, size, 4, 4);
    put32(size, d->captured); write_all(d->capture, size, 4, 40);
}

static void add_ns(struct timespec *t, long ns)
{
    t->tv_nsec += ns;
    while (t->tv_nsec >= 1000000000L) { t->tv_nsec -= 1000000000L; t->tv_sec++; }
}

/* Plays the queue in real time: each step is at most 10 ms of audio and completes when its time is up. */
static void *player(void *arg)
{
    Device *d = arg;
    struct timespec due;
    int running = 0;
    uint32_t step = d->format.bytes / 100 / d->format.align * d->format.align;
    if (step == 0) step = d->format.align;
    pthread_mutex_lock(&d->lock);
    while (!d->closing) {
        if (d->paused || !d->head) { running = 0; pthread_cond_wait(&d->wake, &d->lock); continue; }
        /* A stretch of playback starts now; after that the steps follow each other without drift. */
        if (!running) { clock_gettime(CLOCK_MONOTONIC, &due); running = 1; }
        WAVEHDR *h = d->head;
        /* Only whole frames are played, as a device would. */
        uint32_t n = h->length - h->length % d->format.align - d->offset;
        if (n > step) n = step;
        unsigned generation = d->generation;
        add_ns(&due, (long)((double)n * 1e9 / d->format.bytes));
        pthread_mutex_unlock(&d->lock);
        while (clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &due, NULL) == EINTR) {}
        pthread_mutex_lock(&d->lock);
        if (d->closing || generation != d->generation || d->head != h) { running = 0; continue; }
        capture(d, h->data + d->offset, n);
        d->offset += n; d->played += n;
        if (d->offset >= h->length - h->length % d->format.align) {
            d->head = h->next; if (!d->head) d->tail = NULL;
            d->offset = 0; h->next = NULL;
            h->flags = (h->flags & ~(uint32_t)WHDR_INQUEUE) | WHDR_DONE;
        }
    }
    pthread_mutex_unlock(&d->lock);
    return NULL;
}

EXPORT uint32_t waveOutGetNumDevs(void) { return DEVICE_COUNT; }

EXPORT MMRESULT waveOutGetDevCapsW(uintptr_t id, WAVEOUTCAPSW *caps, uint32_t size)
{
    WAVEOUTCAPSW c;
    if (id == WAVE_MAPPER || id == (uintptr_t)-1) id = 0;
    if (id >= DEVICE_COUNT) return MMSYSERR_BADDEVICEID;
    if (!caps) return MMSYSERR_INVALPARAM;
    memset(&c, 0, sizeof c);
    c.mid = 0xFFFF; c.pid = 0xFFFF; c.driver = 0x0100;
    for (int i = 0; device_names[id][i] && i < 31; i++) c.name[i] = (uint16_t)device_names[id][i];
    c.formats = 0x000AAAAA; /* every 16-bit WAVE_FORMAT_* bit from 11 kHz to 96 kHz */
    c.channels = 2; c.support = 0x000C; /* WAVECAPS_VOLUME | WAVECAPS_LRVOLUME */
    memcpy(caps, &c, size < sizeof c ? size : sizeof c);
    return MMSYSERR_NOERROR;
}

EXPORT MMRESULT waveOutOpen(void **h, uint32_t id, const WAVEFORMATEX *f, uintptr_t callback, uintptr_t instance, uint32_t flags)
{
    (void)callback; (void)instance;
    if (id == WAVE_MAPPER) id = 0;
    if (id >= DEVICE_COUNT) return MMSYSERR_BADDEVICEID;
    if (!f) return MMSYSERR_INVALPARAM;
    if (flags & ~(uint32_t)(WAVE_FORMAT_QUERY | CALLBACK_TYPEMASK)) return MMSYSERR_INVALFLAG;
    if (flags & CALLBACK_TYPEMASK) return MMSYSERR_NOTSUPPORTED;
    if (f->tag != 1 || f->bits != 16 || f->channels < 1 || f->channels > 8 || f->rate < 1000 || f->rate > 384000
        || f->align != f->channels * 2 || f->bytes != f->rate * f->align) return WAVERR_BADFORMAT;
    if (flags & WAVE_FORMAT_QUERY) return MMSYSERR_NOERROR;
    if (!h) return MMSYSERR_INVALPARAM;
    Device *d = calloc(1, sizeof *d);
    if (!d) return MMSYSERR_NOMEM;
    d->index = id; d->format = *f; d->format.extra = 0;
    pthread_mutex_init(&d->lock, NULL);
    pthread_condattr_t ca; pthread_condattr_init(&ca); pthread_condattr_setclock(&ca, CLOCK_MONOTONIC);
    pthread_cond_init(&d->wake, &ca); pthread_condattr_destroy(&ca);
    d->capture = open_capture(d);
    if (d->capture == -2 || pthread_create(&d->thread, NULL, player, d) != 0) {
        if (d->capture >= 0) close(d->capture);
        pthread_cond_destroy(&d->wake); pthread_mutex_destroy(&d->lock); free(d);
        return MMSYSERR_ERROR;
    }
    pthread_mutex_lock(&devices_lock);
    d->link = devices; devices = d;
    pthread_mutex_unlock(&devices_lock);
    *h = d;
    return MMSYSERR_NOERROR;
}

EXPORT MMRESULT waveOutPrepareHeader(void *h, WAVEHDR *p, uint32_t size)
{
    Device *d = acquire(h);
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!p || size < sizeof(WAVEHDR) || !p->data) return MMSYSERR_INVALPARAM;
    pthread_mutex_lock(&d->lock);
    MMRESULT r = (p->flags & WHDR_INQUEUE) ? WAVERR_STILLPLAYING : MMSYSERR_NOERROR;
    if (r == MMSYSERR_NOERROR) p->flags |= WHDR_PREPARED;
    pthread_mutex_unlock(&d->lock);
    return r;
}

EXPORT MMRESULT waveOutUnprepareHeader(void *h, WAVEHDR *p, uint32_t size)
{
    Device *d = acquire(h);
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!p || size < sizeof(WAVEHDR)) return MMSYSERR_INVALPARAM;
    pthread_mutex_lock(&d->lock);
    MMRESULT r = (p->flags & WHDR_INQUEUE) ? WAVERR_STILLPLAYING : MMSYSERR_NOERROR;
    if (r == MMSYSERR_NOERROR) p->flags &= ~(uint32_t)WHDR_PREPARED;
    pthread_mutex_unlock(&d->lock);
    return r;
}

EXPORT MMRESULT waveOutWrite(void *h, WAVEHDR *p, uint32_t size)
{
    Device *d = acquire(h);
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!p || size < sizeof(WAVEHDR)) return MMSYSERR_INVALPARAM;
    pthread_mutex_lock(&d->lock);
    MMRESULT r = !(p->flags & WHDR_PREPARED) ? WAVERR_UNPREPARED
        : (p->flags & WHDR_INQUEUE) ? WAVERR_STILLPLAYING : MMSYSERR_NOERROR;
    if (r == MMSYSERR_NOERROR) {
        p->next = NULL;
        if (p->length < d->format.align) p->flags |= WHDR_DONE;
        else {
            p->flags = (p->flags & ~(uint32_t)WHDR_DONE) | WHDR_INQUEUE;
            if (d->tail) d->tail->next = p; else d->head = p;
            d->tail = p;
            pthread_cond_signal(&d->wake);
        }
    }
    pthread_mutex_unlock(&d->lock);
    return r;
}

static MMRESULT set_paused(void *h, int paused)
{
    Device *d = acquire(h);
    if (!d) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->lock);
    d->paused = paused;
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

EXPORT MMRESULT waveOutPause(void *h) { return set_paused(h, 1); }
EXPORT MMRESULT waveOutRestart(void *h) { return set_paused(h, 0); }

EXPORT MMRESULT waveOutReset(void *h)
{
    Device *d = acquire(h);
    if (!d) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->lock);
    for (WAVEHDR *p = d->head, *next; p; p = next) {
        next = p->next; p->next = NULL;
        p->flags = (p->flags & ~(uint32_t)WHDR_INQUEUE) | WHDR_DONE;
    }
    d->head = d->tail = NULL; d->offset = 0; d->played = 0; d->generation++;
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

EXPORT MMRESULT waveOutClose(void *h)
{
    Device *d = acquire(h), **at;
    if (!d) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->lock);
    if (d->head) { pthread_mutex_unlock(&d->lock); return WAVERR_STILLPLAYING; }
    d->closing = 1;
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    pthread_join(d->thread, NULL);
    pthread_mutex_lock(&devices_lock);
    for (at = &devices; *at && *at != d; at = &(*at)->link) {}
    if (*at) *at = d->link;
    pthread_mutex_unlock(&devices_lock);
    if (d->capture >= 0) close(d->capture);
    pthread_cond_destroy(&d->wake); pthread_mutex_destroy(&d->lock);
    free(d);
    return MMSYSERR_NOERROR;
}

EXPORT MMRESULT waveOutGetPosition(void *h, MMTIME *t, uint32_t size)
{
    Device *d = acquire(h);
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!t || size < sizeof(MMTIME)) return MMSYSERR_INVALPARAM;
    pthread_mutex_lock(&d->lock);
    uint64_t bytes = d->played;
    pthread_mutex_unlock(&d->lock);
    /* Unsupported formats get bytes, and the type says so, as the MMTIME contract allows. */
    if (t->type == TIME_SAMPLES) t->u.value = (uint32_t)(bytes / d->format.align);
    else if (t->type == TIME_MS) t->u.value = (uint32_t)(bytes * 1000 / d->format.bytes);
    else { t->type = TIME_BYTES; t->u.value = (uint32_t)bytes; }
    return MMSYSERR_NOERROR;
}

/* ---- user32 ---- */

typedef struct { int32_t left, top, right, bottom; } RECT;

EXPORT void *BeginPaint(void *hwnd, void *paint)
{
    (void)hwnd;
    /* PAINTSTRUCT is 72 bytes on x64; there is no device context to paint into. */
    if (paint) memset(paint, 0, 72);
    return NULL;
}

EXPORT int EndPaint(void *hwnd, const void *paint) { (void)hwnd; (void)paint; return 1; }

EXPORT int GetComboBoxInfo(void *hwnd, void *info) { (void)hwnd; (void)info; return 0; }

EXPORT int GetWindowRect(void *hwnd, RECT *r) { (void)hwnd; if (r) memset(r, 0, sizeof *r); return 0; }

EXPORT int SetWindowRgn(void *hwnd, void *region, int redraw) { (void)hwnd; (void)region; (void)redraw; return 0; }

EXPORT int ReleaseCapture(void) { return 1; }

EXPORT intptr_t SendMessage(void *hwnd, int32_t message, intptr_t wparam, intptr_t lparam)
{
    (void)hwnd; (void)message; (void)wparam; (void)lparam;
    return 0;
}

typedef struct Long { struct Long *link; void *hwnd; int index; int32_t value; } Long;
static pthread_mutex_t longs_lock = PTHREAD_MUTEX_INITIALIZER;
static Long *longs;

static Long *find_long(void *hwnd, int index, int create)
{
    Long *l;
    for (l = longs; l && (l->hwnd != hwnd || l->index != index); l = l->link) {}
    if (!l && create && (l = calloc(1, sizeof *l))) { l->hwnd = hwnd; l->index = index; l->link = longs; longs = l; }
    return l;
}

EXPORT int32_t GetWindowLong(void *hwnd, int index)
{
    pthread_mutex_lock(&longs_lock);
    Long *l = find_long(hwnd, index, 0);
    int32_t v = l ? l->value : 0;
    pthread_mutex_unlock(&longs_lock);
    return v;
}

EXPORT int32_t SetWindowLong(void *hwnd, int index, int32_t value)
{
    pthread_mutex_lock(&longs_lock);
    Long *l = find_long(hwnd, index, 1);
    int32_t old = 0;
    if (l) { old = l->value; l->value = value; }
    pthread_mutex_unlock(&longs_lock);
    return old;
}

/* ---- gdi32 ---- */

typedef struct Region { struct Region *link; RECT box; int ellipse_w, ellipse_h; } Region;
static pthread_mutex_t regions_lock = PTHREAD_MUTEX_INITIALIZER;
static Region *regions;

EXPORT void *CreateRoundRectRgn(int x, int y, int right, int bottom, int ellipse_w, int ellipse_h)
{
    Region *r = calloc(1, sizeof *r);
    if (!r) return NULL;
    r->box.left = x < right ? x : right; r->box.right = x < right ? right : x;
    r->box.top = y < bottom ? y : bottom; r->box.bottom = y < bottom ? bottom : y;
    r->ellipse_w = ellipse_w; r->ellipse_h = ellipse_h;
    pthread_mutex_lock(&regions_lock);
    r->link = regions; regions = r;
    pthread_mutex_unlock(&regions_lock);
    return r;
}

EXPORT int DeleteObject(void *object)
{
    Region **at;
    pthread_mutex_lock(&regions_lock);
    for (at = &regions; *at && *at != object; at = &(*at)->link) {}
    Region *r = *at;
    if (r) *at = r->link;
    pthread_mutex_unlock(&regions_lock);
    free(r);
    return r != NULL;
}
