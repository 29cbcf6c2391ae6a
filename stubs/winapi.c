/* Stands in for Windows: the user32, gdi32, winmm, advapi32 and kernel32 functions that the program
   calls, done for real on X (Xlib, XTest, X-Resource), for running under Mono where there is no
   Windows. TimingClicker.exe.config maps those DLL names onto this library. Only what the program
   calls is here.

   A window's handle is what Control.Handle gives for a Mono form: the only child of the top-level
   X window that Mono makes. Hotkeys go over a connection of their own through XCB, so that a grab
   another client holds comes back as an answer and not through Xlib's error handler, which is the
   process's own and shared with Mono. */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <X11/extensions/XTest.h>
#include <X11/extensions/XRes.h>
#include <xcb/xcb.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct { int x, y; } POINT;
typedef struct { int left, top, right, bottom; } RECT;
typedef struct { uint16_t key, scan; uint32_t flags, time; uintptr_t extra; } KEYBDINPUT;
typedef struct { int x, y; uint32_t data, flags, time; uintptr_t extra; } MOUSEINPUT;
typedef struct { uint32_t type; union { KEYBDINPUT keyboard; MOUSEINPUT mouse; } data; } INPUT;
typedef struct { int size, width, height; short planes, bits; int compression, image, xppm, yppm, used, important; } BITMAPINFO;

/* A DIB section, and a memory DC with the section selected into it. */
typedef struct { int width, height; uint32_t *bits; } Section;
typedef struct { Section *selected; } MemoryDC;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *display;
static int screenDC;

static Display *open_display(void) {
    if (!display) display = XOpenDisplay(NULL);
    return display;
}

/* Windows' virtual keys as X key symbols: letters, digits and the keys that have names. */
static KeySym keysym_of(unsigned vk) {
    static const struct { unsigned vk; KeySym sym; } named[] = {
        {0x08, XK_BackSpace}, {0x09, XK_Tab}, {0x0D, XK_Return}, {0x10, XK_Shift_L}, {0x11, XK_Control_L},
        {0x12, XK_Alt_L}, {0x13, XK_Pause}, {0x14, XK_Caps_Lock}, {0x1B, XK_Escape}, {0x20, XK_space},
        {0x21, XK_Prior}, {0x22, XK_Next}, {0x23, XK_End}, {0x24, XK_Home}, {0x25, XK_Left}, {0x26, XK_Up},
        {0x27, XK_Right}, {0x28, XK_Down}, {0x2D, XK_Insert}, {0x2E, XK_Delete}, {0x6A, XK_KP_Multiply},
        {0x6B, XK_KP_Add}, {0x6D, XK_KP_Subtract}, {0x6E, XK_KP_Decimal}, {0x6F, XK_KP_Divide},
        {0x90, XK_Num_Lock}, {0x91, XK_Scroll_Lock}, {0xA0, XK_Shift_L}, {0xA1, XK_Shift_R},
        {0xA2, XK_Control_L}, {0xA3, XK_Control_R}, {0xA4, XK_Alt_L}, {0xA5, XK_Alt_R}, {0xBA, XK_semicolon},
        {0xBB, XK_equal}, {0xBC, XK_comma}, {0xBD, XK_minus}, {0xBE, XK_period}, {0xBF, XK_slash},
        {0xC0, XK_grave}, {0xDB, XK_bracketleft}, {0xDC, XK_backslash}, {0xDD, XK_bracketright},
        {0xDE, XK_apostrophe}};
    if (vk >= '0' && vk <= '9') return XK_0 + (vk - '0');
    if (vk >= 'A' && vk <= 'Z') return XK_a + (vk - 'A');
    if (vk >= 0x60 && vk <= 0x69) return XK_KP_0 + (vk - 0x60);
    if (vk >= 0x70 && vk <= 0x87) return XK_F1 + (vk - 0x70);
    for (size_t i = 0; i < sizeof named / sizeof named[0]; i++)
        if (named[i].vk == vk) return named[i].sym;
    return NoSymbol;
}

static KeyCode keycode_of(unsigned vk) {
    KeySym sym = keysym_of(vk);
    return sym == NoSymbol ? 0 : XKeysymToKeycode(display, sym);
}

