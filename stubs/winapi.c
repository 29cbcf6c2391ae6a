/* Stands in for Windows: the user32, gdi32, winmm, advapi32 and kernel32 functions that the program
   calls, done for real on X (Xlib, XTest, X-Resource), for running under Mono where there is no
   Windows. TimingClicker.exe.config maps those DLL names onto this library. Only what the program
   calls is here.

   A window's handle is what Control.Handle gives for a Mono form: the only child of the top-level
   X window that Mono makes. Windows and hotkeys go over an XCB connection of their own, so that a
   window that has gone or a grab that another client holds comes back as an answer, and not through
   Xlib's error handler, which is the process's own and shared with Mono. */
#include <X11/Xlib.h>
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

/* A window that goes away meanwhile gives an empty answer here; its error is dropped by the thread
   that reads this connection's events. */
static xcb_connection_t *conn;
static xcb_window_t root;
static xcb_atom_t wmState, activeAtom, postAtom;

static xcb_atom_t atom(const char *name) {
    xcb_intern_atom_reply_t *r = xcb_intern_atom_reply(conn, xcb_intern_atom(conn, 0, strlen(name), name), NULL);
    xcb_atom_t a = r ? r->atom : XCB_ATOM_NONE;
    free(r);
    return a;
}

static void *listen_for_keys(void *unused);

static int open_conn(void) {
    static pthread_mutex_t opening = PTHREAD_MUTEX_INITIALIZER;
    pthread_t thread;
    pthread_mutex_lock(&opening);
    if (!conn) {
        xcb_connection_t *c = xcb_connect(NULL, NULL);
        if (xcb_connection_has_error(c)) xcb_disconnect(c);
        else {
            conn = c;
            root = xcb_setup_roots_iterator(xcb_get_setup(conn)).data->root;
            wmState = atom("WM_STATE");
            activeAtom = atom("_NET_ACTIVE_WINDOW");
            postAtom = atom("_SWF_PostMessageAtom");
            pthread_create(&thread, NULL, listen_for_keys, NULL);
            pthread_detach(thread);
        }
    }
    pthread_mutex_unlock(&opening);
    return conn != NULL;
}

/* The first value of a 32-bit property, or -1 when the window or the property is not there. */
static long property(xcb_window_t w, xcb_atom_t name, xcb_atom_t type) {
    xcb_get_property_reply_t *r = xcb_get_property_reply(conn, xcb_get_property(conn, 0, w, name, type, 0, 1), NULL);
    long value = r && r->type == type && xcb_get_property_value_length(r) >= 4 ? *(uint32_t *)xcb_get_property_value(r) : -1;
    free(r);
    return value;
}

/* A window's parent and children; the caller frees the answer. */
static xcb_query_tree_reply_t *tree(xcb_window_t w) { return xcb_query_tree_reply(conn, xcb_query_tree(conn, w), NULL); }

/* The first window at or below w that the window manager manages. */
static xcb_window_t managed_below(xcb_window_t w) {
    xcb_window_t found = XCB_NONE;
    if (property(w, wmState, wmState) >= 0) return w;
    xcb_query_tree_reply_t *t = tree(w);
    for (int i = 0; t && i < xcb_query_tree_children_length(t) && !found; i++) found = managed_below(xcb_query_tree_children(t)[i]);
    free(t);
    return found;
}

/* The top-level window that holds w: the managed one above it, else the one just below the root. */
static xcb_window_t top_level(xcb_window_t w) {
    for (xcb_window_t at = w; at != XCB_NONE && at != root; ) {
        if (property(at, wmState, wmState) >= 0) return at;
        xcb_query_tree_reply_t *t = tree(at);
        xcb_window_t up = t ? t->parent : XCB_NONE;
        free(t);
        if (up == root) { xcb_window_t managed = managed_below(at); return managed ? managed : at; }
        at = up;
    }
    return XCB_NONE;
}

