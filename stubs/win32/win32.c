/*
 * Stand-in for the parts of Windows' desktop API (user32, gdi32, dwmapi) that
 * src/PortalCompanions/Native.cs calls, so the program's windows run under Mono.
 * Windows is the program's host and is not rebuilt here: this keeps a list of
 * other programs' windows that a caller opens with OpenWindow, and answers the
 * window queries from it. Painting, device contexts and hotkeys succeed and do
 * nothing: it draws nothing and delivers no hotkey.
 */
#include <stdint.h>

typedef int (*EnumProc)(intptr_t hwnd, intptr_t lparam);
typedef struct { int32_t left, top, right, bottom; } Rect;
typedef struct { intptr_t handle; Rect rect; uint32_t pid; int hidden, minimised, cloaked; } Window;

#define MAX_WINDOWS 256
static Window windows[MAX_WINDOWS]; /* front to back, in the order opened */
static int count;

static Window *find(intptr_t hwnd)
{
    for (int i = 0; i < count; i++) if (windows[i].handle == hwnd) return &windows[i];
    return 0;
}

/* Opens a window behind those already open; a handle already held is updated in place. */
int OpenWindow(intptr_t hwnd, int left, int top, int right, int bottom, uint32_t pid, int hidden, int minimised, int cloaked)
{
    Window *w = find(hwnd);
    if (!w) { if (count == MAX_WINDOWS) return 0; w = &windows[count++]; }
    *w = (Window){ hwnd, { left, top, right, bottom }, pid, hidden, minimised, cloaked };
    return 1;
}

int EnumWindows(EnumProc callback, intptr_t lparam)
{
    for (int i = 0; i < count; i++) if (!callback(windows[i].handle, lparam)) break;
    return 1;
}

int IsWindowVisible(intptr_t hwnd) { Window *w = find(hwnd); return w && !w->hidden; }
int IsIconic(intptr_t hwnd) { Window *w = find(hwnd); return w && w->minimised; }

int GetWindowRect(intptr_t hwnd, Rect *rect)
{
    Window *w = find(hwnd);
    if (!w) return 0;
    *rect = w->rect;
    return 1;
}

uint32_t GetWindowThreadProcessId(intptr_t hwnd, uint32_t *pid)
{
    Window *w = find(hwnd);
    *pid = w ? w->pid : 0;
    return w ? 1 : 0;
}

/* Only attribute 14 (DWMWA_CLOAKED) is known; anything else is E_INVALIDARG. */
int32_t DwmGetWindowAttribute(intptr_t hwnd, int attribute, int32_t *value, int size)
{
    Window *w = find(hwnd);
    if (!w || attribute != 14 || size != 4) return (int32_t)0x80070057;
    *value = w->cloaked;
    return 0;
}

int SetProcessDPIAware(void) { return 1; }
intptr_t GetDC(intptr_t hwnd) { return 1; }
int ReleaseDC(intptr_t hwnd, intptr_t dc) { return 1; }
intptr_t CreateCompatibleDC(intptr_t dc) { return 2; }
intptr_t SelectObject(intptr_t dc, intptr_t object) { return 3; }
int DeleteObject(intptr_t object) { return 1; }
int DeleteDC(intptr_t dc) { return 1; }
int UpdateLayeredWindow(intptr_t hwnd, intptr_t screen, const void *dest, const void *size, intptr_t source, const void *origin, int key, const void *blend, int flags) { return 1; }
int RegisterHotKey(intptr_t hwnd, int id, uint32_t modifiers, uint32_t key) { return 1; }
int UnregisterHotKey(intptr_t hwnd, int id) { return 1; }
