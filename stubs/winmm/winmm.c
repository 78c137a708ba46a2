/*
 * Stand-in for winmm.dll: one MIDI output device and one-shot multimedia timers, with only the
 * functions the viewer imports. Written from the viewer's calls.
 *
 * The MIDI device is a raw MIDI byte stream, as a Linux MIDI port is: the file named by the
 * environment variable WINMM_MIDI_OUT, or nowhere when it is unset. Timer callbacks run on one
 * thread of this library's own, which ends once no timer is pending, so the runtime it calls into
 * has no thread of it to wait for at exit.
 */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define MMSYSERR_NOERROR 0
#define MMSYSERR_BADDEVICEID 2
#define MMSYSERR_ALLOCATED 4
#define MMSYSERR_INVALHANDLE 5
#define MMSYSERR_NOMEM 7
#define MMSYSERR_INVALPARAM 11
#define MIDIERR_NODEVICE 68
#define TIMERR_NOERROR 0

#define MIDI_HANDLES 16

typedef struct
{
    short wMid;
    short wPid;
    int vDriverVersion;
    char szPname[32];
    short wTechnology;
    short wVoices;
    short wNotes;
    short wChannelMask;
    int dwSupport;
} MIDIOUTCAPS;

typedef struct
{
    int wPeriodMin;
    int wPeriodMax;
} TIMECAPS;

typedef void (*TIMECALLBACK)(unsigned int uTimerID, unsigned int uMsg, int dwUser, int dw1, int dw2);

/* Handle h is open while MidiOpen[h] is set; MidiOut[h] is its stream, or NULL to discard. */
static int MidiOpen[MIDI_HANDLES];
static FILE *MidiOut[MIDI_HANDLES];

short midiOutGetNumDevs(void)
{
    return 1;
}

int midiOutGetDevCapsA(int uDeviceID, MIDIOUTCAPS *lpCaps, int uSize)
{
    if (uDeviceID != 0 && uDeviceID != -1)
        return MMSYSERR_BADDEVICEID;
    if (uSize < (int) sizeof(MIDIOUTCAPS))
        return MMSYSERR_NOMEM;
    memset(lpCaps, 0, sizeof(MIDIOUTCAPS));
    strcpy(lpCaps->szPname, "Raw MIDI stream");
    lpCaps->wTechnology = 1;
    lpCaps->wChannelMask = (short) 0xFFFF;
    return MMSYSERR_NOERROR;
}

int midiOutOpen(int *lphMidiOut, int uDeviceID, int dwCallback, int dwInstance, int dwFlags)
{
    const char *Path = getenv("WINMM_MIDI_OUT");
    int Handle = 1;

    if (uDeviceID != 0 && uDeviceID != -1)
        return MMSYSERR_BADDEVICEID;
    while (Handle < MIDI_HANDLES && MidiOpen[Handle])
        Handle++;
    if (Handle == MIDI_HANDLES)
        return MMSYSERR_ALLOCATED;
    if (Path != NULL && (MidiOut[Handle] = fopen(Path, "wb")) == NULL)
        return MIDIERR_NODEVICE;
    MidiOpen[Handle] = 1;
    *lphMidiOut = Handle;
    return MMSYSERR_NOERROR;
}

static int IsOpen(int hMidiOut)
{
    return hMidiOut > 0 && hMidiOut < MIDI_HANDLES && MidiOpen[hMidiOut];
}

int midiOutClose(int hMidiOut)
{
    if (!IsOpen(hMidiOut))
        return MMSYSERR_INVALHANDLE;
    if (MidiOut[hMidiOut] != NULL)
        fclose(MidiOut[hMidiOut]);
    MidiOut[hMidiOut] = NULL;
    MidiOpen[hMidiOut] = 0;
    return MMSYSERR_NOERROR;
}

/* Writes the status byte, then one data byte for program change and channel pressure and two
 * for the other channel messages. */
int midiOutShortMsg(int hMidiOut, int dwMsg)
{
    unsigned char Bytes[3] = { dwMsg & 0xFF, (dwMsg >> 8) & 0xFF, (dwMsg >> 16) & 0xFF };
    int Type = Bytes[0] & 0xF0;

    if (!IsOpen(hMidiOut))
        return MMSYSERR_INVALHANDLE;
    if (MidiOut[hMidiOut] != NULL)
    {
        fwrite(Bytes, 1, (Type == 0xC0 || Type == 0xD0) ? 2 : 3, MidiOut[hMidiOut]);
        fflush(MidiOut[hMidiOut]);
    }
    return MMSYSERR_NOERROR;
}

