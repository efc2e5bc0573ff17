/* Stand-in for the Windows wave output device (winmm), used because this machine has no sound device. */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <time.h>

#define MMSYSERR_NOERROR 0
#define MMSYSERR_BADDEVICEID 2
#define MMSYSERR_INVALHANDLE 5
#define MMSYSERR_NOMEM 7
#define MMSYSERR_NOTSUPPORTED 8
#define MMSYSERR_INVALPARAM 11
#define WAVERR_BADFORMAT 32
#define WAVERR_STILLPLAYING 33
#define WAVERR_UNPREPARED 34
#define WAVE_MAPPER 0xFFFFFFFFu
#define WAVE_FORMAT_QUERY 1u
#define CALLBACK_TYPEMASK 0x00070000u
#define WHDR_DONE 1u
#define WHDR_PREPARED 2u
#define WHDR_INQUEUE 16u

#pragma pack(push, 1)
typedef struct { uint16_t wFormatTag, nChannels; uint32_t nSamplesPerSec, nAvgBytesPerSec; uint16_t nBlockAlign, wBitsPerSample, cbSize; } WAVEFORMATEX;
#pragma pack(pop)
typedef struct WAVEHDR { char *lpData; uint32_t dwBufferLength, dwBytesRecorded; uintptr_t dwUser; uint32_t dwFlags, dwLoops; struct WAVEHDR *lpNext; uintptr_t reserved; } WAVEHDR;

/* Queued headers finish one after another; due is when the first one in the queue has played out. */
typedef struct Device { struct Device *next; WAVEFORMATEX format; WAVEHDR *head, *tail; struct timespec due; int closing; pthread_cond_t wake; pthread_t thread; } Device;

/* One lock guards every device, the device list and every queued header. */
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Device *devices;
static uint64_t frames_received;

static Device *find(void *handle) { Device *d = devices; while (d && d != handle) d = d->next; return d; }

static void add_duration(struct timespec *t, const Device *d, uint32_t bytes)
{
	uint64_t ns = (uint64_t)t->tv_nsec + (uint64_t)bytes * 1000000000u / d->format.nAvgBytesPerSec;
	t->tv_sec += ns / 1000000000u;
	t->tv_nsec = ns % 1000000000u;
}

static int passed(const struct timespec *t)
{
	struct timespec now;
	clock_gettime(CLOCK_MONOTONIC, &now);
	return now.tv_sec > t->tv_sec || (now.tv_sec == t->tv_sec && now.tv_nsec >= t->tv_nsec);
}

