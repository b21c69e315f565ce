/* Stand-in for Windows' user32.dll on X11: libuser32.so, which Mono loads for
 * [DllImport("user32.dll")] when it lies next to Dashboard.exe or on LD_LIBRARY_PATH.
 * An HWND is an X window id. Every call works on the window's top-level ancestor (a child of the
 * root), since a Mono Form's Handle is an inner window. It exports only the functions that the
 * project declares, with the project's own parameter types. */
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <pthread.h>
#include <string.h>
#include <unistd.h>

typedef int BOOL;
typedef unsigned long HWND;
typedef struct { int left, top, right, bottom; } RECT;
typedef BOOL (*WNDENUMPROC)(HWND, long);

#define SW_HIDE 0
#define SW_MINIMIZE 6
#define HWND_TOPMOST ((HWND)-1)
#define SWP_NOSIZE 0x0001
#define SWP_NOMOVE 0x0002
#define SWP_NOZORDER 0x0004
#define SWP_SHOWWINDOW 0x0040
#define SWP_HIDEWINDOW 0x0080
#define GWLP_HWNDPARENT -8
#define WM_NCLBUTTONDOWN 0xA1
#define HTCAPTION 2
#define ICONIC_STATE 3
#define NORMAL_STATE 1

static Display *dpy;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int (*previous_handler)(Display *, XErrorEvent *);

/* A window that has gone away makes a call fail quietly, as on Windows; errors of other
 * connections (Mono's own) go on to their handler. */
static int ignore_errors(Display *display, XErrorEvent *error)
{
    return display == dpy || !previous_handler ? 0 : previous_handler(display, error);
}

/* Every exported call takes the connection between enter() and leave(). */
static Display *enter(void)
{
    pthread_mutex_lock(&lock);
    if (!dpy) dpy = XOpenDisplay(NULL);
    if (dpy) previous_handler = XSetErrorHandler(ignore_errors);
    return dpy;
}

static void leave(void)
{
    if (dpy) {
        XSync(dpy, False);
        XSetErrorHandler(previous_handler);
    }
    pthread_mutex_unlock(&lock);
}

static Window top_level(HWND hwnd)
{
    Window window = hwnd, root, parent, *children;
    unsigned int count;
    while (window && XQueryTree(dpy, window, &root, &parent, &children, &count)) {
        if (children) XFree(children);
        if (parent == root) return window;
        window = parent;
    }
    return 0;
}

/* The first item of a 32-bit property, 0 when the window has none. */
static unsigned long cardinal(Window window, const char *name)
{
    Atom type;
    int format;
    unsigned long count = 0, after, value = 0;
    unsigned char *data = NULL;
    if (XGetWindowProperty(dpy, window, XInternAtom(dpy, name, False), 0, 1, False, AnyPropertyType,
                           &type, &format, &count, &after, &data) == Success && data) {
        if (count > 0 && format == 32) value = ((unsigned long *)data)[0];
        XFree(data);
    }
    return value;
}

static BOOL mapped(Window window)
{
    XWindowAttributes attributes;
    return window && XGetWindowAttributes(dpy, window, &attributes) && attributes.map_state != IsUnmapped;
}

static void set_wm_state(Window window, long state)
{
    long value[2] = { state, None };
    Atom wm_state = XInternAtom(dpy, "WM_STATE", False);
    XChangeProperty(dpy, window, wm_state, wm_state, 32, PropModeReplace, (unsigned char *)value, 2);
}

BOOL EnumWindows(WNDENUMPROC callback, long param)
{
    Window root, parent, *children = NULL;
    unsigned int count = 0;
    if (enter()) XQueryTree(dpy, DefaultRootWindow(dpy), &root, &parent, &children, &count);
    leave();
    /* X lists the children bottom first; Windows lists the top of the Z order first. */
    for (unsigned int i = count; i-- > 0;)
        if (!callback(children[i], param)) break;
    if (children) XFree(children);
    return dpy != NULL;
}

unsigned int GetWindowThreadProcessId(HWND hwnd, unsigned int *process_id)
{
    unsigned long pid = 0;
    if (enter()) {
        Window window = top_level(hwnd);
        if (window) pid = cardinal(window, "_NET_WM_PID");
    }
    leave();
    if (process_id) *process_id = (unsigned int)pid;
    return pid ? 1 : 0;
}

int GetWindowText(HWND hwnd, char *text, int max_count)
{
    int length = 0;
    if (max_count <= 0) return 0;
    if (enter()) {
        Window window = top_level(hwnd);
        XTextProperty name = { 0 };
        if (window && XGetWMName(dpy, window, &name) && name.value) {
            length = name.nitems < (unsigned long)max_count ? (int)name.nitems : max_count - 1;
            memcpy(text, name.value, length);
            XFree(name.value);
        }
    }
    leave();
    text[length] = 0;
    return length;
}

BOOL IsWindowVisible(HWND hwnd)
{
    BOOL visible = 0;
    if (enter()) visible = mapped(top_level(hwnd));
    leave();
    return visible;
}

BOOL IsIconic(HWND hwnd)
{
    BOOL iconic = 0;
    if (enter()) {
        Window window = top_level(hwnd);
        iconic = window && cardinal(window, "WM_STATE") == ICONIC_STATE;
    }
    leave();
    return iconic;
}

