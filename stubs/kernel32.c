/* Stand-in for the two kernel32.dll calls that Clock makes, which Mono lacks on Linux.
   The counter is the monotonic clock in nanoseconds, so the frequency is 1e9 per second. */
#include <time.h>

int QueryPerformanceCounter(long long *count)
{
    struct timespec ts;
    if (clock_gettime(CLOCK_MONOTONIC, &ts) != 0)
        return 0;
    *count = (long long)ts.tv_sec * 1000000000LL + ts.tv_nsec;
    return 1;
}

int QueryPerformanceFrequency(long long *frequency)
{
    *frequency = 1000000000LL;
    return 1;
}
