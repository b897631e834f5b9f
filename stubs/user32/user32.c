/*
 * Stands in for the Windows desktop: the user32 window, focus, input and DPI calls that
 * Automation.NativeHandles and stubs/WindowsInput make, shcore's GetDpiForMonitor, and ole32's
 * CoCreateInstance for the shell's virtual-desktop manager. It works on the X display the program
 * runs on (DISPLAY; Xvfb here) through Xlib and XTest. A window handle is an X window id, a window's
 * text is its name, the top-level windows are the root window's children (topmost first), and
 * input is sent as XTest events. Without a window manager it minimizes and restores a window as one
 * would (the window's state properties and its mapping). X has one desktop and one monitor.
 * Built by gcc into libuser32.so (also copied as libole32.so) beside DesktopInterface.exe.
 */
#define _GNU_SOURCE
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <X11/XKBlib.h>
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/extensions/XTest.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;
typedef int32_t HRESULT;
typedef intptr_t HWND;
typedef BOOL (*WNDENUMPROC)(HWND window, intptr_t lParam);

#define SW_SHOWMINIMIZED 2
#define WM_ACTIVATEAPP 0x001C
#define INPUT_MOUSE 0
#define INPUT_KEYBOARD 1
#define KEYEVENTF_KEYUP 0x0002
#define KEYEVENTF_UNICODE 0x0004
#define MOUSEEVENTF_MOVE 0x0001
#define MOUSEEVENTF_ABSOLUTE 0x8000
#define S_OK 0
#define E_INVALIDARG ((HRESULT) 0x80070057)
#define E_NOINTERFACE ((HRESULT) 0x80004002)
#define REGDB_E_CLASSNOTREG ((HRESULT) 0x80040154)

typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { int32_t x, y; } POINT;

typedef struct {
    DWORD type;
    union {
        struct { int32_t dx, dy; DWORD mouseData, dwFlags, time; uintptr_t extraInfo; } mi;
        struct { uint16_t wVk, wScan; DWORD dwFlags, time; uintptr_t extraInfo; } ki;
    };
} INPUT;

typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } GUID;

static pthread_mutex_t lock = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;
static Display *display;
static int failed;
static int (*other_handler)(Display *, XErrorEvent *);
static __thread intptr_t dpi_awareness_context = -1; /* DPI_AWARENESS_CONTEXT_UNAWARE */

/* An X error on this library's own connection (a window that has gone) fails the call. */
static int on_error(Display *d, XErrorEvent *error)
{
    if (d != display)
        return other_handler ? other_handler(d, error) : 0;
    failed = 1;
    return 0;
}

/* Takes the lock and the display; each call ends with done(), which gives the lock back. */
static Display *begin(void)
{
    pthread_mutex_lock(&lock);
    if (!display && (display = XOpenDisplay(NULL)))
        other_handler = XSetErrorHandler(on_error);
    failed = 0;
    return display;
}

static void done(void)
{
    if (display)
        XSync(display, False);
    pthread_mutex_unlock(&lock);
}

static Window root(void)
{
    return DefaultRootWindow(display);
}

static int viewable(Window window)
{
    XWindowAttributes attributes;
    return XGetWindowAttributes(display, window, &attributes) && attributes.map_state == IsViewable;
}

static int exists(Window window)
{
    XWindowAttributes attributes;
    return window && XGetWindowAttributes(display, window, &attributes);
}

/* The top-level window that holds the window: the root window's child above it. */
static Window toplevel(Window window)
{
    Window root_window, parent, *children;
    unsigned int count;
    while (window && window != root() && XQueryTree(display, window, &root_window, &parent, &children, &count)) {
        if (children)
            XFree(children);
        if (parent == root_window)
            return window;
        window = parent;
    }
    return 0;
}

static int wm_running(void)
{
    char name[32];
    snprintf(name, sizeof name, "WM_S%d", DefaultScreen(display));
    return XGetSelectionOwner(display, XInternAtom(display, name, False)) != None;
}

