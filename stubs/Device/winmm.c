/* Stand-in for the Windows wave-out sound device (winmm.dll), not its code: it accepts the calls the
   plug-in's mixer makes, plays each written buffer in real time (returning once the buffer's span at
   the device's rate has elapsed, with the header's done flag set) and reports the frames played. */
#include <stdint.h>
#include <stdlib.h>
#include <time.h>

typedef struct __attribute__((packed)) {
    uint16_t tag, channels;
    uint32_t rate, bytesPerSecond;
    uint16_t align, bits, extra;
} WaveFormat;

typedef struct {
    void *data;
    uint32_t length, recorded;
    uintptr_t user;
    uint32_t flags, loops;
    void *next;
    uintptr_t reserved;
} WaveHeader;

typedef struct {
    uint32_t type, value, pad;
} AudioTime;

typedef struct {
    uint32_t rate, align;
    uint64_t frames;
} Device;

enum { Done = 1, TimeSamples = 2, InvalidParameter = 11 };

uint32_t waveOutOpen(Device **handle, uint32_t id, const WaveFormat *format, void *callback, void *instance, uint32_t flags) {
    if (!handle || !format || format->rate == 0 || format->align == 0) return InvalidParameter;
    Device *device = calloc(1, sizeof(Device));
    device->rate = format->rate;
    device->align = format->align;
    *handle = device;
    return 0;
}

uint32_t waveOutPrepareHeader(Device *device, WaveHeader *header, uint32_t size) { return 0; }
uint32_t waveOutUnprepareHeader(Device *device, WaveHeader *header, uint32_t size) { return 0; }
uint32_t waveOutReset(Device *device) { return 0; }

uint32_t waveOutWrite(Device *device, WaveHeader *header, uint32_t size) {
    uint64_t frames = header->length / device->align;
    uint64_t nanoseconds = frames * 1000000000ull / device->rate;
    struct timespec span = { (time_t)(nanoseconds / 1000000000ull), (long)(nanoseconds % 1000000000ull) };
    header->flags &= ~(uint32_t)Done;
    while (nanosleep(&span, &span) != 0) { }
    __atomic_add_fetch(&device->frames, frames, __ATOMIC_SEQ_CST);
    header->flags |= Done;
    return 0;
}

uint32_t waveOutGetPosition(Device *device, AudioTime *time, uint32_t size) {
    time->type = TimeSamples;
    time->value = (uint32_t)__atomic_load_n(&device->frames, __ATOMIC_SEQ_CST);
    return 0;
}

uint32_t waveOutClose(Device *device) {
    free(device);
    return 0;
}
