using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(AetherWall.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AetherWall.Tests;

/// <summary>
/// The program's own app on the platform it detects: under xvfb-run that is X11, whose native child windows
/// BrowserHost needs for its pages.
/// </summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<ModernApp>().UsePlatformDetect();

    /// <summary>Removes what earlier tests saved, so each starts like a first run.</summary>
    public static void CleanData()
    {
        Directory.CreateDirectory(Library.Root);
        foreach (var file in new[] { "settings.json", "widgets.json", "widgets-selftest.json", "performance.json" })
            File.Delete(Path.Combine(Library.Root, file));
        foreach (var folder in new[] { "WallpaperSettings", "Wallpapers" })
            if (Directory.Exists(Path.Combine(Library.Root, folder))) Directory.Delete(Path.Combine(Library.Root, folder), true);
    }
}
