/*
 * Registers a window class once per process, then creates a top-level window of the requested size
 * at screen origin and returns its handle. Registration and creation use the same class name
 * string, so the two must stay in step. The static registered flag makes later Create calls skip
 * registration. All messages go to the default window procedure, so the window adds no behavior of
 * its own.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace AetherWall;
internal static class NativeDesktopWindow
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WindowClass
    {
        public uint Size, Style;
        public nint Proc;
        public int ClassExtra, WindowExtra;
        public nint Instance, Icon, Cursor, Background;
        public string? Menu, Name;
        public nint SmallIcon;
    }
    private delegate nint WindowProc(nint window, uint message, nint w, nint l);
    /// <summary>
    /// Kept in a static field so the delegate stays reachable for as long as native code may call
    /// through the pointer made from it.
    /// </summary>
    private static readonly WindowProc procedure = DefWindowProc;
    private static bool registered;
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern ushort RegisterClassEx(ref WindowClass cls);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern nint DefWindowProc(nint window, uint message, nint w, nint l);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern nint CreateWindowEx(uint ex, string cls, string title, uint style, int x, int y, int width, int height, nint parent, nint menu, nint instance, nint data);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern nint GetModuleHandle(string? module);
    [DllImport("gdi32.dll")] private static extern nint GetStockObject(int type);
    public static nint Create(int width, int height)
    {
        var instance = GetModuleHandle(null);
        if (!registered)
        {
            // Size is set to the marshalled size of the structure, as the native call expects it
            // filled in.
            var cls = new WindowClass { Size = (uint)Marshal.SizeOf<WindowClass>(), Proc = Marshal.GetFunctionPointerForDelegate(procedure), Instance = instance, Background = GetStockObject(4), Name = "AetherWallDesktopHost" };
            // A zero atom means failure; the error is thrown before registered is set, so the next
            // Create call tries registering again.
            if (RegisterClassEx(ref cls) == 0) throw new Win32Exception(Marshal.GetLastPInvokeError());
            registered = true;
        }
        var window = CreateWindowEx(0x00000080, "AetherWallDesktopHost", "AetherWall — pulpit", 0x80000000 | 0x10000000 | 0x02000000, 0, 0, width, height, nint.Zero, nint.Zero, instance, nint.Zero);
        if (window == nint.Zero) throw new Win32Exception(Marshal.GetLastPInvokeError());
        return window;
    }
}
