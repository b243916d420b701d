// Linux build's stand-in for the System.Windows.Forms, System.Drawing.Icon/SystemIcons, Accessibility and
// Microsoft.Win32.SystemEvents members the program uses. Screens come from AETHERWALL_SCREENS (e.g.
// "1920x1080,1280x1024", side by side, the first primary); the colour dialog is zenity's; tray, window hooks and
// system events are plain, as there is no Windows shell here.
using System.Drawing;

namespace System.Windows.Forms
{
    public sealed class Screen
    {
        public string DeviceName { get; private init; } = "";
        public Rectangle Bounds { get; private init; }
        public bool Primary { get; private init; }
        public static Screen[] AllScreens
        {
            get
            {
                var setting = Environment.GetEnvironmentVariable("AETHERWALL_SCREENS");
                var sizes = string.IsNullOrWhiteSpace(setting) ? ["1920x1080"] : setting.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                var screens = new Screen[sizes.Length];
                for (int i = 0, left = 0; i < sizes.Length; i++)
                {
                    var size = sizes[i].Split('x', 'X');
                    int width = int.Parse(size[0]), height = int.Parse(size[1]);
                    screens[i] = new Screen { DeviceName = @"\\.\DISPLAY" + (i + 1), Bounds = new Rectangle(left, 0, width, height), Primary = i == 0 };
                    left += width;
                }
                return screens;
            }
        }
        public static Screen? PrimaryScreen => Array.Find(AllScreens, s => s.Primary);
    }

    public enum PowerLineStatus { Offline, Online, Unknown = 255 }
    public sealed class PowerStatus { public PowerLineStatus PowerLineStatus => PowerLineStatus.Online; }
    public static class SystemInformation { public static PowerStatus PowerStatus { get; } = new(); }

    public enum DialogResult { None, OK, Cancel }
    public sealed class ColorDialog : IDisposable
    {
        public bool FullOpen { get; set; }
        public Color Color { get; set; }
        /// <summary>
        /// Debian's zenity shows the colour dialog, starting from Color, and this waits for it as the modal Windows
        /// dialog does. It prints the choice as rgb(r,g,b); closed without one, or with no zenity, it is Cancel.
        /// </summary>
        public DialogResult ShowDialog()
        {
            try
            {
                var info = new Diagnostics.ProcessStartInfo("zenity") { RedirectStandardOutput = true, ArgumentList = { "--color-selection", $"--color=#{Color.R:X2}{Color.G:X2}{Color.B:X2}" } };
                using var zenity = Diagnostics.Process.Start(info)!;
                var rgb = Text.RegularExpressions.Regex.Match(zenity.StandardOutput.ReadToEnd(), @"(\d+),(\d+),(\d+)");
                zenity.WaitForExit();
                if (zenity.ExitCode != 0 || !rgb.Success) return DialogResult.Cancel;
                Color = Color.FromArgb(int.Parse(rgb.Groups[1].Value), int.Parse(rgb.Groups[2].Value), int.Parse(rgb.Groups[3].Value));
                return DialogResult.OK;
            }
            catch (ComponentModel.Win32Exception) { return DialogResult.Cancel; }
        }
        public void Dispose() { }
    }

    public sealed class ToolStripItemCollection : List<(string Text, EventHandler? Click)>
    {
        public void Add(string text, object? image, EventHandler? onClick) => Add((text, onClick));
    }
    public sealed class ContextMenuStrip { public ToolStripItemCollection Items { get; } = new(); }

    /// <summary>A tray icon that only keeps its state: there is no notification area here.</summary>
    public sealed class NotifyIcon : IDisposable
    {
        public Icon? Icon { get; set; }
        public string Text { get; set; } = "";
        public bool Visible { get; set; }
        public ContextMenuStrip? ContextMenuStrip { get; set; }
        public event EventHandler? DoubleClick { add { } remove { } }
        public void Dispose() => Visible = false;
    }

    public struct Message { public int Msg { get; set; } public nint WParam { get; set; } public nint LParam { get; set; } public nint HWnd { get; set; } }
    /// <summary>Keeps the handle; no window messages reach it without a Windows message loop.</summary>
    public class NativeWindow
    {
        public nint Handle { get; private set; }
        public void AssignHandle(nint handle) => Handle = handle;
        public virtual void ReleaseHandle() => Handle = 0;
        protected virtual void WndProc(ref Message m) { }
    }
}

namespace System.Drawing
{
    public sealed class Icon;
    public static class SystemIcons { public static Icon Application { get; } = new(); }
}

namespace Accessibility
{
    public interface IAccessible { object get_accRole(object childId); }
}

namespace Microsoft.Win32
{
    public enum SessionSwitchReason { ConsoleConnect = 1, ConsoleDisconnect, RemoteConnect, RemoteDisconnect, SessionLogon, SessionLogoff, SessionLock, SessionUnlock, SessionRemoteControl }
    public class SessionSwitchEventArgs(SessionSwitchReason reason) : EventArgs { public SessionSwitchReason Reason { get; } = reason; }
    public delegate void SessionSwitchEventHandler(object sender, SessionSwitchEventArgs e);
    /// <summary>No session or display events are raised here.</summary>
    public static class SystemEvents
    {
        public static event SessionSwitchEventHandler? SessionSwitch { add { } remove { } }
        public static event EventHandler? DisplaySettingsChanged { add { } remove { } }
    }
}
