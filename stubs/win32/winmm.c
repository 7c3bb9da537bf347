/* winmm stand-in: the multimedia timer that AccurateTimer reads. */
#include <time.h>
#include "win32.h"

/* Milliseconds since the system started, wrapping like the Windows counter. */
EXPORT DWORD WINAPI timeGetTime(void)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return (DWORD)((uint64_t)now.tv_sec * 1000u + (uint64_t)now.tv_nsec / 1000000u);
}

/* The Linux clock already has millisecond resolution: every period is accepted. */
EXPORT UINT WINAPI timeBeginPeriod(UINT period)
{
    (void)period;
    return 0; /* TIMERR_NOERROR */
}
