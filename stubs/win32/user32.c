/*
 * Stand-in for the user32.dll functions Skylight's Platform code calls, for running under Mono on
 * Linux. No input device or Windows desktop is rebuilt: SendInput appends the INPUT records it is
 * given to sendinput.log in the app data folder (Brarafen) and returns their count; the cursor is
 * the X pointer, always the standard arrow; the clipboard sequence number counts the calls that
 * ask for it; the input desktop is always the user's; there is one display mode at 60 Hz. Built
 * with gcc into the program's folder as libuser32.so.
 */
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef struct { int32_t x, y; } POINT;
typedef struct { uint32_t cbSize, flags; void *hCursor; POINT ptScreenPos; } CURSORINFO;
typedef struct { int32_t dx, dy; uint32_t mouseData, dwFlags, time; uintptr_t dwExtraInfo; } MOUSEINPUT;
typedef struct { uint16_t wVk, wScan; uint32_t dwFlags, time; uintptr_t dwExtraInfo; } KEYBDINPUT;
typedef struct { uint32_t type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;

/* The app data folder as Mono names it: $XDG_CONFIG_HOME, else ~/.config. */
static FILE *OpenLog(void)
{
    char path[4096];
    const char *config = getenv("XDG_CONFIG_HOME");
    const char *home = getenv("HOME");
    if (config && *config) snprintf(path, sizeof path, "%s/Brarafen", config);
    else snprintf(path, sizeof path, "%s/.config/Brarafen", home ? home : ".");
    mkdir(path, 0700);
    strncat(path, "/sendinput.log", sizeof path - strlen(path) - 1);
    return fopen(path, "a");
}

uint32_t SendInput(uint32_t count, const INPUT *inputs, int32_t size)
{
    if (size != (int32_t)sizeof(INPUT)) return 0;
    FILE *log = OpenLog();
    if (!log) return 0;
    for (uint32_t i = 0; i < count; i++) {
        const INPUT *in = &inputs[i];
        if (in->type == 0)
            fprintf(log, "mouse dx=%d dy=%d data=%d flags=0x%x\n", in->u.mi.dx, in->u.mi.dy, (int32_t)in->u.mi.mouseData, in->u.mi.dwFlags);
        else if (in->type == 1)
            fprintf(log, "key vk=0x%x scan=0x%x flags=0x%x\n", in->u.ki.wVk, in->u.ki.wScan, in->u.ki.dwFlags);
    }
    fclose(log);
    return count;
}

/* Standard cursors: a fixed handle per IDC_ resource id. */
void *LoadCursorW(void *instance, uintptr_t name) { return instance ? NULL : (void *)(0x10000 + name); }

/* The X pointer, through libX11 when it can be loaded. */
static int PointerPosition(POINT *p)
{
    static void *(*open)(const char *);
    static unsigned long (*root)(void *);
    static int (*query)(void *, unsigned long, unsigned long *, unsigned long *, int *, int *, int *, int *, unsigned int *);
    static void *display;
    if (!display) {
        void *x11 = dlopen("libX11.so.6", RTLD_LAZY);
        if (!x11) return 0;
        open = (void *(*)(const char *))dlsym(x11, "XOpenDisplay");
        root = (unsigned long (*)(void *))dlsym(x11, "XDefaultRootWindow");
        query = (int (*)(void *, unsigned long, unsigned long *, unsigned long *, int *, int *, int *, int *, unsigned int *))dlsym(x11, "XQueryPointer");
        if (!open || !root || !query || !(display = open(NULL))) return 0;
    }
    unsigned long r, c; int rx, ry, wx, wy; unsigned int mask;
    if (!query(display, root(display), &r, &c, &rx, &ry, &wx, &wy, &mask)) return 0;
    p->x = rx; p->y = ry;
    return 1;
}

int32_t GetCursorInfo(CURSORINFO *info)
{
    if (!info || info->cbSize != sizeof(CURSORINFO) || !PointerPosition(&info->ptScreenPos)) return 0;
    info->flags = 1; /* CURSOR_SHOWING */
    info->hCursor = LoadCursorW(NULL, 32512); /* IDC_ARROW */
    return 1;
}

uint32_t GetClipboardSequenceNumber(void)
{
    static uint32_t calls;
    return __atomic_add_fetch(&calls, 1, __ATOMIC_SEQ_CST);
}

void *OpenInputDesktop(uint32_t flags, int32_t inherit, uint32_t access) { return (void *)1; }
int32_t CloseDesktop(void *desktop) { return 1; }

/* The current mode's refresh rate; the other DEVMODE fields are left as given. */
int32_t EnumDisplaySettingsW(const uint16_t *device, uint32_t mode, uint8_t *devmode)
{
    if (!devmode) return 0;
    uint32_t frequency = 60;
    memcpy(devmode + 184, &frequency, 4); /* dmDisplayFrequency */
    return 1;
}
