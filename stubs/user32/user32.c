/*
 * Stand-in for user32.dll's SendMessage, which the viewer calls to answer the calling add-on.
 * Mono finds it for "user32.dll" through the dllmap in the viewer's CrystalViewer.exe.config. It
 * posts the message to the X window hWnd as a ClientMessage of type _SWF_PostMessageAtom with
 * data.l = {hWnd, msg, wParam, lParam}, the form Mono's WinForms (and stubs/caller) read, on the
 * display that DISPLAY names.
 */
#include <stdint.h>
#include <string.h>
#include <X11/Xlib.h>

static Display *display;

int SendMessage(int hWnd, int msg, int wParam, intptr_t lParam)
{
    XEvent event;

    if (display == NULL && (display = XOpenDisplay(NULL)) == NULL)
        return 0;
    memset(&event, 0, sizeof event);
    event.xclient.type = ClientMessage;
    event.xclient.window = (Window)(unsigned int)hWnd;
    event.xclient.message_type = XInternAtom(display, "_SWF_PostMessageAtom", False);
    event.xclient.format = 32;
    event.xclient.data.l[0] = (long)(unsigned int)hWnd;
    event.xclient.data.l[1] = msg;
    event.xclient.data.l[2] = wParam;
    event.xclient.data.l[3] = (long)lParam;
    XSendEvent(display, (Window)(unsigned int)hWnd, False, NoEventMask, &event);
    XFlush(display);
    return 0;
}