/* A top-level window's handle: a Mono form's only child, or the window itself. */
static xcb_window_t handle_of(xcb_window_t top) {
    xcb_query_tree_reply_t *t = top ? tree(top) : NULL;
    xcb_window_t only = t && xcb_query_tree_children_length(t) == 1 ? xcb_query_tree_children(t)[0] : top;
    free(t);
    return only;
}

void *GetForegroundWindow(void) {
    if (!open_conn()) return NULL;
    long active = property(root, activeAtom, XCB_ATOM_WINDOW);
    if (active <= 0) {
        xcb_get_input_focus_reply_t *f = xcb_get_input_focus_reply(conn, xcb_get_input_focus(conn), NULL);
        active = f && f->focus > XCB_INPUT_FOCUS_POINTER_ROOT ? f->focus : 0;
        free(f);
    }
    return (void *)(uintptr_t)handle_of(top_level(active));
}

void *WindowFromPoint(POINT point) {
    xcb_window_t at = XCB_NONE, child;
    if (!open_conn()) return NULL;
    for (child = root; child != XCB_NONE; ) {
        at = child;
        xcb_translate_coordinates_reply_t *r = xcb_translate_coordinates_reply(conn,
            xcb_translate_coordinates(conn, root, at, point.x, point.y), NULL);
        child = r ? r->child : XCB_NONE;
        free(r);
    }
    return (void *)(uintptr_t)at;
}

void *GetAncestor(void *window, uint32_t flags) {
    (void)flags; /* GA_ROOT, the only one asked for */
    return open_conn() ? (void *)(uintptr_t)handle_of(top_level((xcb_window_t)(uintptr_t)window)) : NULL;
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
    xcb_get_geometry_reply_t *g = open_conn() ? xcb_get_geometry_reply(conn, xcb_get_geometry(conn, (xcb_window_t)(uintptr_t)window), NULL) : NULL;
    int ok = g != NULL;
    if (g) { rect->left = rect->top = 0; rect->right = g->width; rect->bottom = g->height; }
    free(g);
    return ok;
}

int ClientToScreen(void *window, POINT *point) {
    xcb_translate_coordinates_reply_t *r = open_conn() ? xcb_translate_coordinates_reply(conn,
        xcb_translate_coordinates(conn, (xcb_window_t)(uintptr_t)window, root, point->x, point->y), NULL) : NULL;
    int ok = r != NULL;
    if (r) { point->x = r->dst_x; point->y = r->dst_y; }
    free(r);
    return ok;
}

int IsIconic(void *window) {
    return open_conn() && property(top_level((xcb_window_t)(uintptr_t)window), wmState, wmState) == 3; /* IconicState */
}

