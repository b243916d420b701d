/*
 * Drives wallpaper pages through BrowserHost and checks their effects by running JavaScript inside
 * them. Each test runs on the UI thread through Ui. It opens a page with Open or through the
 * manager window, pushes settings with the host's Apply and Pause methods, and reads results back
 * with Eval. Eval returns JSON text, so a string result compares with its quotes. Checks that
 * depend on timing either poll with Until or wait a fixed delay before measuring. CountFrames is
 * internal so other test classes can call it.
 */
using System.Text.Json;
using Avalonia.Controls;
using static AetherWall.Tests.TestApp;

namespace AetherWall.Tests;

/// <summary>Wallpaper pages through BrowserHost, on the WebView2 stand-in.</summary>
public class PageTests
{
    /// <summary>
    /// Wraps a plain value as the JsonElement that WallpaperOptions.Values holds; for example,
    /// Value(false) gives the JSON literal false.
    /// </summary>
    static JsonElement Value(object value) => JsonSerializer.SerializeToElement(value);

    [Fact]
    public Task OptionsReachThePageAndContainAndCoverKeepTheProportions() => Ui(async () =>
    {
        var (window, host) = await Open(BuiltIn("archiveroom"));
        // dayPhase goes in as "Noc" and the page reports "night" below, so the value is translated
        // on its way into the page rather than copied.
        var options = new WallpaperOptions { Values = { ["showClock"] = Value(false), ["dayPhase"] = Value("Noc") } };
        await host.ApplyOptions(options);
        // Eval answers with the JSON encoding of the result, hence the quotes inside the expected
        // string.
        Assert.Equal("\"none\"", await host.Eval("document.querySelector('.datetime').style.display"));
        Assert.Equal("\"night\"", await host.Eval("document.querySelector('#room').dataset.phase"));
        foreach (var fit in new[] { "contain", "cover" })
        {
            options.Fit = fit;
            await host.ApplyOptions(options);
            // Gives the page time to lay out again after the fit changes, before it is measured.
            await Task.Delay(300);
            var size = JsonSerializer.Deserialize<double[]>(await host.Eval("[innerWidth,innerHeight]"))!;
            // The window is 1100x720, about 1.53 wide per unit of height, yet the page's viewport
            // must stay near 16:9 and about 1920 wide. For example, 1920/1080 = 1.778 lies inside
            // 1.748..1.808, so both fits keep the proportions.
            Assert.InRange(size[0] / size[1], 16 / 9.0 - .03, 16 / 9.0 + .03);
            Assert.InRange(size[0], 1900, 1940);
        }
        window.Close();
    });

    [Fact]
    public Task ANoteTypedIntoTheOverlayAndADraggedWidgetAreSaved() => Ui(async () =>
    {
        // Clears saved widget data so that the note text and clock position read back can only
        // come from this test.
        CleanData();
        var (window, host) = await Open(BuiltIn("archiveroom"));
        await host.ApplyWidgets(new WidgetSettings { Clock = true, Note = true, Tasks = true });
        // The widgets live in a shadow root under #aetherwall-widgets, and each of the three
        // enabled widgets gives one .card.
        Assert.Equal("3", await host.Eval("document.querySelector('#aetherwall-widgets').shadowRoot.querySelectorAll('.card').length"));
        // Fires the events a user's typing and drag would fire: input on the note, then
        // pointerdown, pointermove and pointerup on the clock handle, moving it 60 px right and 40
        // px down.
        await host.Eval("""
            (() => {
              const root = document.querySelector('#aetherwall-widgets').shadowRoot, note = root.querySelector('textarea');
              note.value = 'Kupić mleko'; note.dispatchEvent(new Event('input'));
              const handle = root.querySelector('[data-widget=clock] .handle'), r = handle.getBoundingClientRect();
              const at = (type, dx, dy) => handle.dispatchEvent(new PointerEvent(type, { pointerId: 1, button: 0, bubbles: true, clientX: r.x + 5 + dx, clientY: r.y + 5 + dy }));
              at('pointerdown', 0, 0); at('pointermove', 60, 40); at('pointerup', 60, 40);
            })()
            """);
        // Asks the page to hand over its widget state now; the saved file is then polled for with
        // Until rather than read at once.
        await host.Eval("window.aetherWallFlushWidgets()");
        Assert.True(await Until(() => WidgetSettings.Load().NoteText == "Kupić mleko"));
        // The clock's stored X must have moved past 0.74 after the drag to the right.
        Assert.True(WidgetSettings.Load().Positions["clock"].X > 0.74);
        window.Close();
    });