int timeGetDevCaps(TIMECAPS *lpTimeCaps, int uSize)
{
    lpTimeCaps->wPeriodMin = 1;
    lpTimeCaps->wPeriodMax = 1000000;
    return TIMERR_NOERROR;
}

int timeBeginPeriod(unsigned int uPeriod)
{
    return TIMERR_NOERROR;
}

int timeEndPeriod(unsigned int uPeriod)
{
    return TIMERR_NOERROR;
}

typedef struct TimerEvent
{
    unsigned int ID;
    struct timespec Due;
    TIMECALLBACK Callback;
    int User;
    struct TimerEvent *Next;
} TimerEvent;

static pthread_mutex_t TimerLock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t TimerChanged;
static int TimerChangedReady;
static int TimerThreadRunning;
static TimerEvent *Pending;
static unsigned int LastTimerID;

static int Earlier(const struct timespec *A, const struct timespec *B)
{
    return A->tv_sec < B->tv_sec || (A->tv_sec == B->tv_sec && A->tv_nsec < B->tv_nsec);
}

/* Runs the events in order of their due times, one at a time, outside the lock, and ends when
 * none is left. */
static void *RunTimers(void *Unused)
{
    pthread_mutex_lock(&TimerLock);
    while (Pending != NULL)
    {
        struct timespec Now;
        TimerEvent *Event;

        clock_gettime(CLOCK_MONOTONIC, &Now);
        if (Earlier(&Now, &Pending->Due))
        {
            struct timespec Due = Pending->Due;
            pthread_cond_timedwait(&TimerChanged, &TimerLock, &Due);
            continue;
        }
        Event = Pending;
        Pending = Event->Next;
        pthread_mutex_unlock(&TimerLock);
        Event->Callback(Event->ID, 0, Event->User, 0, 0);
        free(Event);
        pthread_mutex_lock(&TimerLock);
    }
    TimerThreadRunning = 0;
    pthread_mutex_unlock(&TimerLock);
    return NULL;
}

/* Calls lpFunction once, uDelay milliseconds from now. Returns the timer's ID, or 0 on failure. */
unsigned int timeSetEvent(unsigned int uDelay, unsigned int uResolution, TIMECALLBACK lpFunction, int dwUser, int uFlags)
{
    TimerEvent *Event = malloc(sizeof(TimerEvent));
    TimerEvent **Place;
    unsigned int ID;

    if (Event == NULL)
        return 0;
    clock_gettime(CLOCK_MONOTONIC, &Event->Due);
    Event->Due.tv_sec += uDelay / 1000;
    Event->Due.tv_nsec += (long) (uDelay % 1000) * 1000000;
    if (Event->Due.tv_nsec >= 1000000000)
    {
        Event->Due.tv_sec++;
        Event->Due.tv_nsec -= 1000000000;
    }
    Event->Callback = lpFunction;
    Event->User = dwUser;

    pthread_mutex_lock(&TimerLock);
    if (!TimerChangedReady)
    {
        pthread_condattr_t Attributes;
        pthread_condattr_init(&Attributes);
        pthread_condattr_setclock(&Attributes, CLOCK_MONOTONIC);
        pthread_cond_init(&TimerChanged, &Attributes);
        TimerChangedReady = 1;
    }
    if (!TimerThreadRunning)
    {
        pthread_t TimerThread;
        if (pthread_create(&TimerThread, NULL, RunTimers, NULL) != 0)
        {
            pthread_mutex_unlock(&TimerLock);
            free(Event);
            return 0;
        }
        pthread_detach(TimerThread);
        TimerThreadRunning = 1;
    }
    ID = Event->ID = ++LastTimerID;
    for (Place = &Pending; *Place != NULL && !Earlier(&Event->Due, &(*Place)->Due); Place = &(*Place)->Next)
        ;
    Event->Next = *Place;
    *Place = Event;
    pthread_cond_signal(&TimerChanged);
    pthread_mutex_unlock(&TimerLock);
    return ID;
}

/* Drops the pending timer with the ID given; one whose callback already runs is not waited for. */
int timeKillEvent(unsigned int uTimerID)
{
    TimerEvent **Place;
    TimerEvent *Event;

    pthread_mutex_lock(&TimerLock);
    for (Place = &Pending; *Place != NULL && (*Place)->ID != uTimerID; Place = &(*Place)->Next)
        ;
    if (*Place == NULL)
    {
        pthread_mutex_unlock(&TimerLock);
        return MMSYSERR_INVALPARAM;
    }
    Event = *Place;
    *Place = Event->Next;
    free(Event);
    pthread_cond_signal(&TimerChanged);
    pthread_mutex_unlock(&TimerLock);
    return TIMERR_NOERROR;
}
