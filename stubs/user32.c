/*
 * Stand-in for Windows' user32.dll under Mono on Linux, built to stubs/libuser32.so. It holds only the
 * calls velbeRo makes, and acts on the X server's top-level windows (the root's children):
 * window opacity is the _NET_WM_WINDOW_OPACITY property, the owner's pid comes from the X-Resource
 * extension, and a hotkey is a key grab on the root that posts WM_HOTKEY to the form through
 * Mono's _SWF_PostMessageAtom client message.
 */
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <X11/extensions/XRes.h>
#include <errno.h>
#include <pthread.h>
#include <stdlib.h>

#define GWL_EXSTYLE -20
#define LWA_ALPHA 0x2
#define WM_HOTKEY 0x0312
#define ERROR_HOTKEY_ALREADY_REGISTERED 1409
#define ERROR_INVALID_PARAMETER 87

typedef int (*EnumWindowsProc)(long hWnd, long lParam);

/* The extended style is kept here per window, as X has no such thing. */
struct style { Window window; int value; struct style *next; };
static struct style *styles;

static Display *display;
static int trapped_error;

static Display *get_display(void)
{
    if (!display)
        display = XOpenDisplay(NULL);
    return display;
}

static int trap(Display *d, XErrorEvent *e)
{
    (void)d;
    trapped_error = e->error_code;
    return 0;
}

/* Catches X errors from here to end_trap, so a window that has gone meanwhile gives a failed call
 * instead of ending the process. */
static XErrorHandler begin_trap(void)
{
    trapped_error = 0;
    return XSetErrorHandler(trap);
}

/* Runs the requests made since begin_trap and tells whether any of them failed. */
static int end_trap(Display *d, XErrorHandler previous)
{
    XSync(d, False);
    XSetErrorHandler(previous);
    return trapped_error == 0;
}

int EnumWindows(EnumWindowsProc callback, long lParam)
{
    Display *d = get_display();
    Window root, parent, *children = NULL;
    unsigned int count = 0;
    if (!d || !XQueryTree(d, DefaultRootWindow(d), &root, &parent, &children, &count))
        return 0;
    for (unsigned int i = 0; i < count; i++)
        if (!callback((long)children[i], lParam))
            break;
    if (children)
        XFree(children);
    return 1;
}

int IsWindowVisible(long hWnd)
{
    Display *d = get_display();
    XWindowAttributes attributes;
    if (!d)
        return 0;
    XErrorHandler previous = begin_trap();
    Status status = XGetWindowAttributes(d, (Window)hWnd, &attributes);
    return end_trap(d, previous) && status && attributes.map_state == IsViewable;
}

long GetForegroundWindow(void)
{
    Display *d = get_display();
    Window focus, root, parent, *children;
    unsigned int count;
    int revert;
    if (!d)
        return 0;
    XGetInputFocus(d, &focus, &revert);
    if (focus == None || focus == PointerRoot || focus == DefaultRootWindow(d))
        return 0;
    /* The focus may sit in a child window; the top-level window is the one whose parent is the root. */
    XErrorHandler previous = begin_trap();
    while (XQueryTree(d, focus, &root, &parent, &children, &count)) {
        if (children)
            XFree(children);
        if (parent == root || parent == None)
            break;
        focus = parent;
    }
    return end_trap(d, previous) ? (long)focus : 0;
}

unsigned int GetWindowThreadProcessId(long hWnd, unsigned int *processId)
{
    Display *d = get_display();
    unsigned int pid = 0;
    if (d) {
        XResClientIdSpec spec = { (XID)hWnd, XRES_CLIENT_ID_PID_MASK };
        long idCount = 0;
        XResClientIdValue *ids = NULL;
        XErrorHandler previous = begin_trap();
        if (XResQueryClientIds(d, 1, &spec, &idCount, &ids) == Success) {
            for (long i = 0; i < idCount && !pid; i++) {
                pid_t value = XResGetClientPid(&ids[i]);
                if (value > 0)
                    pid = (unsigned int)value;
            }
            XResClientIdsDestroy(idCount, ids);
        }
        if (!pid) {
            Atom type;
            int format;
            unsigned long items, after;
            unsigned char *data = NULL;
            if (XGetWindowProperty(d, (Window)hWnd, XInternAtom(d, "_NET_WM_PID", False), 0, 1, False,
                    XA_CARDINAL, &type, &format, &items, &after, &data) == Success && data) {
                if (items == 1 && format == 32)
                    pid = (unsigned int)*(unsigned long *)data;
                XFree(data);
            }
        }
        if (!end_trap(d, previous))
            pid = 0;
    }
    if (processId)
        *processId = pid;
    return 0;
}