static void *play(void *arg)
{
	Device *d = arg;
	pthread_mutex_lock(&lock);
	while (!d->closing) {
		if (!d->head) { pthread_cond_wait(&d->wake, &lock); continue; }
		if (!passed(&d->due)) { pthread_cond_timedwait(&d->wake, &lock, &d->due); continue; }
		WAVEHDR *done = d->head;
		d->head = done->lpNext;
		if (!d->head) d->tail = NULL;
		else add_duration(&d->due, d, d->head->dwBufferLength);
		done->lpNext = NULL;
		done->dwFlags = (done->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
	}
	pthread_mutex_unlock(&lock);
	return NULL;
}

uint32_t waveOutOpen(void **hwo, uint32_t deviceId, const WAVEFORMATEX *fmt, uintptr_t callback, uintptr_t instance, uint32_t flags)
{
	(void)callback; (void)instance;
	if (!fmt || (!hwo && !(flags & WAVE_FORMAT_QUERY))) return MMSYSERR_INVALPARAM;
	if (deviceId != WAVE_MAPPER && deviceId != 0) return MMSYSERR_BADDEVICEID;
	if (fmt->wFormatTag != 1 || fmt->nChannels < 1 || fmt->nChannels > 2 || fmt->nSamplesPerSec == 0 ||
		fmt->wBitsPerSample == 0 || fmt->wBitsPerSample % 8 != 0 || fmt->nBlockAlign != fmt->nChannels * fmt->wBitsPerSample / 8 ||
		fmt->nAvgBytesPerSec != fmt->nSamplesPerSec * fmt->nBlockAlign)
		return WAVERR_BADFORMAT;
	if (flags & WAVE_FORMAT_QUERY) return MMSYSERR_NOERROR;
	if (flags & CALLBACK_TYPEMASK) return MMSYSERR_NOTSUPPORTED;
	Device *d = calloc(1, sizeof *d);
	if (!d) return MMSYSERR_NOMEM;
	d->format = *fmt;
	pthread_condattr_t attr;
	pthread_condattr_init(&attr);
	pthread_condattr_setclock(&attr, CLOCK_MONOTONIC);
	pthread_cond_init(&d->wake, &attr);
	pthread_condattr_destroy(&attr);
	if (pthread_create(&d->thread, NULL, play, d) != 0) { pthread_cond_destroy(&d->wake); free(d); return MMSYSERR_NOMEM; }
	pthread_mutex_lock(&lock);
	d->next = devices;
	devices = d;
	pthread_mutex_unlock(&lock);
	*hwo = d;
	return MMSYSERR_NOERROR;
}

static uint32_t header_call(void *hwo, WAVEHDR *hdr, uint32_t size, int call)
{
	uint32_t result = MMSYSERR_NOERROR;
	pthread_mutex_lock(&lock);
	Device *d = find(hwo);
	if (!d) result = MMSYSERR_INVALHANDLE;
	else if (!hdr || size < sizeof(WAVEHDR)) result = MMSYSERR_INVALPARAM;
	else if (call == 0) hdr->dwFlags |= WHDR_PREPARED;
	else if (hdr->dwFlags & WHDR_INQUEUE) result = WAVERR_STILLPLAYING;
	else if (call == 1) hdr->dwFlags &= ~WHDR_PREPARED;
	else if (!(hdr->dwFlags & WHDR_PREPARED)) result = WAVERR_UNPREPARED;
	else {
		frames_received += hdr->dwBufferLength / d->format.nBlockAlign;
		hdr->dwFlags = (hdr->dwFlags & ~WHDR_DONE) | WHDR_INQUEUE;
		hdr->lpNext = NULL;
		if (d->tail) d->tail->lpNext = hdr;
		else { d->head = hdr; clock_gettime(CLOCK_MONOTONIC, &d->due); add_duration(&d->due, d, hdr->dwBufferLength); }
		d->tail = hdr;
		pthread_cond_signal(&d->wake);
	}
	pthread_mutex_unlock(&lock);
	return result;
}

uint32_t waveOutPrepareHeader(void *hwo, WAVEHDR *hdr, uint32_t size) { return header_call(hwo, hdr, size, 0); }
uint32_t waveOutUnprepareHeader(void *hwo, WAVEHDR *hdr, uint32_t size) { return header_call(hwo, hdr, size, 1); }
uint32_t waveOutWrite(void *hwo, WAVEHDR *hdr, uint32_t size) { return header_call(hwo, hdr, size, 2); }

uint32_t waveOutReset(void *hwo)
{
	pthread_mutex_lock(&lock);
	Device *d = find(hwo);
	while (d && d->head) {
		WAVEHDR *h = d->head;
		d->head = h->lpNext;
		h->lpNext = NULL;
		h->dwFlags = (h->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
	}
	if (d) { d->tail = NULL; pthread_cond_signal(&d->wake); }
	pthread_mutex_unlock(&lock);
	return d ? MMSYSERR_NOERROR : MMSYSERR_INVALHANDLE;
}

uint32_t waveOutClose(void *hwo)
{
	pthread_mutex_lock(&lock);
	Device *d = find(hwo);
	if (!d || d->head) { pthread_mutex_unlock(&lock); return d ? WAVERR_STILLPLAYING : MMSYSERR_INVALHANDLE; }
	Device **link = &devices;
	while (*link != d) link = &(*link)->next;
	*link = d->next;
	d->closing = 1;
	pthread_cond_signal(&d->wake);
	pthread_mutex_unlock(&lock);
	pthread_join(d->thread, NULL);
	pthread_cond_destroy(&d->wake);
	free(d);
	return MMSYSERR_NOERROR;
}

uint64_t standin_frames_received(void)
{
	pthread_mutex_lock(&lock);
	uint64_t frames = frames_received;
	pthread_mutex_unlock(&lock);
	return frames;
}
