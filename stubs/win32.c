/* Stand-in for the three Windows libraries the launcher imports, for Mono on Linux.
   stubs/run compiles it once and lays it out under every name Mono looks for:
   - kernel32 LoadLibraryExW: preloaded (LD_PRELOAD), since Mono looks kernel32 names up in
     its own process; dlopens the named library, 0 when it can't.
   - user32 SetWindowPos: moves and sizes the window's top-level X11 window.
   - xinput1_4 XInputGetState: controller 0, its state read from the text file named by
     PAD_STATE ("buttons lx ly" in C number syntax); no file: not connected. */
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <X11/Xlib.h>

void *LoadLibraryExW(const uint16_t *path, void *file, uint32_t flags)
{
    char name[4096];
    size_t n = 0;
    (void)file; (void)flags;
    /* UTF-16 to UTF-8; a surrogate pair makes one code point. */
    for (; *path && n + 4 < sizeof name; path++) {
        uint32_t c = *path;
        if (c >= 0xD800 && c < 0xDC00 && path[1] >= 0xDC00 && path[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++path - 0xDC00);
        if (c < 0x80) name[n++] = (char)c;
        else if (c < 0x800) { name[n++] = (char)(0xC0 | c >> 6); name[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { name[n++] = (char)(0xE0 | c >> 12); name[n++] = (char)(0x80 | (c >> 6 & 0x3F)); name[n++] = (char)(0x80 | (c & 0x3F)); }
        else { name[n++] = (char)(0xF0 | c >> 18); name[n++] = (char)(0x80 | (c >> 12 & 0x3F)); name[n++] = (char)(0x80 | (c >> 6 & 0x3F)); name[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    name[n] = 0;
    return dlopen(name, RTLD_NOW);
}

int SetWindowPos(uintptr_t window, uintptr_t after, int x, int y, int width, int height, unsigned flags)
{
    Display *display = XOpenDisplay(NULL);
    Window w = (Window)window, root, parent, *children;
    unsigned count;
    (void)after; (void)flags;
    if (!display) return 0;
    /* The form's handle is a child of the window the window manager sees. */
    while (XQueryTree(display, w, &root, &parent, &children, &count)) {
        if (children) XFree(children);
        if (parent == root || parent == 0) break;
        w = parent;
    }
    XMoveResizeWindow(display, w, x, y, (unsigned)width, (unsigned)height);
    XCloseDisplay(display);
    return 1;
}

struct XInputState {
    uint32_t packet;
    uint16_t buttons;
    uint8_t left_trigger, right_trigger;
    int16_t lx, ly, rx, ry;
};

unsigned XInputGetState(unsigned user, struct XInputState *state)
{
    static uint32_t packet;
    const char *path = getenv("PAD_STATE");
    FILE *f = user == 0 && path ? fopen(path, "r") : NULL;
    long buttons = 0, lx = 0, ly = 0;
    if (!f) return 1167; /* ERROR_DEVICE_NOT_CONNECTED */
    if (fscanf(f, "%li %li %li", &buttons, &lx, &ly) < 1) buttons = 0;
    fclose(f);
    memset(state, 0, sizeof *state);
    state->packet = ++packet;
    state->buttons = (uint16_t)buttons;
    state->lx = (int16_t)lx;
    state->ly = (int16_t)ly;
    return 0;
}