BOOL GetWindowRect(HWND hwnd, RECT *rect)
{
    BOOL found = 0;
    XWindowAttributes attributes;
    if (enter()) {
        Window window = top_level(hwnd);
        if (window && XGetWindowAttributes(dpy, window, &attributes)) {
            rect->left = attributes.x;
            rect->top = attributes.y;
            rect->right = attributes.x + attributes.width;
            rect->bottom = attributes.y + attributes.height;
            found = 1;
        }
    }
    leave();
    return found;
}

HWND GetForegroundWindow(void)
{
    Window focus = 0;
    int revert;
    if (enter()) {
        XGetInputFocus(dpy, &focus, &revert);
        focus = focus == None || focus == PointerRoot ? 0 : top_level(focus);
    }
    leave();
    return focus;
}

BOOL SetForegroundWindow(HWND hwnd)
{
    BOOL done = 0;
    if (enter()) {
        Window window = top_level(hwnd);
        if (mapped(window)) {
            XRaiseWindow(dpy, window);
            XSetInputFocus(dpy, window, RevertToParent, CurrentTime);
            done = 1;
        }
    }
    leave();
    return done;
}

BOOL ShowWindow(HWND hwnd, int command)
{
    BOOL was_visible = 0;
    if (enter()) {
        Window window = top_level(hwnd);
        if (window) {
            was_visible = mapped(window);
            if (command == SW_HIDE || command == SW_MINIMIZE) {
                if (command == SW_MINIMIZE) set_wm_state(window, ICONIC_STATE);
                XUnmapWindow(dpy, window);
            } else {
                set_wm_state(window, NORMAL_STATE);
                XMapWindow(dpy, window);
            }
        }
    }
    leave();
    return was_visible;
}

BOOL SetWindowPos(HWND hwnd, HWND insert_after, int x, int y, int width, int height, unsigned int flags)
{
    BOOL done = 0;
    if (enter()) {
        Window window = top_level(hwnd), owner = 0;
        if (window) {
            XWindowChanges changes = { .x = x, .y = y, .width = width, .height = height, .stack_mode = Above };
            unsigned int mask = 0;
            if (!(flags & SWP_NOMOVE)) mask |= CWX | CWY;
            if (!(flags & SWP_NOSIZE) && width > 0 && height > 0) mask |= CWWidth | CWHeight;
            if (!(flags & SWP_NOZORDER)) mask |= CWStackMode;
            /* Not topmost, an owned window goes just above its owner rather than over all. */
            if (!(flags & SWP_NOZORDER) && insert_after != HWND_TOPMOST &&
                XGetTransientForHint(dpy, window, &owner) && owner) {
                changes.sibling = owner;
                mask |= CWSibling;
            }
            XConfigureWindow(dpy, window, mask, &changes);
            if (flags & SWP_SHOWWINDOW) XMapWindow(dpy, window);
            if (flags & SWP_HIDEWINDOW) XUnmapWindow(dpy, window);
            done = 1;
        }
    }
    leave();
    return done;
}

BOOL MoveWindow(HWND hwnd, int x, int y, int width, int height, BOOL repaint)
{
    BOOL done = 0;
    (void)repaint;
    if (enter()) {
        Window window = top_level(hwnd);
        if (window && width > 0 && height > 0) {
            XMoveResizeWindow(dpy, window, x, y, width, height);
            done = 1;
        }
    }
    leave();
    return done;
}

/* Only GWLP_HWNDPARENT, the owner window, which X calls WM_TRANSIENT_FOR. */
HWND SetWindowLongPtr(HWND hwnd, int index, HWND value)
{
    if (enter() && index == GWLP_HWNDPARENT) {
        Window window = top_level(hwnd), owner = top_level(value);
        if (window && owner) XSetTransientForHint(dpy, window, owner);
    }
    leave();
    return 0;
}

HWND SetWindowLong(HWND hwnd, int index, HWND value)
{
    return SetWindowLongPtr(hwnd, index, value);
}

BOOL ReleaseCapture(void)
{
    return 1;
}

/* WM_NCLBUTTONDOWN on the caption moves the window with the pointer while the left button is
 * held, as Windows' move loop does; other messages do nothing. */
long SendMessage(HWND hwnd, int message, int wparam, int lparam)
{
    Window window = 0, root, child;
    int start_x = 0, start_y = 0, pointer_x, pointer_y, x, y;
    unsigned int buttons = 0;
    XWindowAttributes attributes;
    (void)lparam;
    if (message != WM_NCLBUTTONDOWN || wparam != HTCAPTION) return 0;

    if (enter()) {
        window = top_level(hwnd);
        if (!window || !XGetWindowAttributes(dpy, window, &attributes)) window = 0;
        else XQueryPointer(dpy, DefaultRootWindow(dpy), &root, &child, &start_x, &start_y, &x, &y, &buttons);
    }
    leave();

    while (window && (buttons & Button1Mask)) {
        usleep(10000);
        if (enter()) {
            XQueryPointer(dpy, DefaultRootWindow(dpy), &root, &child, &pointer_x, &pointer_y, &x, &y, &buttons);
            XMoveWindow(dpy, window, attributes.x + pointer_x - start_x, attributes.y + pointer_y - start_y);
        }
        leave();
    }
    return 0;
}
