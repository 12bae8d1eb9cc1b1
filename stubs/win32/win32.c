/* A plain stand-in for the Win32 calls (user32, kernel32, dwmapi) the launcher makes, on X11.
 * Built off Windows as libwin32stub.so and mapped by Mono's dllmap. A window handle (HWND) is an
 * X window id. The window functions do the real work through Xlib on one Display of their own.
 * Under a window manager each top-level window sits in the manager's frame: the top-level window
 * is then the client window inside it (the one with WM_STATE), as it is the root's child without.
 * Job objects, DWM, PrintWindow and icon extraction have nothing under them on X11: they answer
 * plainly (a handle, success, nothing drawn, no icons). */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/Xatom.h>
#include <pthread.h>
#include <stdint.h>
#include <unistd.h>
#include <sys/syscall.h>

typedef intptr_t HWND;
typedef int BOOL;
typedef struct { int Left, Top, Right, Bottom; } RECT;
typedef BOOL (*EnumProc)(HWND, intptr_t);

static Display *dpy;
static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static int (*previous)(Display *, XErrorEvent *);
static int failed;

static int on_error(Display *d, XErrorEvent *e) { failed = 1; return 0; }

/* Takes the display with a non-fatal error handler (a window may be gone); end() gives both back
 * and tells whether no X error came. */
static Display *begin(void)
{
    pthread_mutex_lock(&mu);
    if (!dpy) dpy = XOpenDisplay(NULL);
    failed = !dpy;
    if (dpy) previous = XSetErrorHandler(on_error);
    return dpy;
}

static BOOL end(void)
{
    if (dpy) { XSync(dpy, False); XSetErrorHandler(previous); }
    BOOL ok = !failed;
    pthread_mutex_unlock(&mu);
    return ok;
}

static Window parent_of(Display *d, Window w)
{
    Window r, p = 0, *k = NULL;
    unsigned n;
    if (XQueryTree(d, w, &r, &p, &k, &n) && k) XFree(k);
    return p;
}

static int managed(Display *d, Window w)
{
    Atom type = None; int fmt; unsigned long n, left; unsigned char *v = NULL;
    XGetWindowProperty(d, w, XInternAtom(d, "WM_STATE", False), 0, 0, False, AnyPropertyType,
                       &type, &fmt, &n, &left, &v);
    if (v) XFree(v);
    return type != None;
}

/* The client window in a manager's frame: the window with WM_STATE, at most two levels below. */
static Window client_in(Display *d, Window w, int levels)
{
    Window r, p, *k = NULL, found = 0;
    unsigned n = 0;
    if (managed(d, w)) return w;
    if (levels && XQueryTree(d, w, &r, &p, &k, &n))
        for (unsigned i = 0; i < n && !found; i++) found = client_in(d, k[i], levels - 1);
    if (k) XFree(k);
    return found;
}

static Window client_of(Display *d, Window top)
{
    Window c = client_in(d, top, 2);
    return c ? c : top;
}

/* The top-level window that holds w. */
static Window top_of(Display *d, Window w)
{
    Window p;
    while (w && (p = parent_of(d, w)) && p != DefaultRootWindow(d)) w = p;
    return w ? client_of(d, w) : 0;
}

/* ---- user32 ---- */

BOOL EnumWindows(EnumProc cb, intptr_t lp)
{
    Window r, p, *k = NULL;
    unsigned n = 0;
    Display *d = begin();
    if (d && !XQueryTree(d, DefaultRootWindow(d), &r, &p, &k, &n)) n = 0;
    for (unsigned i = 0; i < n; i++) k[i] = client_of(d, k[i]);
    end();
    for (unsigned i = 0; i < n && cb((HWND)k[i], lp); i++) {}
    if (k) XFree(k);
    return 1;
}

uint32_t GetWindowThreadProcessId(HWND h, uint32_t *pid)
{
    Atom type; int fmt; unsigned long n = 0, left; unsigned char *v = NULL;
    uint32_t p = 0;
    Display *d = begin();
    if (d && XGetWindowProperty(d, h, XInternAtom(d, "_NET_WM_PID", False), 0, 1, False, XA_CARDINAL,
                                &type, &fmt, &n, &left, &v) == Success && v && n)
        p = (uint32_t)*(unsigned long *)v;
    if (v) XFree(v);
    BOOL ok = end();
    if (pid) *pid = p;
    return !ok ? 0 : p ? p : 1;
}

