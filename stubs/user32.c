/*
 * Stand-in for Windows' user32.dll, built to libuser32.so, which Mono loads for the program's
 * DllImport("user32.dll"). The taskbar is a text file named by TASKBAR_CLOCK: while it exists,
 * FindWindowW finds Shell_TrayWnd, whose one child is the clock window TrayClockWClass, and the
 * clock's text is the file's first line. Text is UTF-16, as CharSet.Unicode marshals it.
 */
#include <stdio.h>
#include <stdlib.h>
#include <stdint.h>
#include <unistd.h>

typedef uint16_t wchar16;
typedef int (*EnumChildProc)(intptr_t hwnd, intptr_t lParam);

enum { TRAY = 1, CLOCK = 2 };

static const char *clock_path(void)
{
    const char *path = getenv("TASKBAR_CLOCK");
    return path && *path ? path : "/tmp/taskbar-clock.txt";
}

/* Copies a UTF-8 string as UTF-16 into out, cut to max - 1 units and ended by 0. */
static int copy_text(const char *s, wchar16 *out, int max)
{
    int n = 0;
    const unsigned char *p = (const unsigned char *)s;
    if (max <= 0) { return 0; }
    while (*p && *p != '\n' && *p != '\r' && n < max - 1)
    {
        unsigned c = *p++;
        if (c >= 0xE0 && p[0] && p[1]) { c = ((c & 0x0F) << 12) | ((p[0] & 0x3F) << 6) | (p[1] & 0x3F); p += 2; }
        else if (c >= 0xC0 && p[0]) { c = ((c & 0x1F) << 6) | (p[0] & 0x3F); p++; }
        out[n++] = (wchar16)c;
    }
    out[n] = 0;
    return n;
}

static int equals(const wchar16 *w, const char *s)
{
    while (w && *w && *s && *w == (unsigned char)*s) { w++; s++; }
    return w && *w == 0 && *s == 0;
}

intptr_t FindWindowW(const wchar16 *className, const wchar16 *windowName)
{
    (void)windowName;
    return equals(className, "Shell_TrayWnd") && access(clock_path(), F_OK) == 0 ? TRAY : 0;
}

int EnumChildWindows(intptr_t parent, EnumChildProc callback, intptr_t lParam)
{
    if (parent == TRAY) { callback(CLOCK, lParam); }
    return 1;
}

int GetClassNameW(intptr_t hwnd, wchar16 *className, int maxCount)
{
    if (hwnd == TRAY) { return copy_text("Shell_TrayWnd", className, maxCount); }
    if (hwnd == CLOCK) { return copy_text("TrayClockWClass", className, maxCount); }
    return 0;
}

int GetWindowTextW(intptr_t hwnd, wchar16 *text, int maxCount)
{
    char line[2048] = "";
    FILE *f;
    if (hwnd != CLOCK || (f = fopen(clock_path(), "r")) == NULL) { return copy_text("", text, maxCount); }
    if (!fgets(line, sizeof line, f)) { line[0] = 0; }
    fclose(f);
    return copy_text(line, text, maxCount);
}
