using Avalonia.Controls;
using Avalonia.LogicalTree;
using static AetherWall.Tests.TestApp;

namespace AetherWall.Tests;

/// <summary>Wallpapers on the desktop through ModernWindow, on the desktop stand-in (stubs/desktop.c), with two screens.</summary>
public class DesktopTests
{
    const string First = @"\\.\DISPLAY1", Second = @"\\.\DISPLAY2";

    /// <summary>
    /// The status line doubles as the failure message of the waits, so a timeout reports what the
    /// window last said.
    /// </summary>
    static string Status(Window window) => Find<TextBlock>(window, "Status").Text ?? "";

    static ModernWindow TwoScreens()
    {
        // Screen.AllScreens reads this on every call, so it must be set before Manager builds the
        // window. With it, DISPLAY1 spans x 0..1919 at 1920x1080 and DISPLAY2 starts at x 1920 at
        // 1280x1024.
        Environment.SetEnvironmentVariable("AETHERWALL_SCREENS", "1920x1080,1280x1024");
        return Manager();
    }

    /// <summary>Chooses the monitor and the wallpaper and clicks „Ustaw tapetę”, as a user does.</summary>
    static async Task<BrowserHost> Set(ModernWindow window, int monitor, int wallpaper)
    {
        Find<ComboBox>(window, "Monitors").SelectedIndex = monitor;
        Find<ListBox>(window, "LibraryList").SelectedIndex = wallpaper;
        Click(window, "Ustaw tapetę");
        // Monitors index 0 maps to DISPLAY1 and any other index to DISPLAY2, matching the
        // two-screen setup.
        var screen = monitor == 0 ? First : Second;
        Assert.True(await Until(() => Status(window).Contains("ustawiona na " + screen), 30), Status(window));
        return window.DesktopSessions[screen].Browser;
    }

    [Fact]
    public Task EachMonitorRunsItsOwnWallpaperAtItsSizeWhichPausesTogetherAndStopsAlone() => Ui(async () =>
    {
        var window = TwoScreens();
        var first = await Set(window, 0, 0);
        Assert.Equal("1 aktywne ekrany", Find<TextBlock>(window, "ActiveWallpaper").Text);
        Assert.Contains("Pokój archiwum", Find<StackPanel>(window, "MonitorCards").GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text));
        var second = await Set(window, 1, 1);
        // Each page's viewport equals its own screen's Bounds, not the size of the other monitor.
        Assert.Equal("[1920,1080]", await first.Eval("[innerWidth,innerHeight]"));
        Assert.Equal("[1280,1024]", await second.Eval("[innerWidth,innerHeight]"));
        Assert.Equal("aurora", window.DesktopSessions[Second].Wallpaper.Id);

        Click(window, "Pauza");
        Assert.True(await Until(() => first.IsPaused && second.IsPaused));
        Click(window, "Pauza");
        Assert.True(await Until(() => !first.IsPaused && !second.IsPaused));

        // Monitors still has index 1 selected from the last Set, so only the DISPLAY2 session
        // stops and DISPLAY1 keeps running.
        Click(window, "Zatrzymaj");
        Assert.Equal([First], window.DesktopSessions.Keys);
        Assert.Equal("1 aktywne ekrany", Find<TextBlock>(window, "ActiveWallpaper").Text);
        Environment.SetEnvironmentVariable("AETHERWALL_SCREENS", null);
    });

    [Fact]
    public Task ParametersWidgetsAndTheEditToggleReachTheRunningPage() => Ui(async () =>
    {
        var window = TwoScreens();
        var host = await Set(window, 0, 0);
        var fields = Find<StackPanel>(window, "PropertyFields");
        // The row is found by the showClock property's label rather than by its position, and its
        // second child holds the toggle switch.
        var showClock = fields.Children.OfType<Grid>().First(row => ((TextBlock)row.Children[0]).Text == BuiltIn("archiveroom").Properties.First(p => p.Key == "showClock").Label);
        ((ToggleSwitch)((StackPanel)showClock.Children[1]).Children[0]).IsChecked = false;
        Click(window, "Zapisz i zastosuj");
        // Eval returns JSON text, so a string result arrives quoted and a boolean arrives as true.
        Assert.True(await Until(async () => await host.Eval("document.querySelector('.datetime').style.display") == "\"none\""));
        Find<CheckBox>(window, "NoteWidget").IsChecked = true;
        Click(window, "Zapisz widżety");
        Assert.True(await Until(async () => await host.Eval("!!document.querySelector('#aetherwall-widgets').shadowRoot.querySelector('[data-widget=note] textarea')") == "true"));

        // A click on the page's own toggle must reach the host, which reports it through
        // IsEditing. Escape pressed on the page leaves edit mode the same way.
        await host.Eval("document.querySelector('#aetherwall-edit-toggle').click()");
        Assert.True(await Until(() => host.IsEditing));
        Assert.True(await Until(async () => await host.Eval("document.querySelector('#aetherwall-edit-toggle').getAttribute('aria-pressed')") == "\"true\""));
        await host.Eval("dispatchEvent(new KeyboardEvent('keydown', { key: 'Escape' }))");
        Assert.True(await Until(() => !host.IsEditing));
        Environment.SetEnvironmentVariable("AETHERWALL_SCREENS", null);
    });

    [Fact]
    public Task WithoutInputTheDesktopPageFallsToTheIdleFrameLimit() => Ui(async () =>
    {
        var window = Manager();
        // These limits are saved before Set so the new desktop session starts with them. Manager
        // here runs with the default single 1920x1080 screen.
        new PerformanceSettings { Fps = 30, IdleFps = 5, IdleSeconds = 10 }.Save();
        var host = await Set(window, 0, 1);
        // A count of 2..8 fits the idle limit of 5 but not the 30 of Fps. Until keeps counting,
        // for a timeout of 40, until IdleSeconds without input has let the page drop its rate.
        Assert.True(await Until(async () => await PageTests.CountFrames(host) is >= 2 and <= 8, 40));
    });

    [Fact]
    public Task WithRestoreOnANewStartBringsBackTheWallpaperOfEachMonitor() => Ui(async () =>
    {
        var window = TwoScreens();
        // The screens get the wallpapers in the reverse of library order, so the restore check can
        // tell the two apart.
        await Set(window, 0, 1);
        await Set(window, 1, 0);
        Find<CheckBox>(window, "Restore").IsChecked = true;
        Click(window, "Zapisz ustawienia");
        window.CloseTest();

        // A fresh window that gets no clicks must rebuild both sessions from the saved settings
        // alone.
        var again = new ModernWindow();
        again.Show();
        Assert.True(await Until(() => again.DesktopSessions.Count == 2, 60), Status(again));
        Assert.Equal(("aurora", "archiveroom"), (again.DesktopSessions[First].Wallpaper.Id, again.DesktopSessions[Second].Wallpaper.Id));
        Environment.SetEnvironmentVariable("AETHERWALL_SCREENS", null);
    });
}