static struct style *find_style(long hWnd)
{
    for (struct style *s = styles; s; s = s->next)
        if (s->window == (Window)hWnd)
            return s;
    return NULL;
}

int GetWindowLong(long hWnd, int index)
{
    struct style *s = index == GWL_EXSTYLE ? find_style(hWnd) : NULL;
    return s ? s->value : 0;
}

int SetWindowLong(long hWnd, int index, int value)
{
    if (index != GWL_EXSTYLE)
        return 0;
    struct style *s = find_style(hWnd);
    if (!s) {
        s = calloc(1, sizeof *s);
        s->window = (Window)hWnd;
        s->next = styles;
        styles = s;
    }
    int old = s->value;
    s->value = value;
    return old;
}

int SetLayeredWindowAttributes(long hWnd, unsigned int colorKey, unsigned char alpha, unsigned int flags)
{
    Display *d = get_display();
    (void)colorKey;
    if (!d || !(flags & LWA_ALPHA))
        return 0;
    unsigned long opacity = alpha * 0x01010101UL;
    XErrorHandler previous = begin_trap();
    XChangeProperty(d, (Window)hWnd, XInternAtom(d, "_NET_WM_WINDOW_OPACITY", False), XA_CARDINAL, 32,
        PropModeReplace, (unsigned char *)&opacity, 1);
    return end_trap(d, previous);
}

struct hotkey { Display *display; Window target; int id; unsigned int modifiers, vk; };

/* Waits for the grabbed key on the hotkey's own connection and posts WM_HOTKEY to the target. */
static void *listen_hotkey(void *argument)
{
    struct hotkey *h = argument;
    Atom post = XInternAtom(h->display, "_SWF_PostMessageAtom", False);
    for (;;) {
        XEvent event;
        XNextEvent(h->display, &event);
        if (event.type != KeyPress)
            continue;
        XEvent message = { 0 };
        message.xclient.type = ClientMessage;
        message.xclient.window = h->target;
        message.xclient.message_type = post;
        message.xclient.format = 32;
        message.xclient.data.l[0] = (long)h->target;
        message.xclient.data.l[1] = WM_HOTKEY;
        message.xclient.data.l[2] = h->id;
        message.xclient.data.l[3] = (long)(h->modifiers | h->vk << 16);
        XSendEvent(h->display, h->target, False, NoEventMask, &message);
        XFlush(h->display);
    }
    return NULL;
}

int RegisterHotKey(long hWnd, int id, unsigned int modifiers, unsigned int vk)
{
    /* Letters and digits: the virtual key is the upper-case character, the keysym the lower-case one. */
    KeySym keysym = vk >= 'A' && vk <= 'Z' ? vk + ('a' - 'A') : vk >= '0' && vk <= '9' ? vk : NoSymbol;
    unsigned int mask = (modifiers & 0x1 ? Mod1Mask : 0) | (modifiers & 0x2 ? ControlMask : 0)
        | (modifiers & 0x4 ? ShiftMask : 0) | (modifiers & 0x8 ? Mod4Mask : 0);
    Display *d = keysym == NoSymbol ? NULL : XOpenDisplay(NULL);
    KeyCode code = d ? XKeysymToKeycode(d, keysym) : 0;
    if (!code) {
        if (d)
            XCloseDisplay(d);
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }

    XErrorHandler previous = begin_trap();
    XGrabKey(d, code, mask, DefaultRootWindow(d), False, GrabModeAsync, GrabModeAsync);
    int grabbed = end_trap(d, previous);
    if (!grabbed) {
        /* Another client holds this combination. */
        XCloseDisplay(d);
        errno = ERROR_HOTKEY_ALREADY_REGISTERED;
        return 0;
    }

    struct hotkey *h = malloc(sizeof *h);
    *h = (struct hotkey){ d, (Window)hWnd, id, modifiers, vk };
    pthread_t thread;
    pthread_create(&thread, NULL, listen_hotkey, h);
    pthread_detach(thread);
    return 1;
}
