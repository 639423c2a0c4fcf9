/* Stand-in for the Windows API functions the program P/Invokes (user32.dll, gdi32.dll):
   GetDC, ReleaseDC, GetDeviceCaps (physical screen size, read from the X display),
   SetForegroundWindow and DestroyIcon. Mapped for Mono by App.config (dllmap). */
#include <dlfcn.h>
#include <stddef.h>

#define DESKTOPVERTRES 117
#define DESKTOPHORZRES 118

typedef void *(*open_display_fn)(const char *);
typedef int (*close_display_fn)(void *);
typedef int (*default_screen_fn)(void *);
typedef int (*display_size_fn)(void *, int);

static void *x11(const char *name)
{
    static void *lib;
    if (!lib) lib = dlopen("libX11.so.6", RTLD_LAZY);
    return lib ? dlsym(lib, name) : NULL;
}

/* The device context handed out is the X display itself. */
void *GetDC(void *hwnd)
{
    open_display_fn open_display = (open_display_fn)x11("XOpenDisplay");
    (void)hwnd;
    return open_display ? open_display(NULL) : NULL;
}

int ReleaseDC(void *hwnd, void *hdc)
{
    close_display_fn close_display = (close_display_fn)x11("XCloseDisplay");
    (void)hwnd;
    if (hdc && close_display) close_display(hdc);
    return 1;
}

int GetDeviceCaps(void *hdc, int index)
{
    default_screen_fn default_screen = (default_screen_fn)x11("XDefaultScreen");
    display_size_fn size = (display_size_fn)x11(index == DESKTOPHORZRES ? "XDisplayWidth" : "XDisplayHeight");
    if (!hdc || !default_screen || !size || (index != DESKTOPHORZRES && index != DESKTOPVERTRES)) return 0;
    return size(hdc, default_screen(hdc));
}

int SetForegroundWindow(void *hwnd)
{
    return hwnd != NULL;
}

int DestroyIcon(void *icon)
{
    (void)icon;
    return 1;
}
