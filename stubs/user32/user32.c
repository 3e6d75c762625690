/* Stand-in for Windows Explorer's desktop and user32.dll: a plain pretend desktop (Progman with
   SHELLDLL_DefView and WorkerW) that records the parents and styles the program sets. Mono loads
   it as libuser32.so for the program's DllImport("user32.dll"). */
#include <stdint.h>
#include <stddef.h>

typedef intptr_t handle;
typedef uint16_t wchar;
enum { PROGMAN = 0x10010, DEFVIEW = 0x10020, WORKERW = 0x10030, SLOTS = 256 };

static struct { handle window, parent; int style, extended; } windows[SLOTS];

static int named(const wchar *text, const char *name) {
    if (text == NULL) return 0;
    while (*name && *text == (wchar)*name) { text++; name++; }
    return *text == 0 && *name == 0;
}

static int slot(handle window) {
    int free = -1;
    for (int i = 0; i < SLOTS; i++) {
        if (windows[i].window == window) return i;
        if (free < 0 && windows[i].window == 0) free = i;
    }
    if (free >= 0) windows[free].window = window;
    return free;
}

handle FindWindow(const wchar *cls, const wchar *title) { return named(cls, "Progman") ? PROGMAN : 0; }

handle FindWindowEx(handle parent, handle after, const wchar *cls, const wchar *title) {
    if (parent != PROGMAN || after != 0) return 0;
    if (named(cls, "SHELLDLL_DefView")) return DEFVIEW;
    return named(cls, "WorkerW") ? WORKERW : 0;
}

int EnumWindows(int (*callback)(handle, handle), handle argument) { callback(PROGMAN, argument); return 1; }

handle SendMessageTimeout(handle window, unsigned message, handle w, void *l, unsigned flags, unsigned timeout, handle *result) {
    *result = 0;
    return 1;
}

handle SetParent(handle child, handle parent) {
    int i = slot(child);
    if (i < 0) return 0;
    handle old = windows[i].parent;
    windows[i].parent = parent;
    return old;
}

handle GetParent(handle window) { int i = slot(window); return i < 0 ? 0 : windows[i].parent; }

int GetWindowLong(handle window, int index) {
    int i = slot(window);
    return i < 0 ? 0 : index == -16 ? windows[i].style : index == -20 ? windows[i].extended : 0;
}

int SetWindowLong(handle window, int index, int value) {
    int i = slot(window), old = GetWindowLong(window, index);
    if (i >= 0 && index == -16) windows[i].style = value;
    if (i >= 0 && index == -20) windows[i].extended = value;
    return old;
}

int SetLayeredWindowAttributes(handle window, unsigned key, unsigned char alpha, unsigned flags) { return 1; }
int SetWindowPos(handle window, handle after, int x, int y, int w, int h, unsigned flags) { return 1; }
int ScreenToClient(handle window, void *point) { return 1; }
handle GetForegroundWindow(void) { return 0; }
int GetWindowRect(handle window, void *rect) { return 0; }
int GetClassName(handle window, wchar *name, int size) { return 0; }
