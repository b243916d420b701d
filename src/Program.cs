/*
 * Starts the Avalonia desktop app under a session-local named mutex so only the first instance
 * runs, and writes startup failures to files beside the executable.
 */
using System.Text.Json;
using System.Threading;
using Avalonia;

namespace AetherWall;
internal static class Program
{
    private static Mutex? instance;
    [STAThread] public static void Main(string[] args)
    {
        instance = new Mutex(true, @"Local\AetherWallApp", out var owner);
        // A second instance returns at once and leaves the exit code at its default.
        if (!owner) return;
        try
        {
            // An old result is deleted first, so whoever reads self-test.json sees only this run's
            // outcome.
            if (Array.IndexOf(args, "--self-test") >= 0) File.Delete(Path.Combine(AppContext.BaseDirectory, "self-test.json"));
            AppBuilder.Configure<ModernApp>().UsePlatformDetect().LogToTrace().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "startup-error.log"), ex.ToString());
            if (Array.IndexOf(args, "--self-test") >= 0)
                File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "self-test.json"), JsonSerializer.Serialize(new { ok = false, error = ex.ToString() }));
            Environment.ExitCode = 1;
        }
        finally { instance.Dispose(); }
    }
}