/* _NET_WM_STATE without its hidden flag, with it added when hidden is set. */
static void set_hidden(Window window, int hidden)
{
    Atom state = XInternAtom(display, "_NET_WM_STATE", False), flag = XInternAtom(display, "_NET_WM_STATE_HIDDEN", False);
    Atom type, *atoms = NULL, kept[32];
    int format, count = 0;
    unsigned long items = 0, after;
    if (XGetWindowProperty(display, window, state, 0, 32, False, XA_ATOM, &type, &format, &items, &after,
            (unsigned char **) &atoms) == Success && atoms) {
        for (unsigned long i = 0; i < items && count < 31; i++)
            if (atoms[i] != flag)
                kept[count++] = atoms[i];
        XFree(atoms);
    }
    if (hidden)
        kept[count++] = flag;
    XChangeProperty(display, window, state, XA_ATOM, 32, PropModeReplace, (unsigned char *) kept, count);
    Atom wm_state = XInternAtom(display, "WM_STATE", False);
    long value[2] = { hidden ? IconicState : NormalState, None };
    XChangeProperty(display, window, wm_state, wm_state, 32, PropModeReplace, (unsigned char *) value, 2);
}

static void restore(Window window)
{
    if (!wm_running())
        set_hidden(window, 0);
    XMapRaised(display, window);
}

/* Raises the window and gives it the input focus; true when it could take it. */
static BOOL raise_and_focus(Window window)
{
    XRaiseWindow(display, window);
    XSync(display, False);
    if (failed || !viewable(window))
        return 0;
    XSetInputFocus(display, window, RevertToParent, CurrentTime);
    XSync(display, False);
    return !failed;
}

static HWND foreground(void)
{
    Window focus;
    int revert;
    XGetInputFocus(display, &focus, &revert);
    return focus == None || focus == PointerRoot ? 0 : (HWND) toplevel(focus);
}

/* ---- windows ---- */

static BOOL enumerate(Window parent, WNDENUMPROC callback, intptr_t lParam, int recurse)
{
    Window root_window, parent_window, *children = NULL;
    unsigned int count = 0;
    Display *d = begin();
    int listed = d && XQueryTree(d, parent, &root_window, &parent_window, &children, &count);
    done();
    if (!listed)
        return 0;
    BOOL going = 1;
    for (unsigned int i = count; going && i-- > 0;)
        going = callback((HWND) children[i], lParam) && (!recurse || enumerate(children[i], callback, lParam, 1));
    if (children)
        XFree(children);
    return going;
}

BOOL EnumDesktopWindows(void *desktop, WNDENUMPROC callback, intptr_t lParam)
{
    Display *d = begin();
    Window top = d ? root() : 0;
    done();
    return top && enumerate(top, callback, lParam, 0);
}

BOOL EnumChildWindows(HWND parent, WNDENUMPROC callback, intptr_t lParam)
{
    return enumerate((Window) parent, callback, lParam, 1);
}

/* The window's name as UTF-8 (to be freed with XFree), or NULL. */
static char *window_name(Window window)
{
    XTextProperty property;
    char **list = NULL, *name = NULL;
    int count = 0;
    if (!XGetTextProperty(display, window, &property, XInternAtom(display, "_NET_WM_NAME", False))
            && !XGetWMName(display, window, &property))
        return NULL;
    if (Xutf8TextPropertyToTextList(display, &property, &list, &count) >= Success && count > 0) {
        name = strdup(list[0]);
        XFreeStringList(list);
    }
    XFree(property.value);
    return name;
}

/* UTF-8 to UTF-16, at most max - 1 units and a terminating zero; gives the units written. */
static int to_utf16(const char *text, WCHAR *out, int max)
{
    int length = 0;
    const unsigned char *s = (const unsigned char *) text;
    while (*s && length < max - 1) {
        uint32_t c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more ? 0x3F >> more : 0x7F;
        while (more-- > 0 && (*s & 0xC0) == 0x80)
            c = c << 6 | (*s++ & 0x3F);
        if (c >= 0x10000) {
            if (length + 2 > max - 1)
                break;
            out[length++] = 0xD800 | ((c - 0x10000) >> 10);
            c = 0xDC00 | ((c - 0x10000) & 0x3FF);
        }
        out[length++] = (WCHAR) c;
    }
    if (max > 0)
        out[length] = 0;
    return length;
}

