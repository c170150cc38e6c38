/*
 * Output-device stand-in: NOT Windows' winmm.dll. This machine has no Windows audio device, so this
 * small library gives Mono the waveOut calls NAudio's WaveOutEvent makes (open, prepare, write,
 * reset, unprepare, close) and "plays" each buffer by appending its PCM to the file named by the
 * environment variable DILEMMA_WAVEOUT_FILE (no file when it is unset: the audio is dropped).
 * Mono loads it for "winmm.dll" as libwinmm.so from the directory of NAudio.WinMM.dll or from
 * LD_LIBRARY_PATH. The build (the stand-in's project) compiles it with gcc.
 *
 * WaveOutEvent opens the device with CALLBACK_EVENT and a Win32 event handle; under Mono that
 * handle is not an event this library could signal. It does not need to: WaveOutEvent's playback
 * loop waits on the event with a timeout of DesiredLatency and then refills every buffer whose
 * WHDR_INQUEUE flag is clear. So each buffer is marked done as soon as it is written, and the loop
 * refills NumberOfBuffers buffers of DesiredLatency / NumberOfBuffers each per timeout: the file
 * grows at the rate a real device would play.
 *
 * Capture is not offered: WaveInEvent only hands recorded buffers back when that event is
 * signalled. waveIn answers as on a machine without a microphone, so capture fails with a plain
 * "NoDriver calling waveInOpen" and is left to a real input device.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

typedef uint32_t MMRESULT;
#define MMSYSERR_NOERROR 0
#define MMSYSERR_BADDEVICEID 2
#define MMSYSERR_INVALHANDLE 5
#define MMSYSERR_NODRIVER 6
#define MMSYSERR_NOMEM 7
#define MMSYSERR_INVALPARAM 11
#define WAVERR_BADFORMAT 32
#define WAVERR_STILLPLAYING 33
#define WAVERR_UNPREPARED 34

#define WAVE_FORMAT_PCM 1
#define WHDR_DONE 0x01
#define WHDR_PREPARED 0x02
#define WHDR_INQUEUE 0x10

/* WAVEFORMATEX is packed to 2 bytes. */
#pragma pack(push, 2)
typedef struct
{
    uint16_t wFormatTag;
    uint16_t nChannels;
    uint32_t nSamplesPerSec;
    uint32_t nAvgBytesPerSec;
    uint16_t nBlockAlign;
    uint16_t wBitsPerSample;
    uint16_t cbSize;
} WAVEFORMATEX;
#pragma pack(pop)

/* WAVEHDR with natural alignment, as NAudio's WaveHeader lays it out. */
typedef struct wavehdr
{
    char *lpData;
    uint32_t dwBufferLength;
    uint32_t dwBytesRecorded;
    uintptr_t dwUser;
    uint32_t dwFlags;
    uint32_t dwLoops;
    struct wavehdr *lpNext;
    uintptr_t reserved;
} WAVEHDR;

typedef struct
{
    FILE *file;
} Device;

MMRESULT waveOutOpen(Device **phwo, uintptr_t deviceId, const WAVEFORMATEX *format,
                     uintptr_t callback, uintptr_t instance, uint32_t flags)
{
    (void)callback;
    (void)instance;
    (void)flags;
    if (phwo == NULL || format == NULL)
        return MMSYSERR_INVALPARAM;
    /* One device: number 0, or WAVE_MAPPER ((UINT)-1, which NAudio passes widened to a pointer). */
    if (deviceId != 0 && deviceId != (uintptr_t)-1 && deviceId != 0xFFFFFFFFu)
        return MMSYSERR_BADDEVICEID;
    if (format->wFormatTag != WAVE_FORMAT_PCM || format->wBitsPerSample != 16)
        return WAVERR_BADFORMAT;
    Device *device = calloc(1, sizeof(Device));
    if (device == NULL)
        return MMSYSERR_NOMEM;
    /* Appending lets a device opened again (a new session or a new device choice) continue the
       same file, so a reader sees one stream that grows only while some device plays. */
    const char *path = getenv("DILEMMA_WAVEOUT_FILE");
    if (path != NULL && *path != '\0')
        device->file = fopen(path, "ab");
    *phwo = device;
    return MMSYSERR_NOERROR;
}

MMRESULT waveOutPrepareHeader(Device *hwo, WAVEHDR *header, uint32_t size)
{
    if (hwo == NULL)
        return MMSYSERR_INVALHANDLE;
    if (header == NULL || size < sizeof(WAVEHDR))
        return MMSYSERR_INVALPARAM;
    header->dwFlags = (header->dwFlags & ~WHDR_DONE) | WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

MMRESULT waveOutUnprepareHeader(Device *hwo, WAVEHDR *header, uint32_t size)
{
    if (hwo == NULL)
        return MMSYSERR_INVALHANDLE;
    if (header == NULL || size < sizeof(WAVEHDR))
        return MMSYSERR_INVALPARAM;
    if (header->dwFlags & WHDR_INQUEUE)
        return WAVERR_STILLPLAYING;
    header->dwFlags &= ~WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

MMRESULT waveOutWrite(Device *hwo, WAVEHDR *header, uint32_t size)
{
    if (hwo == NULL)
        return MMSYSERR_INVALHANDLE;
    if (header == NULL || size < sizeof(WAVEHDR))
        return MMSYSERR_INVALPARAM;
    if (!(header->dwFlags & WHDR_PREPARED))
        return WAVERR_UNPREPARED;
    if (hwo->file != NULL && header->dwBufferLength > 0)
    {
        fwrite(header->lpData, 1, header->dwBufferLength, hwo->file);
        /* Flushed per buffer so the file grows while the session runs, not only at close. */
        fflush(hwo->file);
    }
    /* Played at once: done, never left in the queue (see the top of this file). */
    header->dwFlags = (header->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
    return MMSYSERR_NOERROR;
}

MMRESULT waveOutReset(Device *hwo)
{
    /* Nothing is ever queued, so there is nothing to return to the caller. */
    return hwo == NULL ? MMSYSERR_INVALHANDLE : MMSYSERR_NOERROR;
}

MMRESULT waveOutClose(Device *hwo)
{
    if (hwo == NULL)
        return MMSYSERR_INVALHANDLE;
    if (hwo->file != NULL)
        fclose(hwo->file);
    free(hwo);
    return MMSYSERR_NOERROR;
}

/* WaveInEvent resets and closes its device before opening it and again when disposed. */
MMRESULT waveInOpen(void **phwi, uintptr_t deviceId, const WAVEFORMATEX *format,
                    uintptr_t callback, uintptr_t instance, uint32_t flags)
{
    (void)deviceId;
    (void)format;
    (void)callback;
    (void)instance;
    (void)flags;
    if (phwi != NULL)
        *phwi = NULL;
    return MMSYSERR_NODRIVER;
}

MMRESULT waveInReset(void *hwi)
{
    (void)hwi;
    return MMSYSERR_INVALHANDLE;
}

MMRESULT waveInClose(void *hwi)
{
    (void)hwi;
    return MMSYSERR_INVALHANDLE;
}
