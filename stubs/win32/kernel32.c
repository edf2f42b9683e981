/*
 * Stand-in for the kernel32.dll functions Skylight calls, for running under Mono on Linux.
 * SetThreadExecutionState: there is no power management to hold off, so it keeps the state it is
 * given and returns the previous one, as Windows does. GlobalMemoryStatusEx, GetSystemTimes and
 * GetTickCount64 read this machine's real figures from /proc. Built with gcc into the program's
 * folder as libkernel32.so.
 */
#include <stdint.h>

uint32_t SetThreadExecutionState(uint32_t state)
{
    static uint32_t current = 0x80000000; /* ES_CONTINUOUS */
    uint32_t previous = current;
    /* Without ES_CONTINUOUS the request is a one-time reset and leaves the held state alone. */
    if (state & 0x80000000) current = state;
    return previous;
}

/* GlobalMemoryStatusEx's MEMORYSTATUSEX: only dwLength, dwMemoryLoad and the physical sizes are filled. */
typedef struct { uint32_t length, load; uint64_t totalPhys, availPhys, rest[5]; } MEMORYSTATUSEX;

#include <stdio.h>
#include <string.h>

/* From /proc/meminfo: the share of physical memory in use. */
int32_t GlobalMemoryStatusEx(MEMORYSTATUSEX *status)
{
    FILE *f = fopen("/proc/meminfo", "r");
    if (!f || !status) return 0;
    char line[256];
    uint64_t total = 0, available = 0;
    while (fgets(line, sizeof line, f)) {
        sscanf(line, "MemTotal: %lu kB", &total);
        sscanf(line, "MemAvailable: %lu kB", &available);
    }
    fclose(f);
    if (total == 0) return 0;
    status->totalPhys = total * 1024;
    status->availPhys = available * 1024;
    status->load = (uint32_t)((total - available) * 100 / total);
    return 1;
}

/* From /proc/stat: idle, kernel (which includes idle, as on Windows) and user time, in 100 ns units. */
int32_t GetSystemTimes(uint64_t *idle, uint64_t *kernel, uint64_t *user)
{
    FILE *f = fopen("/proc/stat", "r");
    if (!f) return 0;
    unsigned long long u, n, s, i, w = 0, irq = 0, soft = 0;
    int read = fscanf(f, "cpu %llu %llu %llu %llu %llu %llu %llu", &u, &n, &s, &i, &w, &irq, &soft);
    fclose(f);
    if (read < 4) return 0;
    /* USER_HZ ticks of 10 ms are 100,000 units of 100 ns. */
    *idle = (i + w) * 100000ULL;
    *kernel = (s + irq + soft + i + w) * 100000ULL;
    *user = (u + n) * 100000ULL;
    return 1;
}

/* From /proc/uptime: milliseconds since the machine started. */
uint64_t GetTickCount64(void)
{
    FILE *f = fopen("/proc/uptime", "r");
    double seconds = 0;
    if (f) { if (fscanf(f, "%lf", &seconds) != 1) seconds = 0; fclose(f); }
    return (uint64_t)(seconds * 1000);
}
