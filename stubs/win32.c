/* Stand-in: user32.dll ve shell32.dll yerine Xlib (libuser32.so, libshell32.so).
   Pencere = X ust penceresi; simge = dosya yolu, WM_SETICON_BIG/SMALL ozelligine yazilir. */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <stdint.h>
#include <string.h>
#include <unistd.h>

typedef int (*EnumProc)(intptr_t hwnd, intptr_t lParam);

static Display *dpy;

static int ignore_error(Display *d, XErrorEvent *e)
{
    return 0;                                   /* kapanmis pencere: yok say */
}

static Display *display(void)
{
    if (!dpy && (dpy = XOpenDisplay(NULL)))
        XSetErrorHandler(ignore_error);
    return dpy;
}

int EnumWindows(EnumProc proc, intptr_t lParam)
{
    Window root, parent, *children = NULL;
    unsigned int n = 0, i;
    if (!display() || !XQueryTree(dpy, DefaultRootWindow(dpy), &root, &parent, &children, &n))
        return 0;
    for (i = 0; i < n && proc(children[i], lParam); i++)
        ;
    if (children)
        XFree(children);
    return 1;
}

int IsWindowVisible(intptr_t hwnd)
{
    XWindowAttributes a;
    return display() && XGetWindowAttributes(dpy, hwnd, &a) && a.map_state == IsViewable;
}

uint32_t GetWindowThreadProcessId(intptr_t hwnd, uint32_t *pid)
{
    Atom type;
    int format;
    unsigned long count, after;
    unsigned char *data = NULL;
    *pid = 0;
    if (display() && XGetWindowProperty(dpy, hwnd, XInternAtom(dpy, "_NET_WM_PID", False), 0, 1, False,
                                        XA_CARDINAL, &type, &format, &count, &after, &data) == Success && data)
    {
        if (count)
            *pid = (uint32_t)*(unsigned long *)data;
        XFree(data);
    }
    return *pid;
}

/* 0x80 WM_SETICON: wParam 1 buyuk, 0 kucuk simge */
intptr_t SendMessage(intptr_t hwnd, uint32_t msg, intptr_t wParam, intptr_t lParam)
{
    if (msg != 0x80 || !lParam || !display())
        return 0;
    XChangeProperty(dpy, hwnd, XInternAtom(dpy, wParam == 1 ? "WM_SETICON_BIG" : "WM_SETICON_SMALL", False),
                    XA_STRING, 8, PropModeReplace, (unsigned char *)lParam, strlen((char *)lParam));
    XFlush(dpy);
    return 0;
}

/* 3 SW_SHOWMAXIMIZED: pencere yoneticisi yok, ekrani kaplasin */
int ShowWindow(intptr_t hwnd, int cmd)
{
    if (cmd != 3 || !display())
        return 0;
    XMoveResizeWindow(dpy, hwnd, 0, 0, DisplayWidth(dpy, DefaultScreen(dpy)), DisplayHeight(dpy, DefaultScreen(dpy)));
    XFlush(dpy);
    return 1;
}

intptr_t ExtractIcon(intptr_t hInst, const char *file, int index)
{
    return file && access(file, R_OK) == 0 ? (intptr_t)strdup(file) : 0;
}