int GetClassNameW(HWND h, uint16_t *buf, int max)
{
    XClassHint c = { 0 };
    int n = 0;
    Display *d = begin();
    if (d && XGetClassHint(d, h, &c) && c.res_class)
        for (; c.res_class[n] && n < max - 1; n++) buf[n] = (unsigned char)c.res_class[n];
    if (max > 0) buf[n] = 0;
    if (c.res_name) XFree(c.res_name);
    if (c.res_class) XFree(c.res_class);
    end();
    return n;
}

int GetClassName(HWND h, uint16_t *buf, int max) { return GetClassNameW(h, buf, max); }

static int attributes(HWND h, XWindowAttributes *a)
{
    Display *d = begin();
    int got = d && XGetWindowAttributes(d, h, a);
    return end() && got;
}

BOOL IsWindow(HWND h) { XWindowAttributes a; return attributes(h, &a); }
BOOL IsWindowVisible(HWND h) { XWindowAttributes a; return attributes(h, &a) && a.map_state == IsViewable; }

HWND GetParent(HWND h)
{
    Display *d = begin();
    Window p = d ? parent_of(d, h) : 0;
    if (d && (p == DefaultRootWindow(d) || top_of(d, h) == (Window)h)) p = 0;
    end();
    return (HWND)p;
}

HWND SetParent(HWND child, HWND parent)
{
    Display *d = begin();
    Window old = d ? parent_of(d, child) : 0;
    /* A framed window is withdrawn first, and the manager gives it back to the root. */
    if (d && parent && old != DefaultRootWindow(d) && top_of(d, child) == (Window)child) {
        XWithdrawWindow(d, child, DefaultScreen(d));
        for (int i = 0; i < 100 && (old = parent_of(d, child)) != DefaultRootWindow(d); i++) usleep(10000);
    }
    if (d) XReparentWindow(d, child, parent ? (Window)parent : DefaultRootWindow(d), 0, 0);
    return end() ? (HWND)old : 0;
}

/* The style values (GWL_STYLE, GWL_EXSTYLE) are only kept, per window and index. */
static struct { HWND h; int i; intptr_t v; } longs[256];
static int nlongs;

static intptr_t *long_of(HWND h, int i, int make)
{
    for (int k = 0; k < nlongs; k++) if (longs[k].h == h && longs[k].i == i) return &longs[k].v;
    if (!make || nlongs == 256) return NULL;
    longs[nlongs].h = h; longs[nlongs].i = i;
    return &longs[nlongs++].v;
}

intptr_t GetWindowLongPtrW(HWND h, int i)
{
    pthread_mutex_lock(&mu);
    intptr_t *p = long_of(h, i, 0), v = p ? *p : 0;
    pthread_mutex_unlock(&mu);
    return v;
}

intptr_t SetWindowLongPtrW(HWND h, int i, intptr_t v)
{
    pthread_mutex_lock(&mu);
    intptr_t *p = long_of(h, i, 1), old = p ? *p : 0;
    if (p) *p = v;
    pthread_mutex_unlock(&mu);
    return old;
}

BOOL SetWindowPos(HWND h, HWND after, int x, int y, int cx, int cy, uint32_t flags)
{
    Display *d = begin();
    if (d) {
        if (!(flags & 2)) XMoveWindow(d, h, x, y);                       /* SWP_NOMOVE */
        if (!(flags & 1) && cx > 0 && cy > 0) XResizeWindow(d, h, cx, cy); /* SWP_NOSIZE */
        if (flags & 0x40) XMapWindow(d, h);                               /* SWP_SHOWWINDOW */
        if (flags & 0x80) XUnmapWindow(d, h);                             /* SWP_HIDEWINDOW */
    }
    return end();
}

BOOL ShowWindow(HWND h, int cmd)
{
    Display *d = begin();
    if (d) { if (cmd == 0) XUnmapWindow(d, h); else XMapWindow(d, h); }
    return end();
}

static BOOL rect(HWND h, RECT *r, int root)
{
    XWindowAttributes a; Window c; int x = 0, y = 0;
    Display *d = begin();
    int got = d && XGetWindowAttributes(d, h, &a)
              && (!root || XTranslateCoordinates(d, h, DefaultRootWindow(d), 0, 0, &x, &y, &c));
    if (!end() || !got) return 0;
    r->Left = x; r->Top = y; r->Right = x + a.width; r->Bottom = y + a.height;
    return 1;
}

BOOL GetWindowRect(HWND h, RECT *r) { return rect(h, r, 1); }
BOOL GetClientRect(HWND h, RECT *r) { return rect(h, r, 0); }

