using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AetherWall.Tests;

/// <summary>
/// The program's own app and lifetime on the platform it detects: under xvfb-run that is X11, whose native
/// child windows BrowserHost needs for its pages (Avalonia.Headless has none). Tests run on its UI thread.
/// </summary>
public static class TestApp
{
    private static readonly Lazy<Task> started = new(() =>
    {
        var ready = new TaskCompletionSource();
        new Thread(() =>
        {
            try { AppBuilder.Configure<ModernApp>().UsePlatformDetect().SetupWithLifetime(new ClassicDesktopStyleApplicationLifetime()); }
            catch (Exception ex) { ready.SetException(ex); return; }
            ready.SetResult();
            Dispatcher.UIThread.MainLoop(CancellationToken.None);
        }) { IsBackground = true }.Start();
        return ready.Task;
    });

    public static async Task Ui(Func<Task> test)
    {
        await started.Value;
        // Also closes what a failed test left open, so no workshop server it started outlives the run.
        try { await Dispatcher.UIThread.InvokeAsync(test); }
        finally
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                foreach (var window in ((IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!).Windows.OfType<ModernWindow>().ToList())
                    window.CloseTest();
            });
        }
    }

    public static Task Ui(Action test) => Ui(() => { test(); return Task.CompletedTask; });

    /// <summary>Removes what earlier tests saved, so each starts like a first run.</summary>
    public static void CleanData()
    {
        Directory.CreateDirectory(Library.Root);
        foreach (var file in new[] { "settings.json", "widgets.json", "performance.json" })
            File.Delete(Path.Combine(Library.Root, file));
        foreach (var folder in new[] { "WallpaperSettings", "Wallpapers" })
            if (Directory.Exists(Path.Combine(Library.Root, folder))) Directory.Delete(Path.Combine(Library.Root, folder), true);
    }

    public static ModernWindow Manager()
    {
        CleanData();
        var window = new ModernWindow();
        window.Show();
        return window;
    }

    /// <summary>Clicks the button with this text, as a user does, wherever it is in the window.</summary>
    public static void Click(Window window, string text) =>
        window.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == text).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    public static T Find<T>(Window window, string name) where T : Control => window.FindControl<T>(name)!;

    public static async Task<bool> Until(Func<Task<bool>> check, int seconds = 15)
    {
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed < TimeSpan.FromSeconds(seconds))
        {
            if (await check()) return true;
            await Task.Delay(100);
        }
        return false;
    }

    public static Task<bool> Until(Func<bool> check, int seconds = 15) => Until(() => Task.FromResult(check()), seconds);

    /// <summary>A wallpaper page in a preview-sized window, as ModernWindow.Create opens it.</summary>
    public static async Task<(Window Window, BrowserHost Host)> Open(Wallpaper wallpaper)
    {
        var host = new BrowserHost(wallpaper);
        var window = new Window { Content = host, Width = 1100, Height = 720 };
        window.Closed += (_, _) => host.Dispose();
        window.Show();
        await host.Ready.WaitAsync(TimeSpan.FromSeconds(30));
        return (window, host);
    }

    public static async Task<string> Eval(this BrowserHost host, string script) => await host.Core!.ExecuteScriptAsync(script);

    public static string Temp()
    {
        var folder = Path.Combine(Path.GetTempPath(), "aetherwall-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>The program's own test film, as a file a user would import.</summary>
    public static string Film(string name = "film.mp4")
    {
        var film = Path.Combine(Temp(), name);
        using var asset = typeof(ModernWindow).Assembly.GetManifestResourceStream("AetherWall.TestAssets.video-test.mp4")!;
        using var output = File.Create(film);
        asset.CopyTo(output);
        return film;
    }

    /// <summary>True in a test process that RunAlone started.</summary>
    public static bool Alone => Environment.GetEnvironmentVariable("AETHERWALL_TEST_ALONE") is not null;

    /// <summary>
    /// Runs one test in a test process of its own, with these settings added: for what ends the UI thread, or what
    /// the process reads once, such as its proxy and certificates.
    /// </summary>
    public static async Task RunAlone(Type type, string test, params (string Name, string Value)[] settings)
    {
        // Its runner reports on its own output, kept apart from this process's, which the test adapter reads.
        var info = new ProcessStartInfo("dotnet") { ArgumentList = { type.Assembly.Location, "-method", type.FullName + "." + test }, Environment = { ["AETHERWALL_TEST_ALONE"] = "1" }, RedirectStandardOutput = true };
        foreach (var (name, value) in settings) info.Environment[name] = value;
        using var child = Process.Start(info)!;
        var report = child.StandardOutput.ReadToEndAsync();
        await child.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(120));
        Assert.True(child.ExitCode == 0, await report);
    }

    public static Wallpaper BuiltIn(string id) => Library.Read(Path.Combine(AppContext.BaseDirectory, "Wallpapers", id));
}