/* ---- Windows ---- */

static Window parent_of(Window w, unsigned *children) {
    Window root, parent, *list = NULL;
    if (!XQueryTree(display, w, &root, &parent, &list, children)) return None;
    if (list) XFree(list);
    return parent;
}

static int has_wm_state(Window w) {
    Atom type; int format; unsigned long count, after; unsigned char *data = NULL;
    Atom state = XInternAtom(display, "WM_STATE", False);
    int found = XGetWindowProperty(display, w, state, 0, 2, False, state, &type, &format, &count, &after, &data) == Success
                && type == state;
    if (data) XFree(data);
    return found;
}

/* The first window at or below w that the window manager manages. */
static Window managed_below(Window w) {
    Window root, parent, *list = NULL, found = None;
    unsigned count;
    if (has_wm_state(w)) return w;
    if (!XQueryTree(display, w, &root, &parent, &list, &count)) return None;
    for (unsigned i = 0; i < count && !found; i++) found = managed_below(list[i]);
    if (list) XFree(list);
    return found;
}

/* The top-level window that holds w: the managed one above it, else the one just below the root. */
static Window top_level(Window w) {
    Window root = DefaultRootWindow(display), up;
    unsigned children;
    if (w == None || w == root) return None;
    for (Window at = w; at != None && at != root; at = up) {
        if (has_wm_state(at)) return at;
        up = parent_of(at, &children);
        if (up == root) { Window managed = managed_below(at); return managed ? managed : at; }
    }
    return None;
}

/* A top-level window's handle: a Mono form's only child, or the window itself. */
static Window handle_of(Window top) {
    Window root, parent, *list = NULL, only = top;
    unsigned count;
    if (top != None && XQueryTree(display, top, &root, &parent, &list, &count) && count == 1) only = list[0];
    if (list) XFree(list);
    return only;
}

void *GetForegroundWindow(void) {
    Window active = None, focus;
    Atom type; int format, revert; unsigned long count, after; unsigned char *data = NULL;
    pthread_mutex_lock(&lock);
    if (open_display()) {
        Atom name = XInternAtom(display, "_NET_ACTIVE_WINDOW", False);
        if (XGetWindowProperty(display, DefaultRootWindow(display), name, 0, 1, False, XA_WINDOW, &type, &format,
                               &count, &after, &data) == Success && count == 1)
            active = *(Window *)data;
        if (data) XFree(data);
        if (active == None) { XGetInputFocus(display, &focus, &revert); if (focus != PointerRoot) active = focus; }
        active = handle_of(top_level(active));
    }
    pthread_mutex_unlock(&lock);
    return (void *)active;
}

void *WindowFromPoint(POINT point) {
    Window at = None, child;
    int x, y;
    pthread_mutex_lock(&lock);
    if (open_display()) {
        Window root = DefaultRootWindow(display);
        for (at = root; XTranslateCoordinates(display, root, at, point.x, point.y, &x, &y, &child) && child != None; )
            at = child;
    }
    pthread_mutex_unlock(&lock);
    return (void *)at;
}

void *GetAncestor(void *window, uint32_t flags) {
    Window top = None;
    (void)flags; /* GA_ROOT, the only one asked for */
    pthread_mutex_lock(&lock);
    if (open_display()) top = handle_of(top_level((Window)window));
    pthread_mutex_unlock(&lock);
    return (void *)top;
}

uint32_t GetWindowThreadProcessId(void *window, uint32_t *process) {
    XResClientIdSpec spec = { (XID)window, XRES_CLIENT_ID_PID_MASK };
    XResClientIdValue *values = NULL;
    long count = 0;
    pid_t pid = -1;
    pthread_mutex_lock(&lock);
    if (open_display() && window && XResQueryClientIds(display, 1, &spec, &count, &values) == Success) {
        for (long i = 0; i < count && pid < 0; i++) pid = XResGetClientPid(&values[i]);
        XResClientIdsDestroy(count, values);
    }
    pthread_mutex_unlock(&lock);
    *process = pid > 0 ? (uint32_t)pid : 0;
    return *process;
}

