/* Stand-in for Windows' user32.dll under Mono on Linux: the window calls that CyriFen.Program
 * makes, done on the X display over Xlib. Built beside CyriFen.exe as user32.dll:
 *   gcc -shared -fPIC -o <out>/user32.dll stubs/user32.c -lX11
 * A window handle is the X window id. */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int (*EnumWindowsProc)(void *hWnd, void *lParam);

#define WM_CLOSE 0x0010

static Display *dpy;
static pthread_once_t once = PTHREAD_ONCE_INIT;
static int (*previous_handler)(Display *, XErrorEvent *);

/* A window may go away between two calls; errors on this stand-in's own connection are ignored,
 * those of the program's other connections go to the handler that was there before. */
static int on_error(Display *d, XErrorEvent *e) {
    if (d == dpy) return 0;
    return previous_handler ? previous_handler(d, e) : 0;
}

static void open_display(void) {
    dpy = XOpenDisplay(NULL);
    if (dpy) previous_handler = XSetErrorHandler(on_error);
}

static Display *display(void) {
    pthread_once(&once, open_display);
    return dpy;
}

int EnumWindows(EnumWindowsProc cb, void *lParam) {
    Display *d = display();
    Window root, parent, *children = NULL;
    unsigned int n = 0;
    if (!d || !XQueryTree(d, DefaultRootWindow(d), &root, &parent, &children, &n)) return 0;
    for (unsigned int i = 0; i < n; i++)
        if (!cb((void *)(uintptr_t)children[i], lParam)) break;
    if (children) XFree(children);
    return 1;
}

/* The window's title in UTF-8, from _NET_WM_NAME, else WM_NAME; free it with free(). */
static char *window_title(Display *d, Window w) {
    Atom type;
    int format;
    unsigned long count, after;
    unsigned char *value = NULL;
    if (XGetWindowProperty(d, w, XInternAtom(d, "_NET_WM_NAME", False), 0, 4096, False,
                           XInternAtom(d, "UTF8_STRING", False), &type, &format, &count, &after,
                           &value) == Success && value && format == 8) {
        char *title = strdup((char *)value);
        XFree(value);
        return title;
    }
    if (value) XFree(value);
    XTextProperty prop;
    char **list = NULL;
    int items = 0;
    char *title = NULL;
    if (!XGetWMName(d, w, &prop)) return NULL;
    if (Xutf8TextPropertyToTextList(d, &prop, &list, &items) >= Success && items > 0 && list)
        title = strdup(list[0]);
    if (list) XFreeStringList(list);
    XFree(prop.value);
    return title;
}

int GetWindowText(void *hWnd, uint16_t *text, int count) {
    Display *d = display();
    if (!text || count <= 0) return 0;
    text[0] = 0;
    if (!d) return 0;
    char *title = window_title(d, (Window)(uintptr_t)hWnd);
    if (!title) return 0;
    int len = 0;
    for (const unsigned char *s = (const unsigned char *)title; *s;) {
        uint32_t c;
        int extra;
        if (*s < 0x80) { c = *s; extra = 0; }
        else if ((*s & 0xE0) == 0xC0) { c = *s & 0x1F; extra = 1; }
        else if ((*s & 0xF0) == 0xE0) { c = *s & 0x0F; extra = 2; }
        else { c = *s & 0x07; extra = 3; }
        s++;
        for (; extra > 0 && (*s & 0xC0) == 0x80; extra--) c = (c << 6) | (*s++ & 0x3F);
        if (c >= 0x10000) {
            if (len + 2 > count - 1) break;
            c -= 0x10000;
            text[len++] = (uint16_t)(0xD800 | (c >> 10));
            text[len++] = (uint16_t)(0xDC00 | (c & 0x3FF));
        } else {
            if (len + 1 > count - 1) break;
            text[len++] = (uint16_t)c;
        }
    }
    text[len] = 0;
    free(title);
    return len;
}

int IsWindowVisible(void *hWnd) {
    Display *d = display();
    XWindowAttributes attrs;
    return d && XGetWindowAttributes(d, (Window)(uintptr_t)hWnd, &attrs) &&
           attrs.map_state == IsViewable;
}

/* Only WM_CLOSE is posted by the launcher: it becomes the ICCCM WM_DELETE_WINDOW request. */
int PostMessage(void *hWnd, unsigned int msg, void *wParam, void *lParam) {
    Display *d = display();
    if (!d || msg != WM_CLOSE) return 0;
    XEvent ev;
    memset(&ev, 0, sizeof ev);
    ev.xclient.type = ClientMessage;
    ev.xclient.window = (Window)(uintptr_t)hWnd;
    ev.xclient.message_type = XInternAtom(d, "WM_PROTOCOLS", False);
    ev.xclient.format = 32;
    ev.xclient.data.l[0] = (long)XInternAtom(d, "WM_DELETE_WINDOW", False);
    ev.xclient.data.l[1] = CurrentTime;
    int ok = XSendEvent(d, ev.xclient.window, False, NoEventMask, &ev);
    XSync(d, False);
    return ok != 0;
}

int MoveWindow(void *hWnd, int x, int y, int width, int height, int repaint) {
    Display *d = display();
    if (!d) return 0;
    XMoveResizeWindow(d, (Window)(uintptr_t)hWnd, x, y, (unsigned)width, (unsigned)height);
    XSync(d, False);
    return 1;
}

int GetSystemMetrics(int index) {
    Display *d = display();
    if (!d) return 0;
    if (index == 0) return DisplayWidth(d, DefaultScreen(d));
    if (index == 1) return DisplayHeight(d, DefaultScreen(d));
    return 0;
}
