// Linux build's stand-in for the Windows desktop (user32, kernel32, gdi32, dwmapi, oleacc): a plain table of
// windows holding the shell's Progman, SHELLDLL_DefView and WorkerW, so Desktop, NativeDesktopWindow,
// DesktopInput and EditActivation run. No input device is here: hooks are never called and input goes nowhere.
// Built by the Linux target and placed beside the program as user32.dll.so, kernel32.dll.so and so on. The runtime
// looks up the CharSet.Unicode imports here by their plain names (no W).
#include <errno.h>
#include <stdint.h>
#include <time.h>

typedef uint16_t wchar; // CharSet.Unicode strings arrive as UTF-16
typedef struct { int32_t x, y; } Point;
typedef struct { int32_t left, top, right, bottom; } Rect;
typedef struct { uint32_t size, style; void *proc; int32_t extra[2]; void *handles[4]; const wchar *menu, *name; void *small; } WindowClass;
typedef int32_t (*EnumProc)(intptr_t window, intptr_t data);
typedef struct { wchar cls[64], title[128]; intptr_t parent; Rect place; int visible, destroyed; } Window;

// Handle of window i is Base + 4 * i; a higher index lies above a lower one.
enum { Base = 0x10000, Most = 4096 };
static Window windows[Most];
static int count, classCount, hooks;
static wchar classes[64][64];
static intptr_t foreground;
static Point cursor;
static uint32_t loaded;

static void copy(wchar *to, const wchar *from, int size)
{
    int i = 0;
    for (; from && from[i] && i < size - 1; i++) to[i] = from[i];
    to[i] = 0;
}
static int same(const wchar *a, const wchar *b)
{
    if (!b) return 1;
    while (*a && *a == *b) a++, b++;
    return *a == *b;
}
static Window *raw(intptr_t h)
{
    intptr_t i = (h - Base) / 4;
    return h >= Base && (h - Base) % 4 == 0 && i < count ? &windows[i] : 0;
}
static Window *find(intptr_t h)
{
    Window *w = raw(h);
    return w && !w->destroyed ? w : 0;
}
static intptr_t add(const wchar *cls, const wchar *title, intptr_t parent, Rect place, int visible)
{
    Window *w = &windows[count];
    copy(w->cls, cls, 64);
    copy(w->title, title, 128);
    w->parent = parent, w->place = place, w->visible = visible;
    return Base + 4 * count++;
}
/** The screen point of a window's top left corner: its place is kept relative to its parent. */
static Point origin(intptr_t h)
{
    Point p = { 0, 0 };
    for (Window *w; (w = find(h)); h = w->parent) p.x += w->place.left, p.y += w->place.top;
    return p;
}
static int under(intptr_t h, intptr_t ancestor)
{
    for (Window *w; (w = raw(h)) && w->parent; h = w->parent)
        if (w->parent == ancestor) return 1;
    return 0;
}

__attribute__((constructor)) static void start(void)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    loaded = (uint32_t)(now.tv_sec * 1000 + now.tv_nsec / 1000000);
    Rect desktop = { 0, 0, 32767, 32767 };
    add(u"WorkerW", u"", 0, desktop, 1);
    intptr_t progman = add(u"Progman", u"Program Manager", 0, desktop, 1);
    add(u"SHELLDLL_DefView", u"", progman, desktop, 1);
}

static int registered(const wchar *name)
{
    for (int i = 0; i < classCount; i++)
        if (same(classes[i], name)) return 1;
    return 0;
}

