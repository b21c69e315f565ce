/* Stand-in for the game client: a process named "main" with one X window titled as the client's
 * window is, such as "Game [Alice] Level: [400] Master Level: [20] Resets: 3", and carrying
 * _NET_WM_PID. It draws its title until the window is closed or the process is killed.
 * Usage: main TITLE [X Y] */
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    if (argc < 2) {
        fprintf(stderr, "usage: %s TITLE [X Y]\n", argv[0]);
        return 2;
    }
    Display *dpy = XOpenDisplay(NULL);
    if (!dpy) {
        fprintf(stderr, "%s: cannot open display\n", argv[0]);
        return 1;
    }
    int screen = DefaultScreen(dpy);
    int x = argc > 3 ? atoi(argv[2]) : 100, y = argc > 3 ? atoi(argv[3]) : 100;
    Window window = XCreateSimpleWindow(dpy, RootWindow(dpy, screen), x, y, 640, 480, 0,
                                        WhitePixel(dpy, screen), 0x1c2838);
    long pid = getpid();
    XStoreName(dpy, window, argv[1]);
    XChangeProperty(dpy, window, XInternAtom(dpy, "_NET_WM_PID", False), XA_CARDINAL, 32,
                    PropModeReplace, (unsigned char *)&pid, 1);
    Atom delete_window = XInternAtom(dpy, "WM_DELETE_WINDOW", False);
    XSetWMProtocols(dpy, window, &delete_window, 1);
    XSelectInput(dpy, window, ExposureMask | StructureNotifyMask);
    XMapWindow(dpy, window);

    GC gc = XCreateGC(dpy, window, 0, NULL);
    XSetForeground(dpy, gc, WhitePixel(dpy, screen));
    for (;;) {
        XEvent event;
        XNextEvent(dpy, &event);
        if (event.type == Expose && event.xexpose.count == 0)
            XDrawString(dpy, window, gc, 12, 24, argv[1], (int)strlen(argv[1]));
        else if ((event.type == ClientMessage && (Atom)event.xclient.data.l[0] == delete_window) ||
                 event.type == DestroyNotify)
            break;
    }
    XCloseDisplay(dpy);
    return 0;
}