/* WM_CLOSE (16) asks the window to close as a window manager does; other messages do nothing. */
BOOL PostMessageW(HWND h, int msg, intptr_t w, intptr_t l)
{
    if (msg != 16) return 1;
    Display *d = begin();
    if (d) {
        XEvent e = { 0 };
        e.xclient.type = ClientMessage;
        e.xclient.window = h;
        e.xclient.message_type = XInternAtom(d, "WM_PROTOCOLS", False);
        e.xclient.format = 32;
        e.xclient.data.l[0] = XInternAtom(d, "WM_DELETE_WINDOW", False);
        e.xclient.data.l[1] = CurrentTime;
        XSendEvent(d, h, False, NoEventMask, &e);
    }
    return end();
}

BOOL PostMessage(HWND h, int msg, intptr_t w, intptr_t l) { return PostMessageW(h, msg, w, l); }

/* WM_NCLBUTTONDOWN (0xA1) with HTCAPTION (2) or an edge (10 to 17) starts the window manager's own
 * move or size from the pointer (_NET_WM_MOVERESIZE), as Windows starts its loop; other messages
 * do nothing. */
intptr_t SendMessage(HWND h, int msg, intptr_t w, intptr_t l)
{
    static const long edges[] = { 7, 3, 1, 0, 2, 5, 6, 4 };   /* left, right, top, top-left, ... */
    if (msg != 0xA1 || (w != 2 && (w < 10 || w > 17))) return 0;
    Display *d = begin();
    if (d) {
        Window r, c; int x, y, wx, wy; unsigned mask;
        XEvent e = { 0 };
        XQueryPointer(d, DefaultRootWindow(d), &r, &c, &x, &y, &wx, &wy, &mask);
        e.xclient.type = ClientMessage;
        e.xclient.window = top_of(d, h);
        e.xclient.message_type = XInternAtom(d, "_NET_WM_MOVERESIZE", False);
        e.xclient.format = 32;
        e.xclient.data.l[0] = x;
        e.xclient.data.l[1] = y;
        e.xclient.data.l[2] = w == 2 ? 8 : edges[w - 10];
        e.xclient.data.l[3] = Button1;
        e.xclient.data.l[4] = 1;
        XSendEvent(d, DefaultRootWindow(d), False, SubstructureRedirectMask | SubstructureNotifyMask, &e);
    }
    end();
    return 0;
}

BOOL ReleaseCapture(void)
{
    Display *d = begin();
    if (d) XUngrabPointer(d, CurrentTime);
    return end();
}

HWND GetFocus(void)
{
    Window f = 0; int revert;
    Display *d = begin();
    if (d) XGetInputFocus(d, &f, &revert);
    if (d && f == DefaultRootWindow(d)) f = None;
    end();
    return f == None || f == PointerRoot ? 0 : (HWND)f;
}

HWND SetFocus(HWND h)
{
    HWND old = GetFocus();
    Display *d = begin();
    if (d) XSetInputFocus(d, h, RevertToParent, CurrentTime);
    end();
    return old;
}

BOOL SetForegroundWindow(HWND h)
{
    Display *d = begin();
    if (d) { XRaiseWindow(d, h); XSetInputFocus(d, h, RevertToParent, CurrentTime); }
    return end();
}

HWND GetForegroundWindow(void)
{
    Window w = (Window)GetFocus();
    Display *d = begin();
    if (d) w = top_of(d, w);
    end();
    return (HWND)w;
}

/* Nothing under these on X11. */
BOOL AttachThreadInput(uint32_t a, uint32_t b, BOOL attach) { return 1; }
BOOL FlashWindow(HWND h, BOOL invert) { return 1; }
BOOL PrintWindow(HWND h, intptr_t hdc, uint32_t flags) { return 0; }
uint32_t PrivateExtractIconsW(const uint16_t *file, int index, int cx, int cy, intptr_t *icons,
                              uint32_t *ids, uint32_t n, uint32_t flags) { return 0; }

/* ---- kernel32 (job objects: a plain handle, success) ---- */

uint32_t GetCurrentThreadId(void) { return (uint32_t)syscall(SYS_gettid); }
intptr_t CreateJobObjectW(void *attrs, const uint16_t *name) { return 1; }
BOOL SetInformationJobObject(intptr_t job, int cls, void *info, uint32_t len) { return 1; }
BOOL AssignProcessToJobObject(intptr_t job, intptr_t process) { return 1; }

/* ---- dwmapi ---- */

int DwmSetWindowAttribute(HWND h, int attr, void *value, int size) { return 0; }