int GetClientRect(void *window, RECT *rect) {
    XWindowAttributes a;
    int ok;
    pthread_mutex_lock(&lock);
    ok = open_display() && window && XGetWindowAttributes(display, (Window)window, &a);
    pthread_mutex_unlock(&lock);
    if (ok) { rect->left = rect->top = 0; rect->right = a.width; rect->bottom = a.height; }
    return ok;
}

int ClientToScreen(void *window, POINT *point) {
    Window child;
    int ok;
    pthread_mutex_lock(&lock);
    ok = open_display() && window && XTranslateCoordinates(display, (Window)window, DefaultRootWindow(display),
                                                           point->x, point->y, &point->x, &point->y, &child);
    pthread_mutex_unlock(&lock);
    return ok;
}

int IsIconic(void *window) {
    Atom type; int format, iconic = 0; unsigned long count, after; unsigned char *data = NULL;
    pthread_mutex_lock(&lock);
    if (open_display() && window) {
        Atom state = XInternAtom(display, "WM_STATE", False);
        Window top = top_level((Window)window);
        if (top && XGetWindowProperty(display, top, state, 0, 2, False, state, &type, &format, &count, &after, &data) == Success
            && count > 0)
            iconic = *(long *)data == IconicState;
        if (data) XFree(data);
    }
    pthread_mutex_unlock(&lock);
    return iconic;
}