int GetWindowText(HWND window, WCHAR *text, int max)
{
    int length = 0;
    if (begin()) {
        char *name = window_name((Window) window);
        if (name) {
            length = to_utf16(name, text, max);
            free(name);
        } else if (max > 0)
            text[0] = 0;
    }
    done();
    return length;
}

typedef struct { const WCHAR *title; HWND found; } title_search;

/* EnumDesktopWindows' callback for FindWindow: stops at the window whose text is the title. */
static BOOL differs_from_title(HWND window, intptr_t lParam)
{
    title_search *search = (title_search *) lParam;
    WCHAR text[512];
    int j = 0;
    GetWindowText(window, text, 512);
    while (search->title && text[j] && text[j] == search->title[j])
        j++;
    if (!search->title || (!text[j] && !search->title[j]))
        search->found = window;
    return !search->found;
}

/* The first top-level window, topmost first, whose name is exactly the title. */
HWND FindWindow(void *className, const WCHAR *title)
{
    title_search search = { title, 0 };
    EnumDesktopWindows(NULL, differs_from_title, (intptr_t) &search);
    return search.found;
}

BOOL IsWindowVisible(HWND window)
{
    BOOL visible = begin() && window && viewable((Window) window);
    done();
    return visible;
}

BOOL GetWindowRect(HWND window, RECT *rect)
{
    XWindowAttributes attributes;
    Window child;
    int x = 0, y = 0;
    BOOL read = begin() && window && XGetWindowAttributes(display, (Window) window, &attributes)
        && XTranslateCoordinates(display, (Window) window, root(), 0, 0, &x, &y, &child);
    if (read) {
        rect->left = x;
        rect->top = y;
        rect->right = x + attributes.width;
        rect->bottom = y + attributes.height;
    }
    done();
    return read && !failed;
}

/* Minimizes (iconifies) or restores the window; true when it was visible before. */
BOOL ShowWindow(HWND window, int command)
{
    BOOL was_visible = 0;
    if (begin() && exists((Window) window)) {
        was_visible = viewable((Window) window);
        if (command != SW_SHOWMINIMIZED)
            restore((Window) window);
        else if (wm_running())
            XIconifyWindow(display, (Window) window, DefaultScreen(display));
        else {
            set_hidden((Window) window, 1);
            XUnmapWindow(display, (Window) window);
        }
    }
    done();
    return was_visible;
}

BOOL SetForegroundWindow(HWND window)
{
    BOOL focused = begin() && exists((Window) window) && raise_and_focus((Window) window);
    done();
    return focused;
}

BOOL BringWindowToTop(HWND window)
{
    return SetForegroundWindow(window);
}

/* Gives the window that was in the foreground before. */
HWND SetActiveWindow(HWND window)
{
    HWND previous = 0;
    if (begin() && exists((Window) window)) {
        previous = foreground();
        raise_and_focus((Window) window);
    }
    done();
    return previous;
}

/* A minimized window is restored first, as with an Alt+Tab switch. */
void SwitchToThisWindow(HWND window, BOOL altTab)
{
    if (begin() && exists((Window) window)) {
        if (!viewable((Window) window))
            restore((Window) window);
        raise_and_focus((Window) window);
    }
    done();
}

HWND GetForegroundWindow(void)
{
    HWND window = begin() ? foreground() : 0;
    done();
    return window;
}

/* X delivers only activation: WM_ACTIVATEAPP raises and focuses the window. */
intptr_t SendMessageTimeout(HWND window, unsigned int message, uintptr_t wParam, intptr_t lParam,
    unsigned int flags, unsigned int timeout, uintptr_t *result)
{
    BOOL delivered = begin() && exists((Window) window) && message == WM_ACTIVATEAPP && raise_and_focus((Window) window);
    done();
    if (result)
        *result = 0;
    return delivered;
}

/* ---- DPI ---- */

intptr_t SetThreadDpiAwarenessContext(intptr_t context)
{
    intptr_t previous = dpi_awareness_context;
    dpi_awareness_context = context;
    return previous;
}

/* The one monitor is the display's screen, numbered from 1. */
intptr_t MonitorFromPoint(POINT point, DWORD flags)
{
    intptr_t monitor = begin() ? DefaultScreen(display) + 1 : 0;
    done();
    return monitor;
}

