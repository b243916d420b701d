/*
 * Sends synthetic keyboard and mouse input to the wallpaper host window for testing. Each method
 * first checks that the host is in the foreground or lies under the target point, and refuses to
 * act otherwise. Input records go to SendInput, and a call throws when fewer events are accepted
 * than were sent. The mouse methods move the real cursor to the target and put it back in a
 * finally block, even when sending fails.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace AetherWall;
internal static class NativeTypingTest
{
    /// <summary>
    /// Keyboard and mouse members overlap from offset 8 onward, so one 40-byte record serves both
    /// kinds; 40 is also passed to SendInput as the size of each record.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 40)]
    private struct Input { [FieldOffset(0)] public uint Type; [FieldOffset(8)] public ushort Key; [FieldOffset(10)] public ushort Scan; [FieldOffset(12)] public uint Flags; [FieldOffset(20)] public uint MouseFlags; }
    [DllImport("user32.dll", SetLastError = true)] private static extern uint SendInput(uint count, Input[] inputs, int size);
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern nint GetAncestor(nint window, uint flags);
    [DllImport("user32.dll")] private static extern nint WindowFromPoint(DesktopInput.Point point);
    [DllImport("user32.dll")] private static extern bool SetCursorPos(int x, int y);
    [DllImport("user32.dll")] private static extern bool GetCursorPos(out DesktopInput.Point point);
    private static void Guard(nint expected)
    {
        if (GetForegroundWindow() != expected) throw new InvalidOperationException("Typing test cancelled: wallpaper is not foreground.");
    }
    public static void Text(nint host, string text)
    {
        Guard(host);
        foreach (var ch in text)
        {
            // Each UTF-16 code unit goes as its own pair with Flags 4, the second record adding 2.
            // A surrogate pair is therefore sent as two separate pairs, and empty text sends
            // nothing after the guard.
            var keys = new[] { new Input { Type = 1, Scan = ch, Flags = 4 }, new Input { Type = 1, Scan = ch, Flags = 2 | 4 } };
            if (SendInput(2, keys, 40) != 2) throw new Win32Exception(Marshal.GetLastPInvokeError());
        }
    }
    public static void Escape(nint host)
    {
        Guard(host);
        var keys = new[] { new Input { Type = 1, Key = 27 }, new Input { Type = 1, Key = 27, Flags = 2 } };
        if (SendInput(2, keys, 40) != 2) throw new Win32Exception(Marshal.GetLastPInvokeError());
    }
    public static void Activate(nint host, int x, int y)
    {
        // Only a hit test is done here: the window under the point, walked up with GetAncestor
        // flag 2, must be the host, and the foreground guard is not called.
        if (GetAncestor(WindowFromPoint(new() { X = x, Y = y }), 2) != host) throw new InvalidOperationException("Typing test cancelled: target point is not wallpaper.");
        GetCursorPos(out var oldPoint);
        try
        {
            SetCursorPos(x, y);
            var inputs = new[] { new Input { Type = 0, MouseFlags = 2 }, new Input { Type = 0, MouseFlags = 4 } };
            if (SendInput(2, inputs, 40) != 2) throw new Win32Exception(Marshal.GetLastPInvokeError());
        }
        finally { SetCursorPos(oldPoint.X, oldPoint.Y); }
    }
    public static async Task Drag(nint host, int x, int y, int endX, int endY)
    {
        Guard(host);
        if (GetAncestor(WindowFromPoint(new() { X = x, Y = y }), 2) != host) throw new InvalidOperationException("Drag target is not wallpaper.");
        GetCursorPos(out var old);
        try
        {
            SetCursorPos(x, y);
            if (SendInput(1, [new() { Type = 0, MouseFlags = 2 }], 40) != 1) throw new InvalidOperationException("Drag start failed");
            // The pauses of 150, 150 and then 250 ms give the target time to see press, move and
            // release as separate steps.
            await Task.Delay(150);
            SetCursorPos(endX, endY);
            await Task.Delay(150);
            if (SendInput(1, [new() { Type = 0, MouseFlags = 4 }], 40) != 1) throw new InvalidOperationException("Drag end failed");
            await Task.Delay(250);
        }
        finally { SendInput(1, [new() { Type = 0, MouseFlags = 4 }], 40); SetCursorPos(old.X, old.Y); }
    }
}
