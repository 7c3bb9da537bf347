/* user32 stand-in: the calls that only the GUI (011) makes, through 001's User32.
 * Registered window messages come from a table of this process, numbered from 0xC000 as on
 * Windows. Under Mono the windows are X11 windows that WinForms runs itself: no user32 window,
 * dialog or message queue exists to find, end, send to or broadcast to, and neither is there a
 * way to reach another process's windows, so those calls answer as Windows does when there is
 * no such window. The screen saver state is the X server's, read through its MIT-SCREEN-SAVER
 * extension when the display and libXss are there. */
#include <dlfcn.h>
#include <pthread.h>
#include <stdlib.h>
#include <stdint.h>
#include "win32.h"

typedef uintptr_t WPARAM;
typedef intptr_t LPARAM;
typedef intptr_t LRESULT;

#define FIRST_REGISTERED_MESSAGE 0xC000
#define LAST_REGISTERED_MESSAGE 0xFFFF
#define SPI_GETSCREENSAVERRUNNING 0x0072

static pthread_mutex_t messages_lock = PTHREAD_MUTEX_INITIALIZER;
static WCHAR **messages;
static unsigned message_count;

static WCHAR fold(WCHAR c)
{
    return (c >= 'a' && c <= 'z') ? (WCHAR)(c - 'a' + 'A') : c;
}

/* Names compare without regard to case, as Windows compares them. */
static int same_name(const WCHAR *a, const WCHAR *b)
{
    while (*a && fold(*a) == fold(*b)) {
        a++;
        b++;
    }
    return fold(*a) == fold(*b);
}

static WCHAR *copy_name(const WCHAR *name)
{
    size_t n = 0;
    WCHAR *copy;
    while (name[n])
        n++;
    copy = malloc((n + 1) * sizeof *copy);
    if (copy) {
        for (size_t i = 0; i <= n; i++)
            copy[i] = name[i];
    }
    return copy;
}

/* The same name gives the same message for the life of the process; 0 for no name or when the
 * 0xC000..0xFFFF range is used up. */
EXPORT UINT WINAPI RegisterWindowMessage(const WCHAR *name)
{
    UINT message = 0;
    if (!name || !*name)
        return 0;
    pthread_mutex_lock(&messages_lock);
    for (unsigned i = 0; i < message_count && !message; i++) {
        if (same_name(messages[i], name))
            message = FIRST_REGISTERED_MESSAGE + i;
    }
    if (!message && FIRST_REGISTERED_MESSAGE + message_count <= LAST_REGISTERED_MESSAGE) {
        WCHAR **grown = realloc(messages, (message_count + 1) * sizeof *messages);
        WCHAR *copy = copy_name(name);
        if (grown)
            messages = grown;
        if (grown && copy) {
            messages[message_count] = copy;
            message = FIRST_REGISTERED_MESSAGE + message_count++;
        } else {
            free(copy);
        }
    }
    pthread_mutex_unlock(&messages_lock);
    return message;
}

/* No other application's window can be reached: no recipient gets the message (-1). */
EXPORT long WINAPI BroadcastSystemMessage(DWORD flags, DWORD *recipients, UINT message, WPARAM wparam, LPARAM lparam)
{
    (void)flags; (void)recipients; (void)message; (void)wparam; (void)lparam;
    return -1;
}

/* The handle is no user32 window, so nothing handles the message (0). */
EXPORT LRESULT WINAPI SendMessage(HWND hwnd, UINT message, WPARAM wparam, LPARAM lparam)
{
    (void)hwnd; (void)message; (void)wparam; (void)lparam;
    return 0;
}

/* No user32 window exists to be found. */
EXPORT HWND WINAPI FindWindow(const WCHAR *class_name, const WCHAR *window_name)
{
    (void)class_name; (void)window_name;
    return NULL;
}

/* The handle is no user32 dialog: the call fails. */
EXPORT BOOL WINAPI EndDialog(HWND dialog, intptr_t result)
{
    (void)dialog; (void)result;
    return 0;
}

typedef struct {
    unsigned long window;
    int state;
    int kind;
    unsigned long til_or_since;
    unsigned long idle;
    unsigned long event_mask;
} XSS_INFO;

/* Whether the X screen saver is on (MIT-SCREEN-SAVER state ScreenSaverOn). Fails when there is
 * no display, no libXss or no extension. */
static BOOL screen_saver_running(BOOL *running)
{
    void *x11 = dlopen("libX11.so.6", RTLD_LAZY);
    void *xss = dlopen("libXss.so.1", RTLD_LAZY);
    BOOL ok = 0;
    if (x11 && xss) {
        void *(*open_display)(const char *) = (void *(*)(const char *))dlsym(x11, "XOpenDisplay");
        int (*close_display)(void *) = (int (*)(void *))dlsym(x11, "XCloseDisplay");
        unsigned long (*root_window)(void *) = (unsigned long (*)(void *))dlsym(x11, "XDefaultRootWindow");
        int (*x_free)(void *) = (int (*)(void *))dlsym(x11, "XFree");
        int (*query_extension)(void *, int *, int *) = (int (*)(void *, int *, int *))dlsym(xss, "XScreenSaverQueryExtension");
        XSS_INFO *(*alloc_info)(void) = (XSS_INFO *(*)(void))dlsym(xss, "XScreenSaverAllocInfo");
        int (*query_info)(void *, unsigned long, XSS_INFO *) = (int (*)(void *, unsigned long, XSS_INFO *))dlsym(xss, "XScreenSaverQueryInfo");
        void *display = (open_display && close_display && root_window && x_free && query_extension && alloc_info && query_info)
                        ? open_display(NULL) : NULL;
        if (display) {
            int event_base, error_base;
            XSS_INFO *info;
            if (query_extension(display, &event_base, &error_base) && (info = alloc_info()) != NULL) {
                if (query_info(display, root_window(display), info)) {
                    *running = info->state == 1; /* ScreenSaverOn */
                    ok = 1;
                }
                x_free(info);
            }
            close_display(display);
        }
    }
    if (xss)
        dlclose(xss);
    if (x11)
        dlclose(x11);
    return ok;
}

/* Only SPI_GETSCREENSAVERRUNNING, the one setting the program reads. */
EXPORT BOOL WINAPI SystemParametersInfo(UINT action, UINT uparam, void *pvparam, UINT winini)
{
    (void)uparam; (void)winini;
    if (action != SPI_GETSCREENSAVERRUNNING || !pvparam)
        return 0;
    return screen_saver_running((BOOL *)pvparam);
}