HRESULT GetDpiForMonitor(intptr_t monitor, int type, unsigned int *dpiX, unsigned int *dpiY)
{
    HRESULT result = E_INVALIDARG;
    if (begin() && monitor > 0 && monitor <= ScreenCount(display)) {
        int screen = (int) monitor - 1;
        *dpiX = (unsigned int) (DisplayWidth(display, screen) * 25.4 / DisplayWidthMM(display, screen) + 0.5);
        *dpiY = (unsigned int) (DisplayHeight(display, screen) * 25.4 / DisplayHeightMM(display, screen) + 0.5);
        result = S_OK;
    }
    done();
    return result;
}

/* ---- input ---- */

static KeySym virtual_key_sym(unsigned int key)
{
    static const struct { unsigned int key; KeySym sym; } keys[] = {
        { 0x08, XK_BackSpace }, { 0x09, XK_Tab }, { 0x0D, XK_Return }, { 0x10, XK_Shift_L },
        { 0x11, XK_Control_L }, { 0x12, XK_Alt_L }, { 0x1B, XK_Escape }, { 0x20, XK_space },
        { 0x23, XK_End }, { 0x24, XK_Home }, { 0x25, XK_Left }, { 0x26, XK_Up }, { 0x27, XK_Right },
        { 0x28, XK_Down }, { 0x2E, XK_Delete }, { 0x90, XK_Num_Lock }, { 0xBA, XK_semicolon },
        { 0xBB, XK_equal }, { 0xBC, XK_comma }, { 0xBD, XK_minus }, { 0xBE, XK_period },
        { 0xBF, XK_slash }, { 0xC0, XK_grave }, { 0xDB, XK_bracketleft }, { 0xDC, XK_backslash },
        { 0xDD, XK_bracketright }, { 0xDE, XK_apostrophe }
    };
    if (key >= 0x30 && key <= 0x39)
        return XK_0 + (key - 0x30);
    if (key >= 0x41 && key <= 0x5A)
        return XK_a + (key - 0x41);
    if (key >= 0x70 && key <= 0x7B)
        return XK_F1 + (key - 0x70);
    for (size_t i = 0; i < sizeof keys / sizeof keys[0]; i++)
        if (keys[i].key == key)
            return keys[i].sym;
    return NoSymbol;
}

/* A character's key, with Shift when the character is on the key's shifted level. A character on
 * no key is put on a key that has none, as long as it is being typed. */
static KeyCode character_key(unsigned int character, int *shifted)
{
    static KeyCode spare;
    KeySym sym = character < 0x100 ? character : 0x1000000 | character;
    KeyCode key = XKeysymToKeycode(display, sym);
    *shifted = key && XkbKeycodeToKeysym(display, key, 0, 0) != sym && XkbKeycodeToKeysym(display, key, 0, 1) == sym;
    if (key)
        return key;
    if (!spare) {
        int low, high, per;
        XDisplayKeycodes(display, &low, &high);
        KeySym *map = XGetKeyboardMapping(display, low, high - low + 1, &per);
        for (int k = high; !spare && k >= low; k--) {
            int empty = 1;
            for (int j = 0; j < per; j++)
                empty &= map[(k - low) * per + j] == NoSymbol;
            if (empty)
                spare = (KeyCode) k;
        }
        XFree(map);
    }
    if (spare) {
        XChangeKeyboardMapping(display, spare, 1, &sym, 1);
        XSync(display, False);
    }
    return spare;
}

static void send_key(const INPUT *input)
{
    int up = (input->ki.dwFlags & KEYEVENTF_KEYUP) != 0, shifted = 0;
    KeyCode shift = XKeysymToKeycode(display, XK_Shift_L), key;
    if (input->ki.dwFlags & KEYEVENTF_UNICODE)
        key = character_key(input->ki.wScan, &shifted);
    else
        key = XKeysymToKeycode(display, virtual_key_sym(input->ki.wVk));
    if (!key)
        return;
    if (shifted && !up)
        XTestFakeKeyEvent(display, shift, True, CurrentTime);
    XTestFakeKeyEvent(display, key, !up, CurrentTime);
    if (shifted && up)
        XTestFakeKeyEvent(display, shift, False, CurrentTime);
}

