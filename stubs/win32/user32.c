/* Stand-in for the Windows user32.dll and kernel32.dll functions that the programs call, built as
 * libuser32.dll.so for this machine. Calls that would show something, raise a window or inject
 * input print one line to stderr saying what was done. Windows are modelled plainly: each running
 * process is one visible top-level window, its HWND is the pid and its title the process name. */
#include <ctype.h>
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* UTF-16 (as the callers pass it) to UTF-8, for printing. */
static void to_utf8(const uint16_t *in, char *out, size_t size)
{
    size_t n = 0;
    for (; in && *in && n + 4 < size; in++) {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++in - 0xDC00);
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | c >> 6); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[n++] = (char)(0xE0 | c >> 12); out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else { out[n++] = (char)(0xF0 | c >> 18); out[n++] = (char)(0x80 | (c >> 12 & 0x3F)); out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[n] = 0;
}

/* Nobody is there to press a button, so the box is printed and answered with IDOK at once. */
int MessageBoxW(intptr_t hwnd, const uint16_t *text, const uint16_t *caption, unsigned type)
{
    char t[4096], c[512];
    to_utf8(text, t, sizeof t);
    to_utf8(caption, c, sizeof c);
    fprintf(stderr, "MessageBoxW: [%s] %s (type 0x%x)\n", c, t, type);
    return 1;
}

/* The process name as /proc keeps it, or an empty string once the process is gone or has ended
 * and waits to be reaped: its window is gone with it. */
static void process_name(intptr_t hwnd, char *out, size_t size)
{
    char path[64], stat[512], *open, *close;
    size_t n = 0;
    snprintf(path, sizeof path, "/proc/%ld/stat", (long)hwnd);
    FILE *f = fopen(path, "r");
    out[0] = 0;
    if (!f) return;
    /* "pid (name) state ...": the name may itself hold parentheses, so the last ')' ends it. */
    if (fgets(stat, sizeof stat, f) && (open = strchr(stat, '(')) && (close = strrchr(stat, ')')) && close[2] != 'Z') {
        for (open++; open < close && n + 1 < size; open++) out[n++] = *open;
        out[n] = 0;
    }
    fclose(f);
}

typedef int (*enum_windows_proc)(intptr_t hwnd, intptr_t lparam);

int EnumWindows(enum_windows_proc callback, intptr_t lparam)
{
    DIR *proc = opendir("/proc");
    struct dirent *entry;
    if (!proc) return 0;
    while ((entry = readdir(proc)))
        if (isdigit((unsigned char)entry->d_name[0]) && !callback(atol(entry->d_name), lparam))
            break;
    closedir(proc);
    return 1;
}

unsigned GetWindowThreadProcessId(intptr_t hwnd, unsigned *pid)
{
    if (pid) *pid = (unsigned)hwnd;
    return (unsigned)hwnd;
}

int IsWindowVisible(intptr_t hwnd)
{
    char name[64];
    process_name(hwnd, name, sizeof name);
    return name[0] != 0;
}

int GetWindowTextW(intptr_t hwnd, uint16_t *text, int max)
{
    char name[64];
    int n = 0;
    process_name(hwnd, name, sizeof name);
    for (; name[n] && n < max - 1; n++) text[n] = (unsigned char)name[n];
    if (max > 0) text[n] = 0;
    return n;
}

int IsIconic(intptr_t hwnd) { (void)hwnd; return 0; }

int ShowWindow(intptr_t hwnd, int command)
{
    fprintf(stderr, "ShowWindow: window %ld, command %d\n", (long)hwnd, command);
    return 1;
}

/* The window last raised is the one in front. */
static intptr_t foreground;

int SetForegroundWindow(intptr_t hwnd)
{
    char name[64];
    process_name(hwnd, name, sizeof name);
    fprintf(stderr, "SetForegroundWindow: raised window %ld (%s)\n", (long)hwnd, name);
    if (name[0]) foreground = hwnd;
    return name[0] != 0;
}

intptr_t GetForegroundWindow(void) { return foreground; }

/* Each window covers the screen, so screen and client coordinates are the same. */
int ScreenToClient(intptr_t hwnd, void *point) { (void)hwnd; (void)point; return 1; }

/* Input reaches no real window: each event is printed as it was handed over. */
typedef struct {
    uint32_t type;
    union {
        struct { int32_t dx, dy; uint32_t data, flags, time; uintptr_t extra; } mi;
        struct { uint16_t vk, scan; uint32_t flags, time; uintptr_t extra; } ki;
    } u;
} INPUT;

unsigned SendInput(unsigned count, const INPUT *inputs, int size)
{
    for (unsigned i = 0; i < count; i++) {
        const INPUT *in = (const INPUT *)((const char *)inputs + (size_t)i * size);
        if (in->type == 1)
            fprintf(stderr, "SendInput: key %u, flags 0x%x\n", in->u.ki.vk, in->u.ki.flags);
        else
            fprintf(stderr, "SendInput: mouse %d,%d, flags 0x%x\n", in->u.mi.dx, in->u.mi.dy, in->u.mi.flags);
    }
    return count;
}

int PostMessageW(intptr_t hwnd, unsigned message, uintptr_t wparam, intptr_t lparam)
{
    fprintf(stderr, "PostMessageW: window %ld, message 0x%x, wParam %lu, lParam 0x%lx\n",
            (long)hwnd, message, (unsigned long)wparam, (unsigned long)lparam);
    return IsWindowVisible(hwnd);
}

/* kernel32: there is no console to attach to; the process writes to the terminal it has. */
int AttachConsole(int pid) { (void)pid; return 0; }
