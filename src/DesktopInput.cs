/*
 * Installs a global low-level mouse hook that, while the wallpaper browser is neither paused nor
 * being edited, relays mouse moves, left-button down and up, and wheel messages to Chromium's
 * render widget window. The hook callback only copies the event and posts it to the Avalonia UI
 * thread. There, Forward checks that the point is inside the browser's bounds and on bare desktop
 * rather than an icon, then posts the message to the renderer. The renderer handle and the
 * left-button state persist across calls, so a release after a forwarded press still reaches the
 * page. Dispose removes the hook.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Avalonia.Threading;

namespace AetherWall;

/// Child HWNDs under the full-monitor desktop surface hide its icons from ordinary hit
/// testing. This WH_MOUSE_LL observer forwards only empty-background desktop points
/// into Chromium's renderer. Icon points pass through untouched.
internal sealed class DesktopInput : IDisposable
{
    private delegate nint HookProc(int code, nint message, nint data);
    [StructLayout(LayoutKind.Sequential)] private struct MouseData { public Point Point; public uint Data, Flags, Time; public UIntPtr Extra; }
    public struct Point { public int X, Y; }
    private delegate bool EnumProc(nint window, nint data);

    [DllImport("user32.dll", SetLastError=true)] private static extern nint SetWindowsHookEx(int type, HookProc proc, nint module, uint thread);
    [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll")] private static extern nint CallNextHookEx(nint hook, int code, nint message, nint data);
    [DllImport("user32.dll")] private static extern nint WindowFromPoint(Point p);
    [DllImport("user32.dll", CharSet=CharSet.Unicode)] private static extern int GetClassName(nint h, System.Text.StringBuilder name, int count);
    [DllImport("user32.dll")] private static extern bool ScreenToClient(nint h, ref Point p);
    [DllImport("user32.dll")] private static extern bool EnumChildWindows(nint parent, EnumProc proc, nint data);
    [DllImport("user32.dll")] private static extern bool PostMessage(nint h, uint message, nint w, nint l);
    [DllImport("user32.dll")] private static extern bool IsWindow(nint h);
    [DllImport("oleacc.dll")]
    private static extern int AccessibleObjectFromPoint(Point point, [MarshalAs(UnmanagedType.Interface)] out Accessibility.IAccessible accessible, [MarshalAs(UnmanagedType.Struct)] out object child);
    private readonly BrowserHost browser;
    /// <summary>
    /// Kept in a field so the delegate handed to SetWindowsHookEx stays reachable while the native
    /// hook can still call it.
    /// </summary>
    private readonly HookProc callback;
    private nint hook, renderer;
    /// <summary>
    /// left is true from a forwarded left press until its matching release.
    /// </summary>
    private bool disposed, left;
    private long lastMove;
    public int ForwardedClicks { get; private set; }

    public DesktopInput(BrowserHost browser)
    {
        this.browser = browser;
        callback = OnMouse;
        // Type 14 is WH_MOUSE_LL; with thread 0 it observes mouse input across the whole desktop.
        hook = SetWindowsHookEx(14, callback, nint.Zero, 0);
        if (hook == nint.Zero) throw new Win32Exception(Marshal.GetLastPInvokeError());
    }
    static string Class(nint h) { var c = new System.Text.StringBuilder(128); GetClassName(h, c, 128); return c.ToString(); }
    internal static bool IsDesktopIcon(Point point)
    {
        if (Class(WindowFromPoint(point)) != "SysListView32") return false;
        Accessibility.IAccessible? acc = null;
        try
        {
            // An HRESULT of 0 and role 0x22, a list item, mark an icon; any COM exception counts
            // as no icon.
            return AccessibleObjectFromPoint(point, out acc, out object child) == 0 && acc is not null && Convert.ToInt32(acc.get_accRole(child)) == 0x22;
        }
        catch { return false; }
        finally { if (acc is not null && Marshal.IsComObject(acc)) Marshal.ReleaseComObject(acc); }
    }
    /// <summary>
    /// Accepts the shell's desktop window classes, but for the list view rejects list items (icons)
    /// and failed accessibility lookups.
    /// </summary>
    internal static bool IsDesktopPoint(Point point)
    {
        string c = Class(WindowFromPoint(point));
        bool desktop = c is "SysListView32" or "SHELLDLL_DefView" or "WorkerW" or "Progman";
        if (!desktop) return false;
        if (c == "SysListView32")
        {
            Accessibility.IAccessible? acc = null;
            try
            {
                if (AccessibleObjectFromPoint(point, out acc, out object child) != 0 || acc is null || Convert.ToInt32(acc.get_accRole(child)) == 0x22) return false;
            }
            catch { return false; }
            finally { if (acc is not null && Marshal.IsComObject(acc)) Marshal.ReleaseComObject(acc); }
        }
        return true;
    }
    nint OnMouse(int code, nint message, nint data)
    {
        // Negative codes skip processing and go straight to CallNextHookEx.
        if (code >= 0 && !disposed && !browser.IsPaused && !browser.IsEditing)
        {
            uint msg = (uint)message.ToInt64();
            // Matches moves, left down, left up (0x200 to 0x202) or the wheel (0x20A).
            if (msg is >= 0x200 and <= 0x202 or 0x20A)
            {
                bool move = msg == 0x200;
                long now = Environment.TickCount64;
                // Moves closer than 16 ms to the last posted move are dropped, e.g. one at tick
                // 1010 after 1000; clicks and wheel are never throttled.
                if (!move || now - lastMove >= 16)
                {
                    if (move) lastMove = now;
                    // The hook's lParam points to the low-level mouse struct with the screen point.
                    var mouse = Marshal.PtrToStructure<MouseData>(data);
                    // The struct is copied before the callback returns, and errors in the later
                    // UI-thread work are swallowed.
                    Dispatcher.UIThread.Post(() => { try { Forward(msg, mouse.Point, mouse.Data); } catch { } });
                }
            }
        }
        // Every event is passed on, so the desktop still receives it too.
        return CallNextHookEx(hook, code, message, data);
    }
    internal bool Forward(uint msg, Point point, uint data = 0)
    {
        if (disposed || browser.IsPaused || browser.IsEditing || browser.NativeHandle == nint.Zero) return false;
        bool inside = browser.NativeBounds.Contains(point.X, point.Y) && IsDesktopPoint(point);
        // A release outside the desktop is still let through while a forwarded press is pending,
        // so a drag ending on an icon or another window releases the page's button.
        if (!inside && (msg != 0x202 || !left)) return false;
        // The cached handle is rediscovered when missing or destroyed, taking the first child of
        // class Chrome_RenderWidgetHostHWND.
        if (renderer == nint.Zero || !IsWindow(renderer))
        {
            renderer = nint.Zero;
            EnumChildWindows(browser.NativeHandle, (h, d) => { if (Class(h) == "Chrome_RenderWidgetHostHWND") { renderer = h; return false; } return true; }, nint.Zero);
        }
        if (renderer == nint.Zero) return false;
        if (msg == 0x201) { left = true; ForwardedClicks++; }
        else if (msg == 0x202 && !left) return false;
        Point local = point; ScreenToClient(renderer, ref local);
        // Wheel messages carry screen coordinates; the others use renderer client coordinates.
        if (msg == 0x20A) local = point;
        // Packs y into the high and x into the low 16 bits, e.g. (10, 20) gives 0x0014000A.
        int l = ((local.Y & 0xffff) << 16) | (local.X & 0xffff);
        // 1 is the left-button key flag while a press is held; a release clears both flag and
        // state.
        uint keys = left ? (uint)1 : 0;
        if (msg == 0x202) { left = false; keys = 0; }
        // The wheel delta in the high word of the mouse data becomes wParam's high word.
        if (msg == 0x20A) keys |= data & 0xffff0000u;
        return PostMessage(renderer, msg, (nint)keys, l);
    }
    public void Dispose()
    {
        // The disposed flag also makes posted but not yet run forwards return false.
        if (disposed) return; disposed = true;
        if (hook != nint.Zero) { UnhookWindowsHookEx(hook); hook = nint.Zero; }
    }
}
