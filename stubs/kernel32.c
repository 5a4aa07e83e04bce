/* Stand-in for the two functions of Windows' kernel32.dll that ConnectionMonitor calls, made from
   Linux clocks so that the monitor runs under Mono. stubs/run builds and preloads it. */
#include <stdint.h>
#include <time.h>

static uint64_t nanoseconds(clockid_t clock) {
    struct timespec t;
    clock_gettime(clock, &t);
    return (uint64_t)t.tv_sec * 1000000000u + (uint64_t)t.tv_nsec;
}

/* Milliseconds; keeps counting during suspend, like the Windows tick count. */
uint64_t GetTickCount64(void) { return nanoseconds(CLOCK_BOOTTIME) / 1000000u; }

/* 100 ns units; stops during suspend, like the unbiased interrupt time. */
int QueryUnbiasedInterruptTime(uint64_t *time) {
    *time = nanoseconds(CLOCK_MONOTONIC) / 100u;
    return 1;
}