    [Fact]
    public Task TheFrameLimitHoldsAndPauseFreezesThePageUntilResumed() => Ui(async () =>
    {
        var (window, host) = await Open(BuiltIn("aurora"));
        await host.ApplyPerformance(new PerformanceSettings { Fps = 15 });
        // At 15 fps, about 15 frames fit in CountFrames' one second; the range 8..20 allows for
        // timer jitter.
        Assert.InRange(await CountFrames(host), 8, 20);

        // A 50 ms interval counter acts as a clock inside the page, adding about 10 ticks in 500
        // ms while scripts run.
        await host.Eval("window.__ticks=0;setInterval(()=>window.__ticks++,50)");
        Assert.True(await host.Pause(true));
        Assert.True(host.IsPaused);
        var frozen = await host.Eval("window.__ticks");
        await Task.Delay(500);
        // An unchanged count after 500 ms shows that pausing stops the page's timers as well as
        // its drawing.
        Assert.Equal(frozen, await host.Eval("window.__ticks"));
        await host.Pause(false);
        Assert.False(host.IsPaused);
        // After resuming, the same interval must advance again within 5 seconds.
        Assert.True(await Until(async () => await host.Eval("window.__ticks") != frozen, 5));
        window.Close();
    });

    /// <summary>
    /// Counts requestAnimationFrame callbacks until a frame's timestamp is one second past the
    /// script's start. The extra 300 ms of waiting lets the last callback run before the count is
    /// read and parsed from Eval's JSON number.
    /// </summary>
    internal static async Task<int> CountFrames(BrowserHost host)
    {
        await host.Eval("window.__frames=0;(()=>{const start=performance.now();const step=t=>{window.__frames++;if(t-start<1000)requestAnimationFrame(step)};requestAnimationFrame(step)})()");
        await Task.Delay(1300);
        return int.Parse(await host.Eval("window.__frames"));
    }

    [Fact]
    public Task ThePreviewRunsThePageAndTakesSavedParametersAndFrameLimits() => Ui(async () =>
    {
        var manager = Manager();
        Click(manager, "Podgląd");
        // The status text reports that the preview opened, and the page gets up to 30 seconds to
        // load.
        Assert.True(await Until(() => Find<TextBlock>(manager, "Status").Text?.StartsWith("Podgląd otwarty") == true, 30));
        // The preview's BrowserHost is read by reflection from ModernWindow's non-public instance
        // field editorWeb.
        var preview = (BrowserHost)typeof(ModernWindow).GetField("editorWeb", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(manager)!;
        // Expects eight .binder elements, confirming that the selected first wallpaper's page is
        // the one loaded.
        Assert.Equal("8", await preview.Eval("document.querySelectorAll('.binder').length"));

        var fields = Find<StackPanel>(manager, "PropertyFields");
        // Finds the showClock row by its label. Each property row is a Grid whose first child is
        // the label TextBlock and whose second is a StackPanel holding the editor, here a
        // ToggleSwitch.
        var showClock = fields.Children.OfType<Grid>().First(row => ((TextBlock)row.Children[0]).Text == BuiltIn("archiveroom").Properties.First(p => p.Key == "showClock").Label);
        ((ToggleSwitch)((StackPanel)showClock.Children[1]).Children[0]).IsChecked = false;
        Click(manager, "Zapisz i zastosuj");
        // Saving applies to the preview already running, so the clock disappears there without
        // reopening it.
        Assert.True(await Until(async () => await preview.Eval("document.querySelector('.datetime').style.display") == "\"none\""));

        Find<NumericUpDown>(manager, "FrameLimit").Value = 15;
        Click(manager, "Zapisz wydajność");
        // Gives the new frame limit time to reach the page before frames are counted.
        await Task.Delay(300);
        Assert.InRange(await CountFrames(preview), 8, 20);
    });

    [Fact]
    public Task TheFilmPlaysAndTakesSpeedAndBrightness() => Ui(async () =>
    {
        CleanData();
        var (window, host) = await Open(Library.Import(Film()));
        // Waits until the film has decoded at the test asset's 320 px width and playback has moved
        // past zero.
        Assert.True(await Until(async () => await host.Eval("film.videoWidth===320&&film.currentTime>0") == "true"));
        // Speed and brightness are percentages: 150 becomes playbackRate 1.5 and 120 becomes a
        // brightness(120%) CSS filter.
        await host.ApplyOptions(new WallpaperOptions { Values = { ["speed"] = Value(150), ["brightness"] = Value(120) } });
        Assert.Equal("true", await host.Eval("film.playbackRate===1.5&&film.style.filter.includes('brightness(120%)')"));
        window.Close();
    });
}