uint16_t RegisterClassEx(const WindowClass *cls)
{
    if (registered(cls->name)) return errno = 1410, 0; // ERROR_CLASS_ALREADY_EXISTS
    if (classCount == 64) return errno = 8, 0;
    copy(classes[classCount], cls->name, 64);
    return 0xC000 + classCount++;
}
intptr_t CreateWindowEx(uint32_t ex, const wchar *cls, const wchar *title, uint32_t style, int32_t x, int32_t y, int32_t width, int32_t height, intptr_t parent, intptr_t menu, intptr_t instance, intptr_t data)
{
    if (!registered(cls)) return errno = 1407, 0; // ERROR_CANNOT_FIND_WND_CLASS
    if (count == Most) return errno = 8, 0;
    return add(cls, title, parent, (Rect){ x, y, x + width, y + height }, (style & 0x10000000) != 0);
}
intptr_t DefWindowProc(intptr_t window, uint32_t message, intptr_t w, intptr_t l) { return 0; }
int32_t DestroyWindow(intptr_t h)
{
    if (!find(h)) return 0;
    for (int i = 0; i < count; i++)
        if (under(Base + 4 * i, h)) windows[i].destroyed = 1;
    find(h)->destroyed = 1;
    return 1;
}
int32_t IsWindow(intptr_t h) { return find(h) != 0; }
int32_t IsWindowVisible(intptr_t h)
{
    if (!find(h)) return 0;
    for (Window *w; (w = find(h)); h = w->parent)
        if (!w->visible) return 0;
    return 1;
}
int32_t IsZoomed(intptr_t h) { return 0; }
intptr_t SetParent(intptr_t child, intptr_t parent)
{
    Window *w = find(child);
    if (!w || (parent && !find(parent))) return 0;
    intptr_t old = w->parent;
    w->parent = parent;
    return old;
}
int32_t SetWindowPos(intptr_t h, intptr_t after, int32_t x, int32_t y, int32_t width, int32_t height, uint32_t flags)
{
    Window *w = find(h);
    if (!w) return 0;
    w->place = (Rect){ x, y, x + width, y + height };
    if (flags & 0x0040) w->visible = 1; // SWP_SHOWWINDOW
    return 1;
}
int32_t MapWindowPoints(intptr_t from, intptr_t to, Point *points, int32_t n)
{
    Point a = origin(from), b = origin(to);
    int32_t dx = a.x - b.x, dy = a.y - b.y;
    for (int i = 0; i < n; i++) points[i].x += dx, points[i].y += dy;
    return (dx & 0xffff) | (dy << 16);
}
int32_t ScreenToClient(intptr_t h, Point *p)
{
    if (!find(h)) return 0;
    Point o = origin(h);
    p->x -= o.x, p->y -= o.y;
    return 1;
}
int32_t GetWindowRect(intptr_t h, Rect *r)
{
    Window *w = find(h);
    if (!w) return 0;
    Point o = origin(h);
    *r = (Rect){ o.x, o.y, o.x + w->place.right - w->place.left, o.y + w->place.bottom - w->place.top };
    return 1;
}
int32_t GetClassName(intptr_t h, wchar *name, int32_t size)
{
    Window *w = find(h);
    if (!w || size <= 0) return 0;
    copy(name, w->cls, size);
    int n = 0;
    while (name[n]) n++;
    return n;
}
/** Flags 2 (GA_ROOT), the one the program asks for: the top-level window that holds h. */
intptr_t GetAncestor(intptr_t h, uint32_t flags)
{
    if (!find(h)) return 0;
    while (find(h)->parent) h = find(h)->parent;
    return h;
}
int32_t EnumWindows(EnumProc proc, intptr_t data)
{
    for (int i = count - 1; i >= 0; i--)
        if (!windows[i].destroyed && !windows[i].parent && !proc(Base + 4 * i, data)) return 0;
    return 1;
}
int32_t EnumChildWindows(intptr_t parent, EnumProc proc, intptr_t data)
{
    for (int i = count - 1; i >= 0; i--)
        if (!windows[i].destroyed && under(Base + 4 * i, parent) && !proc(Base + 4 * i, data)) return 0;
    return 1;
}
/** The next window below `after` among parent's children (top-level windows for parent 0). */
intptr_t FindWindowEx(intptr_t parent, intptr_t after, const wchar *cls, const wchar *title)
{
    if (parent && !find(parent)) return 0;
    for (int i = (after ? (after - Base) / 4 : count) - 1; i >= 0; i--)
    {
        Window *w = &windows[i];
        if (!w->destroyed && w->parent == parent && same(w->cls, cls) && same(w->title, title)) return Base + 4 * i;
    }
    return 0;
}
intptr_t FindWindow(const wchar *cls, const wchar *title) { return FindWindowEx(0, 0, cls, title); }
/** The deepest visible window under the point, looking at the highest windows first. */
intptr_t WindowFromPoint(Point p)
{
    intptr_t found = 0;
    for (int i = count - 1; i >= 0; i--)
    {
        intptr_t h = Base + 4 * i;
        if (windows[i].parent != found || !IsWindowVisible(h)) continue;
        Rect r;
        GetWindowRect(h, &r);
        if (p.x >= r.left && p.x < r.right && p.y >= r.top && p.y < r.bottom) found = h, i = count;
    }
    return found;
}
int32_t SetForegroundWindow(intptr_t h) { return find(h) ? (foreground = h, 1) : 0; }
intptr_t GetForegroundWindow(void) { return find(foreground) ? foreground : 0; }
intptr_t SendMessageTimeout(intptr_t h, uint32_t message, intptr_t w, intptr_t l, uint32_t flags, uint32_t timeout, intptr_t *result)
{
    *result = 0;
    return find(h) != 0;
}
int32_t PostMessage(intptr_t h, uint32_t message, intptr_t w, intptr_t l) { return find(h) != 0; }
/** 40 bytes is the 64-bit INPUT; the events reach no device. */
uint32_t SendInput(uint32_t n, const void *inputs, int32_t size) { return size == 40 ? n : (errno = 87, 0); }
int32_t SetCursorPos(int32_t x, int32_t y) { cursor = (Point){ x, y }; return 1; }
int32_t GetCursorPos(Point *p) { *p = cursor; return 1; }
intptr_t SetWindowsHookEx(int32_t type, void *proc, intptr_t module, uint32_t thread) { return 0x20000 + ++hooks; }
int32_t UnhookWindowsHookEx(intptr_t hook) { return hook > 0x20000 && hook <= 0x20000 + hooks; }
intptr_t CallNextHookEx(intptr_t hook, int32_t code, intptr_t message, intptr_t data) { return 0; }
int32_t GetLastInputInfo(uint32_t *info) { info[1] = loaded; return 1; }
intptr_t GetModuleHandle(const wchar *module) { return (intptr_t)&windows; }
intptr_t GetStockObject(int32_t type) { return 0x900000 + type; }
int32_t DwmGetWindowAttribute(intptr_t h, int32_t attribute, int32_t *value, int32_t size) { return *value = 0; }
/** No accessibility here: E_FAIL, with no object and an empty VARIANT. */
int32_t AccessibleObjectFromPoint(Point p, void **accessible, uint16_t *child)
{
    *accessible = 0, *child = 0;
    return (int32_t)0x80004005;
}