/* Moves (unless SWP_NOMOVE) and sizes (unless SWP_NOSIZE) the top-level window. */
int SetWindowPos(void *window, void *after, int x, int y, int width, int height, uint32_t flags) {
    xcb_window_t top = open_conn() ? top_level((xcb_window_t)(uintptr_t)window) : XCB_NONE;
    (void)after; /* only called with SWP_NOZORDER */
    if (top == XCB_NONE) return 0;
    if (!(flags & 2)) xcb_configure_window(conn, top, XCB_CONFIG_WINDOW_X | XCB_CONFIG_WINDOW_Y, (uint32_t[]){ x, y });
    if (!(flags & 1)) xcb_configure_window(conn, top, XCB_CONFIG_WINDOW_WIDTH | XCB_CONFIG_WINDOW_HEIGHT, (uint32_t[]){ width, height });
    xcb_flush(conn);
    return 1;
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
    Window over, child;
    int wx, wy, ok;
    unsigned mask;
    pthread_mutex_lock(&lock);
    ok = open_display() && XQueryPointer(display, DefaultRootWindow(display), &over, &child, &point->x, &point->y, &wx, &wy, &mask);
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
/* The grab is made again with Caps Lock and Num Lock, so either being on does not hide the key. */
static const uint16_t locks[] = { 0, XCB_MOD_MASK_LOCK, XCB_MOD_MASK_2, XCB_MOD_MASK_LOCK | XCB_MOD_MASK_2 };

static void *listen_for_keys(void *unused) {
    xcb_generic_event_t *event;
    (void)unused;
    while ((event = xcb_wait_for_event(conn))) {
        if ((event->response_type & 0x7F) == XCB_KEY_PRESS) {
            xcb_key_press_event_t *press = (xcb_key_press_event_t *)event;
            /* Only the modifier keys count, not the mouse buttons held meanwhile. */
            uint16_t state = press->state & 0xFF & ~(XCB_MOD_MASK_LOCK | XCB_MOD_MASK_2);
            pthread_mutex_lock(&lock);
            for (int i = 0; i < hotkeyCount; i++)
                if (hotkeys[i].key == press->detail && hotkeys[i].modifiers == state) {
                    xcb_client_message_event_t message = { XCB_CLIENT_MESSAGE, 32, 0, (xcb_window_t)hotkeys[i].window, postAtom };
                    message.data.data32[0] = (uint32_t)hotkeys[i].window;
                    message.data.data32[1] = 0x0312; /* WM_HOTKEY */
                    message.data.data32[2] = (uint32_t)hotkeys[i].id;
                    xcb_send_event(conn, 0, (xcb_window_t)hotkeys[i].window, 0, (const char *)&message);
                    xcb_flush(conn);
                }
            pthread_mutex_unlock(&lock);
        }
        free(event);
    }
    return NULL;
}

/* As on Windows, a key that this process has registered already is refused. */
static int registered(xcb_keycode_t key, uint16_t modifiers) {
    for (int i = 0; i < hotkeyCount; i++)
        if (hotkeys[i].key == key && hotkeys[i].modifiers == modifiers) return 1;
    return 0;
}

int RegisterHotKey(void *window, int id, uint32_t modifiers, uint32_t vk) {
    Hotkey h = { (Window)window, id, 0, 0 };
    int ok = 0;
    /* MOD_ALT, MOD_CONTROL, MOD_SHIFT and MOD_WIN. */
    h.modifiers = (modifiers & 1 ? XCB_MOD_MASK_1 : 0) | (modifiers & 2 ? XCB_MOD_MASK_CONTROL : 0)
                | (modifiers & 4 ? XCB_MOD_MASK_SHIFT : 0) | (modifiers & 8 ? XCB_MOD_MASK_4 : 0);
    pthread_mutex_lock(&lock);
    if (open_display() && open_conn() && hotkeyCount < 16 && (h.key = keycode_of(vk)) && !registered(h.key, h.modifiers)) {
        xcb_generic_error_t *error = xcb_request_check(conn, xcb_grab_key_checked(conn, 1, root, h.modifiers, h.key,
                                                                                  XCB_GRAB_MODE_ASYNC, XCB_GRAB_MODE_ASYNC));
        if ((ok = error == NULL)) {
            for (int i = 1; i < 4; i++)
                xcb_grab_key(conn, 1, root, h.modifiers | locks[i], h.key, XCB_GRAB_MODE_ASYNC, XCB_GRAB_MODE_ASYNC);
            xcb_flush(conn);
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
            for (int j = 0; j < 4; j++) xcb_ungrab_key(conn, hotkeys[i].key, root, hotkeys[i].modifiers | locks[j]);
            xcb_flush(conn);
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

/* TokenElevation: elevated (1) for root, not (0) for everyone else. */
int GetTokenInformation(void *token, int infoClass, int *value, int length, int *returned) {
    (void)token;
    if (infoClass != 20 || length < 4) return 0;
    *value = geteuid() == 0;
    *returned = 4;
    return 1;
}

int CloseHandle(void *handle) { (void)handle; return 1; }
