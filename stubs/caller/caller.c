/*
 * Stand-in for the calling add-on: sends a request to the running report viewer and prints its
 * reply.  Usage: caller REQUEST.json [TIMEOUT_SECONDS]
 * It finds the X window titled ElderixBeasCrystalViewer, takes the form's handle (under Mono the
 * child of the titled window), puts its own window id into the request's CallerHandle and posts
 * each character of the request, then BOY_RUN, as a ClientMessage of type _SWF_PostMessageAtom
 * with data.l = {handle, 0x401, character, 0}, which Mono's WinForms hands to WndProc as message
 * 0x401. The viewer answers the same way; the caller prints the reply's JSON, without BOY_RESULT,
 * and exits 0, or 2 when no whole reply came within the timeout (default 60 seconds).
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>
#include <sys/select.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>

#define MESSAGE 0x401

static Window find_titled(Display *display, Window window, const char *title)
{
    Window root, parent, *children, found = 0;
    unsigned int count, i;
    char *name = NULL;

    if (XFetchName(display, window, &name) && name != NULL) {
        int match = strcmp(name, title) == 0;
        XFree(name);
        if (match)
            return window;
    }
    if (!XQueryTree(display, window, &root, &parent, &children, &count))
        return 0;
    for (i = 0; i < count && !found; i++)
        found = find_titled(display, children[i], title);
    if (children)
        XFree(children);
    return found;
}

static Window first_child(Display *display, Window window)
{
    Window root, parent, *children, child = window;
    unsigned int count;

    if (XQueryTree(display, window, &root, &parent, &children, &count) && count > 0)
        child = children[0];
    if (children)
        XFree(children);
    return child;
}

static void post(Display *display, Window target, Atom type, long character)
{
    XEvent event;

    memset(&event, 0, sizeof event);
    event.xclient.type = ClientMessage;
    event.xclient.window = target;
    event.xclient.message_type = type;
    event.xclient.format = 32;
    event.xclient.data.l[0] = (long)target;
    event.xclient.data.l[1] = MESSAGE;
    event.xclient.data.l[2] = character;
    XSendEvent(display, target, False, NoEventMask, &event);
    XSync(display, False);
    usleep(1000);
}

/* Posts each Unicode code point of the UTF-8 text. */
static void post_text(Display *display, Window target, Atom type, const unsigned char *text)
{
    while (*text) {
        long c = *text++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more)
            c &= 0x3F >> more;
        while (more-- > 0 && (*text & 0xC0) == 0x80)
            c = (c << 6) | (*text++ & 0x3F);
        post(display, target, type, c);
    }
}

static void append_utf8(char **reply, size_t *length, size_t *size, long c)
{
    if (*length + 5 > *size) {
        *size = *size * 2 + 64;
        *reply = realloc(*reply, *size);
    }
    if (c < 0x80) {
        (*reply)[(*length)++] = (char)c;
    } else if (c < 0x800) {
        (*reply)[(*length)++] = (char)(0xC0 | (c >> 6));
        (*reply)[(*length)++] = (char)(0x80 | (c & 0x3F));
    } else if (c < 0x10000) {
        (*reply)[(*length)++] = (char)(0xE0 | (c >> 12));
        (*reply)[(*length)++] = (char)(0x80 | ((c >> 6) & 0x3F));
        (*reply)[(*length)++] = (char)(0x80 | (c & 0x3F));
    } else {
        (*reply)[(*length)++] = (char)(0xF0 | (c >> 18));
        (*reply)[(*length)++] = (char)(0x80 | ((c >> 12) & 0x3F));
        (*reply)[(*length)++] = (char)(0x80 | ((c >> 6) & 0x3F));
        (*reply)[(*length)++] = (char)(0x80 | (c & 0x3F));
    }
    (*reply)[*length] = '\0';
}

/* The request with "CallerHandle" set to handle: its value replaced, or the key added first. */
static char *with_caller(const char *request, unsigned long handle)
{
    char *result = malloc(strlen(request) + 64);
    const char *key = strstr(request, "\"CallerHandle\"");
    const char *brace = strchr(request, '{');

    if (key) {
        const char *value = strchr(key, ':') + 1;
        while (*value == ' ' || *value == '-' || (*value >= '0' && *value <= '9'))
            value++;
        sprintf(result, "%.*s\"CallerHandle\":%lu%s", (int)(key - request), request, handle, value);
    } else if (brace) {
        const char *rest = brace + 1;
        while (*rest == ' ' || *rest == '\n' || *rest == '\r' || *rest == '\t')
            rest++;
        sprintf(result, "%.*s\"CallerHandle\":%lu%s%s", (int)(brace + 1 - request), request, handle, *rest == '}' ? "" : ",", rest);
    } else {
        strcpy(result, request);
    }
    return result;
}

int main(int argc, char **argv)
{
    Display *display;
    Window own, viewer = 0;
    Atom type;
    FILE *file;
    char *request, *reply = NULL;
    size_t length = 0, size = 0;
    long read;
    int timeout = argc > 2 ? atoi(argv[2]) : 60, waited = 0;
    time_t deadline = time(NULL) + timeout;

    if (argc < 2) {
        fprintf(stderr, "usage: %s REQUEST.json [TIMEOUT_SECONDS]\n", argv[0]);
        return 1;
    }
    if ((file = fopen(argv[1], "rb")) == NULL) {
        perror(argv[1]);
        return 1;
    }
    fseek(file, 0, SEEK_END);
    read = ftell(file);
    rewind(file);
    request = calloc(read + 1, 1);
    if (fread(request, 1, read, file) != (size_t)read) {
        perror(argv[1]);
        return 1;
    }
    fclose(file);
    if ((display = XOpenDisplay(NULL)) == NULL) {
        fprintf(stderr, "cannot open the display\n");
        return 1;
    }
    type = XInternAtom(display, "_SWF_PostMessageAtom", False);
    own = XCreateSimpleWindow(display, DefaultRootWindow(display), 0, 0, 1, 1, 0, 0, 0);
    XStoreName(display, own, "ElderixCaller");
    while ((viewer = find_titled(display, DefaultRootWindow(display), "ElderixBeasCrystalViewer")) == 0) {
        if (time(NULL) >= deadline) {
            fprintf(stderr, "no viewer window\n");
            return 2;
        }
        usleep(200000);
        waited = 1;
    }
    /* A viewer that is just starting gets a moment to set up its hidden form. */
    if (waited)
        sleep(2);
    viewer = first_child(display, viewer);
    post_text(display, viewer, type, (const unsigned char *)with_caller(request, own));
    post_text(display, viewer, type, (const unsigned char *)"BOY_RUN");
    XFlush(display);

    while (time(NULL) < deadline) {
        XEvent event;
        struct timeval wait = { 0, 200000 };
        fd_set fds;

        if (!XPending(display)) {
            FD_ZERO(&fds);
            FD_SET(ConnectionNumber(display), &fds);
            select(ConnectionNumber(display) + 1, &fds, NULL, NULL, &wait);
            continue;
        }
        XNextEvent(display, &event);
        if (event.type != ClientMessage || event.xclient.message_type != type || event.xclient.data.l[1] != MESSAGE)
            continue;
        append_utf8(&reply, &length, &size, event.xclient.data.l[2]);
        if (length >= 10 && strcmp(reply + length - 10, "BOY_RESULT") == 0) {
            reply[length - 10] = '\0';
            printf("%s\n", reply);
            return 0;
        }
    }
    fprintf(stderr, "no reply in %d seconds\n", timeout);
    return 2;
}
