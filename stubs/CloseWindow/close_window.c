/*
 * Stand-in for the Windows call a closer of CallControlApp makes: PostMessage(FindWindow(NULL, "<title>"), WM_CLOSE).
 * Under Mono the app's windows are X11 windows; Mono's X11 driver turns the client message WM_DELETE_WINDOW into
 * WM_CLOSE for the form. Usage: close-window <title>  (DISPLAY must name the app's display). Exit code 1: no window.
 */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <stdio.h>
#include <string.h>

static Window find(Display *display, Window window, const char *title) {
    char *name = NULL;
    if (XFetchName(display, window, &name) && name) {
        int found = strcmp(name, title) == 0;
        XFree(name);
        if (found) return window;
    }
    Window root, parent, *children = NULL;
    unsigned int count = 0;
    Window result = 0;
    if (XQueryTree(display, window, &root, &parent, &children, &count)) {
        for (unsigned int i = 0; i < count && !result; i++) result = find(display, children[i], title);
        if (children) XFree(children);
    }
    return result;
}

int main(int argc, char **argv) {
    if (argc < 2) {
        fprintf(stderr, "usage: close-window <title>\n");
        return 2;
    }
    Display *display = XOpenDisplay(NULL);
    if (!display) {
        fprintf(stderr, "cannot open display\n");
        return 2;
    }
    Window window = find(display, DefaultRootWindow(display), argv[1]);
    if (!window) {
        fprintf(stderr, "no window titled %s\n", argv[1]);
        return 1;
    }
    XEvent event;
    memset(&event, 0, sizeof event);
    event.xclient.type = ClientMessage;
    event.xclient.window = window;
    event.xclient.message_type = XInternAtom(display, "WM_PROTOCOLS", False);
    event.xclient.format = 32;
    event.xclient.data.l[0] = XInternAtom(display, "WM_DELETE_WINDOW", False);
    event.xclient.data.l[1] = CurrentTime;
    XSendEvent(display, window, False, NoEventMask, &event);
    XFlush(display);
    XCloseDisplay(display);
    return 0;
}
