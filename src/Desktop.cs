using System.Runtime.InteropServices;
using Rectangle = System.Drawing.Rectangle;
using Screen = System.Windows.Forms.Screen;

namespace AetherWall;

/// <summary>
/// Places host windows behind the desktop icons: Progman is asked to spawn the WorkerW that lies between the
/// icons and the wallpaper, and the host becomes its child. Also answers what covers a screen.
/// </summary>
internal static class Desktop
{
    [StructLayout(LayoutKind.Sequential)] private struct Rect { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)] private struct LastInput { public uint Size, Time; }
    private delegate bool EnumProc(nint window, nint data);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern nint FindWindow(string? cls, string? title);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern nint FindWindowEx(nint parent, nint after, string? cls, string? title);
    [DllImport("user32.dll")] private static extern nint SendMessageTimeout(nint window, uint message, nint w, nint l, uint flags, uint timeout, out nint result);
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumProc proc, nint data);
    [DllImport("user32.dll")] private static extern nint SetParent(nint child, nint parent);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(nint window, nint after, int x, int y, int width, int height, uint flags);
    [DllImport("user32.dll")] private static extern int MapWindowPoints(nint from, nint to, ref Rect rect, int count);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint window);
    [DllImport("user32.dll")] private static extern bool IsWindow(nint window);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint window);
    [DllImport("user32.dll")] private static extern bool IsZoomed(nint window);
    [DllImport("user32.dll")] private static extern bool DestroyWindow(nint window);
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint window, out Rect rect);
    [DllImport("user32.dll")] private static extern bool GetLastInputInfo(ref LastInput info);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(nint window, System.Text.StringBuilder name, int count);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint window, int attribute, out int value, int size);
    private static nint parent;
    private const uint NoZOrder = 0x0004, NoActivate = 0x0010, ShowWindow = 0x0040;

    /// <summary>True while the window the hosts were attached to still exists (Explorer restarts replace it).</summary>
    public static bool ParentExists => parent != 0 && IsWindow(parent);

    public static void Attach(nint window, Rectangle bounds)
    {
        var progman = FindWindow("Progman", null);
        // 0x052C makes Progman create the WorkerW behind the icons when it does not exist yet.
        SendMessageTimeout(progman, 0x052C, 0xD, 1, 0, 1000, out _);
        nint worker = 0;
        EnumWindows((top, _) =>
        {
            if (FindWindowEx(top, 0, "SHELLDLL_DefView", null) == 0) return true;
            worker = FindWindowEx(0, top, "WorkerW", null);
            return false;
        }, 0);
        // Newer shells keep that WorkerW inside Progman.
        if (worker == 0) worker = FindWindowEx(progman, 0, "WorkerW", null);
        parent = worker != 0 ? worker : progman;
        SetParent(window, parent);
        var place = new Rect { Left = bounds.Left, Top = bounds.Top, Right = bounds.Right, Bottom = bounds.Bottom };
        MapWindowPoints(0, parent, ref place, 2);
        SetWindowPos(window, 0, place.Left, place.Top, bounds.Width, bounds.Height, NoZOrder | NoActivate | ShowWindow);
    }

    /// <summary>Takes the window out of the desktop layer as a top-most foreground window at the same bounds.</summary>
    public static void Detach(nint window, Rectangle bounds)
    {
        SetParent(window, 0);
        SetWindowPos(window, -1, bounds.Left, bounds.Top, bounds.Width, bounds.Height, ShowWindow);
        SetForegroundWindow(window);
    }

    public static void Close(nint window) => DestroyWindow(window);

    public static long IdleMilliseconds
    {
        get
        {
            var info = new LastInput { Size = (uint)Marshal.SizeOf<LastInput>() };
            return GetLastInputInfo(ref info) ? (uint)Environment.TickCount - info.Time : 0;
        }
    }

    static string Class(nint window) { var name = new System.Text.StringBuilder(128); GetClassName(window, name, 128); return name.ToString(); }

    /// <summary>The foreground window, when it is not the shell or a wallpaper host, covers the whole screen.</summary>
    public static bool Fullscreen(Screen screen)
    {
        var window = GetForegroundWindow();
        if (window == 0 || Class(window) is "Progman" or "WorkerW" or "Shell_TrayWnd" or "AetherWallDesktopHost") return false;
        return GetWindowRect(window, out var r) && r.Left <= screen.Bounds.Left && r.Top <= screen.Bounds.Top && r.Right >= screen.Bounds.Right && r.Bottom >= screen.Bounds.Bottom;
    }

    /// <summary>A visible, not cloaked, maximized window has its centre on the screen.</summary>
    public static bool Maximized(Screen screen)
    {
        bool found = false;
        EnumWindows((window, _) =>
        {
            if (IsWindowVisible(window) && IsZoomed(window) && (DwmGetWindowAttribute(window, 14, out var cloaked, 4) != 0 || cloaked == 0)
                && GetWindowRect(window, out var r) && screen.Bounds.Contains((r.Left + r.Right) / 2, (r.Top + r.Bottom) / 2))
                found = true;
            return !found;
        }, 0);
        return found;
    }
}
