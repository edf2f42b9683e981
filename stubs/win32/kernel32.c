/*
 * Stand-in for kernel32.dll's SetThreadExecutionState, for running under Mono on Linux: there is
 * no power management to hold off, so it keeps the state it is given and returns the previous one,
 * as Windows does. Built with gcc into the program's folder as libkernel32.so.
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