/* Moves (unless SWP_NOMOVE) and sizes (unless SWP_NOSIZE) the top-level window. */
int SetWindowPos(void *window, void *after, int x, int y, int width, int height, uint32_t flags) {
    int ok = 0;
    (void)after; /* only called with SWP_NOZORDER */
    pthread_mutex_lock(&lock);
    if (open_display() && window) {
        Window top = top_level((Window)window);
        if ((ok = top != None)) {
            if (!(flags & 2)) XMoveWindow(display, top, x, y);
            if (!(flags & 1)) XResizeWindow(display, top, width, height);
            XFlush(display);
        }
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

int SetProcessDPIAware(void) { return 1; }
int SetProcessDpiAwarenessContext(void *context) { (void)context; return 1; }

/* ---- Capture ---- */

void *GetDC(void *window) { (void)window; return &screenDC; }
int ReleaseDC(void *window, void *dc) { (void)window; (void)dc; return 1; }
void *CreateCompatibleDC(void *dc) { (void)dc; return calloc(1, sizeof(MemoryDC)); }
int DeleteDC(void *dc) { free(dc); return 1; }
int GdiFlush(void) { return 1; }

void *CreateDIBSection(void *dc, BITMAPINFO *info, uint32_t usage, void **bits, void *section, uint32_t offset) {
    Section *s = calloc(1, sizeof(Section));
    (void)dc; (void)usage; (void)section; (void)offset;
    s->width = info->width;
    s->height = abs(info->height); /* only top-down, 32-bit sections are asked for */
    s->bits = calloc((size_t)s->width * s->height, 4);
    *bits = s->bits;
    return s;
}

void *SelectObject(void *dc, void *item) {
    Section *previous = ((MemoryDC *)dc)->selected;
    ((MemoryDC *)dc)->selected = item;
    return previous;
}

int DeleteObject(void *item) {
    if (item) free(((Section *)item)->bits);
    free(item);
    return 1;
}

/* Copies the screen's pixels into the section selected into target, as 0x00RRGGBB. An area that
   leaves the screen, or the section, is refused before X sees it. */
int BitBlt(void *target, int x, int y, int width, int height, void *source, int sx, int sy, uint32_t operation) {
    Section *s = ((MemoryDC *)target)->selected;
    XImage *image = NULL;
    (void)operation; /* SRCCOPY */
    if (source != &screenDC || !s || x < 0 || y < 0 || x + width > s->width || y + height > s->height) return 0;
    pthread_mutex_lock(&lock);
    if (open_display() && sx >= 0 && sy >= 0 && sx + width <= DisplayWidth(display, DefaultScreen(display))
        && sy + height <= DisplayHeight(display, DefaultScreen(display)))
        image = XGetImage(display, DefaultRootWindow(display), sx, sy, width, height, AllPlanes, ZPixmap);
    pthread_mutex_unlock(&lock);
    if (!image) return 0;
    for (int row = 0; row < height; row++) {
        uint32_t *line = s->bits + (size_t)(y + row) * s->width + x;
        if (image->bits_per_pixel == 32)
            for (int col = 0; col < width; col++) line[col] = ((uint32_t *)(image->data + row * image->bytes_per_line))[col] & 0xFFFFFF;
        else
            for (int col = 0; col < width; col++) line[col] = XGetPixel(image, col, row) & 0xFFFFFF;
    }
    XDestroyImage(image);
    return 1;
}

/* ---- Input ---- */

/* A scan code is the X key code less 8, as evdev numbers keys, so it turns back into the same key. */
uint32_t MapVirtualKey(uint32_t code, uint32_t type) {
    KeyCode key = 0;
    if (type != 0) return 0;
    pthread_mutex_lock(&lock);
    if (open_display()) key = keycode_of(code);
    pthread_mutex_unlock(&lock);
    return key ? key - 8u : 0;
}

uint32_t SendInput(uint32_t count, INPUT *inputs, int size) {
    uint32_t done = 0;
    if (size != (int)sizeof(INPUT)) return 0;
    pthread_mutex_lock(&lock);
    if (open_display())
        for (; done < count; done++) {
            INPUT *in = &inputs[done];
            if (in->type == 1) {
                KEYBDINPUT *k = &in->data.keyboard;
                KeyCode key = k->flags & 8 ? k->scan + 8 : keycode_of(k->key);
                if (!key || !XTestFakeKeyEvent(display, key, !(k->flags & 2), CurrentTime)) break;
            } else if (in->type == 0) {
                MOUSEINPUT *m = &in->data.mouse;
                if (m->flags & 1) XTestFakeRelativeMotionEvent(display, m->x, m->y, CurrentTime);
                if (m->flags & 2) XTestFakeButtonEvent(display, 1, True, CurrentTime);
                if (m->flags & 4) XTestFakeButtonEvent(display, 1, False, CurrentTime);
            } else break;
        }
    if (display) XFlush(display);
    pthread_mutex_unlock(&lock);
    return done;
}

int GetCursorPos(POINT *point) {
    Window root, child;
    int wx, wy, ok;
    unsigned mask;
    pthread_mutex_lock(&lock);
    ok = open_display() && XQueryPointer(display, DefaultRootWindow(display), &root, &child, &point->x, &point->y, &wx, &wy, &mask);
    pthread_mutex_unlock(&lock);
    return ok;
}

int SetCursorPos(int x, int y) {
    int ok;
    pthread_mutex_lock(&lock);
    if ((ok = open_display() != NULL)) {
        XWarpPointer(display, None, DefaultRootWindow(display), 0, 0, 0, 0, x, y);
        XFlush(display);
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

/* ---- Hotkeys ---- */

/* A registered key is grabbed on the root window; each press is posted to its window as Mono's
   Windows Forms posts a message, so the form's WndProc sees WM_HOTKEY. */
typedef struct { Window window; int id; xcb_keycode_t key; uint16_t modifiers; } Hotkey;
static Hotkey hotkeys[16];
static int hotkeyCount;
static xcb_connection_t *keys;
static xcb_window_t keysRoot;
static xcb_atom_t postAtom;
/* The grab is made again with Caps Lock and Num Lock, so either being on does not hide the key. */
static const uint16_t locks[] = { 0, XCB_MOD_MASK_LOCK, XCB_MOD_MASK_2, XCB_MOD_MASK_LOCK | XCB_MOD_MASK_2 };

static void *listen_for_keys(void *unused) {
    xcb_generic_event_t *event;
    (void)unused;
    while ((event = xcb_wait_for_event(keys))) {
        if ((event->response_type & 0x7F) == XCB_KEY_PRESS) {
            xcb_key_press_event_t *press = (xcb_key_press_event_t *)event;
            uint16_t state = press->state & ~(XCB_MOD_MASK_LOCK | XCB_MOD_MASK_2);
            pthread_mutex_lock(&lock);
            for (int i = 0; i < hotkeyCount; i++)
                if (hotkeys[i].key == press->detail && hotkeys[i].modifiers == state) {
                    xcb_client_message_event_t message = { XCB_CLIENT_MESSAGE, 32, 0, (xcb_window_t)hotkeys[i].window, postAtom };
                    message.data.data32[0] = (uint32_t)hotkeys[i].window;
                    message.data.data32[1] = 0x0312; /* WM_HOTKEY */
                    message.data.data32[2] = (uint32_t)hotkeys[i].id;
                    xcb_send_event(keys, 0, (xcb_window_t)hotkeys[i].window, 0, (const char *)&message);
                    xcb_flush(keys);
                }
            pthread_mutex_unlock(&lock);
        }
        free(event);
    }
    return NULL;
}

static int open_keys(void) {
    pthread_t thread;
    if (keys) return 1;
    keys = xcb_connect(NULL, NULL);
    if (xcb_connection_has_error(keys)) { xcb_disconnect(keys); keys = NULL; return 0; }
    keysRoot = xcb_setup_roots_iterator(xcb_get_setup(keys)).data->root;
    xcb_intern_atom_reply_t *atom = xcb_intern_atom_reply(keys, xcb_intern_atom(keys, 0, 20, "_SWF_PostMessageAtom"), NULL);
    postAtom = atom ? atom->atom : XCB_ATOM_NONE;
    free(atom);
    pthread_create(&thread, NULL, listen_for_keys, NULL);
    pthread_detach(thread);
    return 1;
}

int RegisterHotKey(void *window, int id, uint32_t modifiers, uint32_t vk) {
    Hotkey h = { (Window)window, id, 0, 0 };
    int ok = 0;
    /* MOD_ALT, MOD_CONTROL, MOD_SHIFT and MOD_WIN. */
    h.modifiers = (modifiers & 1 ? XCB_MOD_MASK_1 : 0) | (modifiers & 2 ? XCB_MOD_MASK_CONTROL : 0)
                | (modifiers & 4 ? XCB_MOD_MASK_SHIFT : 0) | (modifiers & 8 ? XCB_MOD_MASK_4 : 0);
    pthread_mutex_lock(&lock);
    if (open_display() && open_keys() && hotkeyCount < 16 && (h.key = keycode_of(vk))) {
        xcb_generic_error_t *error = xcb_request_check(keys, xcb_grab_key_checked(keys, 1, keysRoot, h.modifiers, h.key,
                                                                                  XCB_GRAB_MODE_ASYNC, XCB_GRAB_MODE_ASYNC));
        if ((ok = error == NULL)) {
            for (int i = 1; i < 4; i++)
                xcb_grab_key(keys, 1, keysRoot, h.modifiers | locks[i], h.key, XCB_GRAB_MODE_ASYNC, XCB_GRAB_MODE_ASYNC);
            xcb_flush(keys);
            hotkeys[hotkeyCount++] = h;
        }
        free(error);
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

int UnregisterHotKey(void *window, int id) {
    int ok = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < hotkeyCount; i++)
        if (hotkeys[i].window == (Window)window && hotkeys[i].id == id) {
            for (int j = 0; j < 4; j++) xcb_ungrab_key(keys, hotkeys[i].key, keysRoot, hotkeys[i].modifiers | locks[j]);
            xcb_flush(keys);
            hotkeys[i] = hotkeys[--hotkeyCount];
            ok = 1;
            break;
        }
    pthread_mutex_unlock(&lock);
    return ok;
}

/* ---- winmm, advapi32, kernel32 ---- */

uint32_t timeBeginPeriod(uint32_t milliseconds) { (void)milliseconds; return 0; }
uint32_t timeEndPeriod(uint32_t milliseconds) { (void)milliseconds; return 0; }

int OpenProcessToken(void *process, uint32_t access, void **token) {
    (void)process; (void)access;
    *token = (void *)1;
    return 1;
}

/* TokenElevationType: full (2) for root, limited (3) for everyone else. */
int GetTokenInformation(void *token, int infoClass, int *value, int length, int *returned) {
    (void)token;
    if (infoClass != 18 || length < 4) return 0;
    *value = geteuid() == 0 ? 2 : 3;
    *returned = 4;
    return 1;
}

int CloseHandle(void *handle) { (void)handle; return 1; }
