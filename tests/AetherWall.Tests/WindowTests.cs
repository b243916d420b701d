/*
 * Exercises the manager window as a user would: it clicks buttons by their text, sets controls
 * found by name, and checks what they show. Manager clears saved data first, so each in-process
 * test starts like a first run. Quit ends the UI thread, so that test reruns itself through
 * RunAlone. The single-instance and self-test checks start the program's own build as separate
 * dotnet processes through Start.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Avalonia.VisualTree;
using static AetherWall.Tests.TestApp;

namespace AetherWall.Tests;

public class WindowTests
{
    [Fact]
    public Task OpensWithTheBuiltInWallpapersAsCardsAndTheFirstSelected() => Ui(() =>
    {
        var window = Manager();
        var list = Find<ListBox>(window, "LibraryList");
        // The two built-in wallpapers are listed in this order, with the first selected.
        Assert.Equal(["archiveroom", "aurora"], list.Items.OfType<Wallpaper>().Select(w => w.Id));
        Assert.Equal(0, list.SelectedIndex);
        // Forces layout so the first card's container exists before its visual tree is read.
        window.UpdateLayout();
        var card = list.ContainerFromIndex(0)!.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains("WEB", card);
        Assert.Contains("Pokój archiwum", card);
        Assert.Contains(list.Items.OfType<Wallpaper>().First().Description, card);
        Assert.NotNull(Find<Image>(window, "HeroImage").Source);
        Assert.Equal("Pokój archiwum", Find<TextBlock>(window, "SelectedTitle").Text);
        Assert.False(string.IsNullOrEmpty(Find<TextBlock>(window, "SelectedDescription").Text));
    });

    [Fact]
    public Task EachNavigationButtonShowsItsPage() => Ui(() =>
    {
        var window = Manager();
        string[] pages = ["Library", "Parameters", "Widgets", "Workshop", "Settings"];
        // Visits the pages in reverse, so the last click is on Library, whose title is checked
        // after the loop.
        foreach (var (page, text) in pages.Zip(new[] { "Biblioteka", "Parametry", "Widżety", "Workshop", "Ustawienia" }).Reverse())
        {
            Click(window, text);
            // Exactly the clicked page's StackPanel, named page plus "Page", is visible; its
            // button, named page plus "Nav", carries the selected class.
            Assert.All(pages, other => Assert.Equal(other == page, Find<StackPanel>(window, other + "Page").IsVisible));
            Assert.True(Find<Button>(window, page + "Nav").Classes.Contains("selected"));
        }
        Assert.Equal("Twoja biblioteka", Find<TextBlock>(window, "PageTitle").Text);
    });

    [Fact]
    public Task SearchNarrowsTheCardsAndTheCount() => Ui(() =>
    {
        var window = Manager();
        Find<TextBox>(window, "LibrarySearch").Text = "polarna";
        // Runs queued dispatcher jobs so the filtering triggered by the text change has happened
        // before the list is read.
        Dispatcher.UIThread.RunJobs();
        var list = Find<ListBox>(window, "LibraryList");
        Assert.Equal(["aurora"], list.Items.OfType<Wallpaper>().Select(w => w.Id));
        Assert.Equal("1 wyników", Find<TextBlock>(window, "LibraryCount").Text);
        Find<TextBox>(window, "LibrarySearch").Text = "";
        Dispatcher.UIThread.RunJobs();
        // Clearing the search brings back both built-ins.
        Assert.Equal(2, list.ItemCount);
    });

    [Fact]
    public Task TheParametersPageShowsOneEditorPerProperty() => Ui(() =>
    {
        var window = Manager();
        // The first wallpaper gets eight editor rows. After the second is selected, the row count
        // follows its Properties, so the panel is rebuilt on each selection.
        Assert.Equal(8, Find<StackPanel>(window, "PropertyFields").Children.Count);
        Find<ListBox>(window, "LibraryList").SelectedIndex = 1;
        Assert.Equal(BuiltIn("aurora").Properties.Length, Find<StackPanel>(window, "PropertyFields").Children.Count);
        Assert.Equal("Zorza polarna", Find<TextBlock>(window, "ParameterTitle").Text);
    });

    [Fact]
    public Task SavedWidgetsPerformanceAndSettingsAreReadBackByANewWindow() => Ui(async () =>
    {
        var window = Manager();
        Find<CheckBox>(window, "NoteWidget").IsChecked = true;
        Find<TextBox>(window, "WidgetAccent").Text = "#123456";
        Click(window, "Zapisz widżety");
        // FrameLimit is never set in this test, yet the new window must show 15, so choosing this
        // profile sets the frame limit.
        Find<ComboBox>(window, "PerformanceProfile").SelectedItem = "Oszczędny";
        Click(window, "Zapisz wydajność");
        Find<CheckBox>(window, "Battery").IsChecked = true;
        Click(window, "Zapisz ustawienia");
        // Waits for the performance file before closing; the result is not asserted here because
        // the loop below checks all three files.
        await Until(() => File.Exists(Path.Combine(Library.Root, "performance.json")));
        window.CloseTest();
        foreach (var file in new[] { "widgets.json", "performance.json", "settings.json" })
            Assert.True(File.Exists(Path.Combine(Library.Root, file)), file);

        var again = new ModernWindow();
        again.Show();
        // Gives the new window time to load its saved files before its controls are read.
        await Task.Delay(200);
        Assert.True(Find<CheckBox>(again, "NoteWidget").IsChecked);
        Assert.Equal("#123456", Find<TextBox>(again, "WidgetAccent").Text);
        Assert.Equal(15, Find<NumericUpDown>(again, "FrameLimit").Value);
        Assert.Equal("Oszczędny", Find<ComboBox>(again, "PerformanceProfile").SelectedItem);
        Assert.True(Find<CheckBox>(again, "Battery").IsChecked);
    });

    [Fact]
    public Task AWrongAccentColourShowsTheMessageAndWritesNothing() => Ui(async () =>
    {
        var window = Manager();
        Find<TextBox>(window, "WidgetAccent").Text = "blue";
        Click(window, "Zapisz widżety");
        await Task.Delay(100);
        Assert.Equal("Widżety: Wpisz kolor #RRGGBB.", Find<TextBlock>(window, "Status").Text);
        // An invalid colour must leave the widgets file unwritten at the path PathFor(false)
        // gives.
        Assert.False(File.Exists(WidgetSettings.PathFor(false)));
    });

    /// <summary>
    /// Quit shuts the lifetime down, and with it the UI thread, so it runs in a test process of its own.
    /// </summary>
    [Fact]
    public async Task QuitSavesTheSettingsAndEndsTheProgram()
    {
        // In the test runner, this reruns just this test in a child process and returns; the rest
        // runs only in that child.
        if (!Alone)
        {
            await RunAlone(typeof(WindowTests), nameof(QuitSavesTheSettingsAndEndsTheProgram));
            return;
        }
        var exited = false;
        // The UI thread has ended, so closing what the test left open is cancelled.
        await Assert.ThrowsAsync<TaskCanceledException>(() => Ui(() =>
        {
            var window = Manager();
            ((ClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!).Exit += (_, _) => exited = true;
            Click(window, "Zakończ program");
        }));
        Assert.True(exited);
        Assert.True(File.Exists(Path.Combine(Library.Root, "settings.json")));
    }

    [Fact]
    public async Task ASecondStartWhileOneRunsExitsAtOnce()
    {
        // Three seconds lets the first process become the running instance before the second one
        // starts.
        using var first = Start();
        try
        {
            await Task.Delay(3000);
            using var second = Start();
            // The second start must end by itself within 10 seconds with exit code 0 and leave the
            // first running.
            Assert.True(second.WaitForExit(10000));
            Assert.Equal(0, second.ExitCode);
            Assert.False(first.HasExited);
        }
        finally { first.Kill(true); }
    }

    [Fact]
    public async Task TheSelfTestPassesItsDesktopStageAndStopsAtTheShell()
    {
        // --self-test makes the program run its staged checks and write self-test.json into its
        // build folder; the run gets up to 120 seconds.
        using var run = Start("--self-test");
        await run.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(120));
        using var result = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(Program, "self-test.json")));
        var checks = result.RootElement.GetProperty("checks");
        // Each of these stages must be recorded in checks, and desktopInput must be absent because
        // the run stops before that stage.
        foreach (var check in new[] { "ui", "navigation", "framework", "browser", "properties", "resolution", "persistence", "desktop" })
            Assert.True(checks.TryGetProperty(check, out _), check);
        Assert.False(checks.TryGetProperty("desktopInput", out _));
        // Shell.Application has no ProgID here, so the stage after the desktop one stops at creating it.
        Assert.StartsWith("System.ArgumentNullException: Value cannot be null. (Parameter 'type')", result.RootElement.GetProperty("error").GetString());
    }

    /// <summary>The program's own build output, so its runs keep their own data and browser profile.</summary>
    private static readonly string Program = AppContext.BaseDirectory.Replace(Path.Combine("tests", "AetherWall.Tests", "bin"), Path.Combine("src", "bin"));

    private static Process Start(params string[] args)
    {
        // Runs the program's own AetherWall.dll through dotnet; any arguments are added after the
        // dll path.
        var info = new ProcessStartInfo("dotnet") { ArgumentList = { Path.Combine(Program, "AetherWall.dll") }, UseShellExecute = false };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        return Process.Start(info)!;
    }
}
