/* Stand-in for the Windows user32.dll and kernel32.dll functions that the programs call, built as
 * libuser32.dll.so for this machine. Calls that would show something print one line to stderr
 * saying what was done. */
#include <stdint.h>
#include <stdio.h>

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
