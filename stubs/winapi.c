/*
 * Stand-in for the Windows API under Mono on Linux (Mono provides no kernel32, user32, uxtheme or
 * dwmapi). One small library holds just the functions the program DllImports; the program's
 * config file maps those DLL names onto it with <dllmap>. Built by Diagnostics/Diagnostics.csproj
 * (target BuildNativeStubs) with gcc into the output folder as libwinapi.so.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/syscall.h>
#include <unistd.h>
#include <X11/Xlib.h>

/* ---- kernel32 ---- */

/* A bare file name is looked up in the working directory first (the Windows folder is the empty
   path under Mono), then along the loader's usual search path. */
void *LoadLibraryA(const char *name)
{
    if (name == NULL) return NULL;
    if (strchr(name, '/') == NULL) {
        char local[4096];
        snprintf(local, sizeof local, "./%s", name);
        void *h = dlopen(local, RTLD_NOW | RTLD_LOCAL);
        if (h != NULL) return h;
    }
    return dlopen(name, RTLD_NOW | RTLD_LOCAL);
}

void *GetProcAddress(void *module, const char *name)
{
    return module != NULL && name != NULL ? dlsym(module, name) : NULL;
}

int FreeLibrary(void *module)
{
    return module != NULL && dlclose(module) == 0;
}

uint32_t GetCurrentThreadId(void)
{
    return (uint32_t)syscall(SYS_gettid);
}

/* ---- user32 ---- */

/* A window handle here is an X window id: Mono's WinForms and Avalonia both hand those out on X11.
   The library keeps its own display connection; with no display every call answers as Windows
   does when there is nothing to do. */
static Display *dpy;
static XErrorHandler previous_handler;

/* Errors on this library's own connection (a window that went away) are ignored; others go to the
   handler that was installed before. */
static int on_x_error(Display *d, XErrorEvent *e)
{
    return d == dpy || previous_handler == NULL ? 0 : previous_handler(d, e);
}

static Display *display(void)
{
    if (dpy == NULL && getenv("DISPLAY") != NULL) {
        dpy = XOpenDisplay(NULL);
        if (dpy != NULL) previous_handler = XSetErrorHandler(on_x_error);
    }
    return dpy;
}

/* SetParent: the window moves into the new parent at its top-left corner and is mapped, so a
   WinForms panel shows inside the Avalonia window. Returns the previous parent. */
uintptr_t SetParent(uintptr_t child, uintptr_t parent)
{
    Display *d = display();
    if (d == NULL || child == 0) return 0;
    Window root, old = 0, *kids = NULL;
    unsigned int n = 0;
    if (XQueryTree(d, (Window)child, &root, &old, &kids, &n) && kids != NULL) XFree(kids);
    XReparentWindow(d, (Window)child, parent != 0 ? (Window)parent : DefaultRootWindow(d), 0, 0);
    XMapWindow(d, (Window)child);
    XFlush(d);
    return old;
}

uintptr_t GetFocus(void)
{
    Display *d = display();
    Window w = 0;
    int revert;
    if (d != NULL) XGetInputFocus(d, &w, &revert);
    return w == PointerRoot || w == None ? 0 : w;
}

uintptr_t SetFocus(uintptr_t hwnd)
{
    Display *d = display();
    uintptr_t old = GetFocus();
    if (d != NULL && hwnd != 0) {
        XSetInputFocus(d, (Window)hwnd, RevertToParent, CurrentTime);
        XFlush(d);
    }
    return old;
}

/* Window style bits (GWL_STYLE, GWL_EXSTYLE…) are kept per window, as Windows keeps them. */
#define LONG_SLOTS 256
static struct { uintptr_t hwnd; int index; int32_t value; } longs[LONG_SLOTS];

int32_t GetWindowLong(uintptr_t hwnd, int index)
{
    for (int i = 0; i < LONG_SLOTS; i++)
        if (longs[i].hwnd == hwnd && longs[i].index == index) return longs[i].value;
    return 0;
}

int32_t SetWindowLong(uintptr_t hwnd, int index, int32_t value)
{
    int free_slot = -1;
    for (int i = 0; i < LONG_SLOTS; i++) {
        if (longs[i].hwnd == hwnd && longs[i].index == index) {
            int32_t old = longs[i].value;
            longs[i].value = value;
            return old;
        }
        if (longs[i].hwnd == 0 && free_slot < 0) free_slot = i;
    }
    if (free_slot < 0) free_slot = (int)(hwnd % LONG_SLOTS);
    longs[free_slot].hwnd = hwnd;
    longs[free_slot].index = index;
    longs[free_slot].value = value;
    return 0;
}