/* Absolute moves are in 0..65535 across the screen; the buttons are left, right and middle. */
static void send_mouse(const INPUT *input)
{
    static const struct { DWORD flag; unsigned int button; Bool press; } buttons[] = {
        { 0x0002, 1, True }, { 0x0004, 1, False }, { 0x0008, 3, True }, { 0x0010, 3, False },
        { 0x0020, 2, True }, { 0x0040, 2, False }
    };
    DWORD flags = input->mi.dwFlags;
    int screen = DefaultScreen(display);
    if ((flags & MOUSEEVENTF_MOVE) && (flags & MOUSEEVENTF_ABSOLUTE))
        XTestFakeMotionEvent(display, screen, (int) ((int64_t) input->mi.dx * DisplayWidth(display, screen) / 65536),
            (int) ((int64_t) input->mi.dy * DisplayHeight(display, screen) / 65536), CurrentTime);
    else if (flags & MOUSEEVENTF_MOVE)
        XTestFakeRelativeMotionEvent(display, input->mi.dx, input->mi.dy, CurrentTime);
    for (size_t i = 0; i < sizeof buttons / sizeof buttons[0]; i++)
        if (flags & buttons[i].flag)
            XTestFakeButtonEvent(display, buttons[i].button, buttons[i].press, CurrentTime);
}

unsigned int SendInput(unsigned int count, const INPUT *inputs, int size)
{
    unsigned int sent = 0;
    if (begin() && size == (int) sizeof(INPUT))
        for (; sent < count; sent++) {
            if (inputs[sent].type == INPUT_KEYBOARD)
                send_key(&inputs[sent]);
            else if (inputs[sent].type == INPUT_MOUSE)
                send_mouse(&inputs[sent]);
            XFlush(display);
        }
    done();
    return sent;
}

/* ---- ole32: the shell's virtual-desktop manager; X has one desktop ---- */

static const GUID virtual_desktop_manager_class = { 0xaa509086, 0x5ca9, 0x4c25, { 0x8f, 0x95, 0x58, 0x9d, 0x3c, 0x07, 0xb4, 0x8a } };
static const GUID unknown_interface = { 0x00000000, 0x0000, 0x0000, { 0xc0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46 } };
static const GUID virtual_desktop_manager_interface = { 0xa5cd92ff, 0x29be, 0x454c, { 0x8d, 0x04, 0xd8, 0x28, 0x79, 0xfb, 0x3f, 0x1b } };

typedef struct manager manager;
typedef struct {
    HRESULT (*QueryInterface)(manager *self, const GUID *iid, void **object);
    uint32_t (*AddRef)(manager *self);
    uint32_t (*Release)(manager *self);
    HRESULT (*IsWindowOnCurrentVirtualDesktop)(manager *self, HWND window, BOOL *onCurrentDesktop);
} manager_methods;
struct manager { const manager_methods *methods; };

static HRESULT manager_query_interface(manager *self, const GUID *iid, void **object)
{
    int known = !memcmp(iid, &unknown_interface, sizeof(GUID)) || !memcmp(iid, &virtual_desktop_manager_interface, sizeof(GUID));
    *object = known ? self : NULL;
    return known ? S_OK : E_NOINTERFACE;
}

/* The manager is one static object, so counting its references changes nothing. */
static uint32_t manager_reference(manager *self)
{
    return 1;
}

static HRESULT manager_is_on_current_desktop(manager *self, HWND window, BOOL *onCurrentDesktop)
{
    *onCurrentDesktop = begin() && exists((Window) window);
    done();
    return S_OK;
}

static const manager_methods methods = { manager_query_interface, manager_reference, manager_reference, manager_is_on_current_desktop };
static manager virtual_desktop_manager = { &methods };

HRESULT CoCreateInstance(const GUID *classId, void *outer, DWORD context, const GUID *iid, void **object)
{
    *object = NULL;
    if (memcmp(classId, &virtual_desktop_manager_class, sizeof(GUID)))
        return REGDB_E_CLASSNOTREG;
    return manager_query_interface(&virtual_desktop_manager, iid, object);
}