/* The scroll bars of a WinForms control are drawn by Mono's WinForms; the style bit records the
   request (WS_HSCROLL 0x00100000, WS_VSCROLL 0x00200000; SB_HORZ 0, SB_VERT 1, SB_BOTH 3). */
int ShowScrollBar(uintptr_t hwnd, int bar, int show)
{
    int32_t bits = bar == 0 ? 0x00100000 : bar == 1 ? 0x00200000 : 0x00300000;
    int32_t style = GetWindowLong(hwnd, -16);
    SetWindowLong(hwnd, -16, show ? style | bits : style & ~bits);
    return 1;
}

/* The screen's DPI from its size in millimetres; 96 without a display. */
int GetDpiForWindow(uintptr_t hwnd)
{
    (void)hwnd;
    Display *d = display();
    if (d == NULL) return 96;
    int s = DefaultScreen(d), mm = DisplayWidthMM(d, s);
    int dpi = mm > 0 ? (int)(DisplayWidth(d, s) * 25.4 / mm + 0.5) : 96;
    return dpi < 96 ? 96 : dpi;
}

/* Scroll bar and frame metrics at 96 DPI, scaled. */
int GetSystemMetricsForDpi(int index, int dpi)
{
    int base;
    switch (index) {
    case 2: case 3: case 20: case 21: base = 17; break; /* SM_CXVSCROLL, SM_CYHSCROLL, arrows */
    case 5: case 6: base = 1; break;                    /* SM_CXBORDER, SM_CYBORDER */
    case 4: base = 23; break;                           /* SM_CYCAPTION */
    default: return 0;
    }
    return base * dpi / 96;
}

/* SWP_NOSIZE 0x1, SWP_NOMOVE 0x2. */
int SetWindowPos(uintptr_t hwnd, uintptr_t after, int x, int y, int cx, int cy, unsigned flags)
{
    (void)after;
    Display *d = display();
    if (d == NULL || hwnd == 0) return 1;
    if (!(flags & 2)) XMoveWindow(d, (Window)hwnd, x, y);
    if (!(flags & 1) && cx > 0 && cy > 0) XResizeWindow(d, (Window)hwnd, (unsigned)cx, (unsigned)cy);
    XFlush(d);
    return 1;
}

/* Messages to a Mono WinForms window (EM_SETCUEBANNER, WM_SETREDRAW…) have no native receiver:
   0, as Windows answers a message nothing handles. */
intptr_t SendMessage(uintptr_t hwnd, int msg, intptr_t wparam, intptr_t lparam)
{
    (void)hwnd; (void)msg; (void)wparam; (void)lparam;
    return 0;
}

/* No thread message hook exists under X11: NULL, as Windows returns when a hook can't be set. */
uintptr_t SetWindowsHookEx(int id, void *proc, uintptr_t module, uint32_t thread)
{
    (void)id; (void)proc; (void)module; (void)thread;
    return 0;
}

intptr_t CallNextHookEx(uintptr_t hook, int code, intptr_t wparam, intptr_t lparam)
{
    (void)hook; (void)code; (void)wparam; (void)lparam;
    return 0;
}

/* The text goes to standard error (UTF-16 as in Windows, written as UTF-8); the answer is IDOK. */
static void put_utf16(const uint16_t *s)
{
    for (; s != NULL && *s; s++) {
        unsigned c = *s;
        if (c < 0x80) fputc((int)c, stderr);
        else if (c < 0x800) { fputc(0xC0 | (c >> 6), stderr); fputc(0x80 | (c & 0x3F), stderr); }
        else { fputc(0xE0 | (c >> 12), stderr); fputc(0x80 | ((c >> 6) & 0x3F), stderr); fputc(0x80 | (c & 0x3F), stderr); }
    }
}

int MessageBoxW(uintptr_t hwnd, const uint16_t *text, const uint16_t *caption, unsigned type)
{
    (void)hwnd; (void)type;
    put_utf16(caption);
    fputs(": ", stderr);
    put_utf16(text);
    fputc('\n', stderr);
    return 1;
}

/* ---- uxtheme, dwmapi: themes and frame colours belong to the X11 window manager: S_OK ---- */

int SetWindowTheme(uintptr_t hwnd, const uint16_t *app, const uint16_t *list)
{
    (void)hwnd; (void)app; (void)list;
    return 0;
}

int DwmSetWindowAttribute(uintptr_t hwnd, int attribute, const void *value, int size)
{
    (void)hwnd; (void)attribute; (void)value; (void)size;
    return 0;
}
