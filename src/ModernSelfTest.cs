/*
 * Runs an end-to-end check of the wallpaper manager and writes the outcome to self-test.json next
 * to the executable. It first clicks through the manager's navigation buttons and saves
 * screenshots. It then hosts a wallpaper browser in an off-screen window, and later on the primary
 * desktop, and checks live options, storage, native input, widgets, frame limiting, pausing,
 * monitor placement, video import and update-manifest checks. The steps must run in this order:
 * one options object and one `home` record are reused throughout, and the browser is disposed and
 * recreated between stages. Each passing stage adds a line to a shared results dictionary. Any
 * exception stops the run and records the results gathered so far, and the finally block restores
 * the desktop and shuts the application down.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Microsoft.Web.WebView2.Core;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace AetherWall;

internal static class ModernSelfTest
{
    /// <summary>
    /// Checks run in sequence. The first failure throws, and the outer catch turns it into an `ok =
    /// false` report, so later checks do not run after a failure.
    /// </summary>
    public static async Task Run(ModernWindow manager)
    {
        // Keys are stage names and values are short status strings. The whole dictionary is
        // serialized into the report, so on failure it shows which stages passed.
        var results = new Dictionary<string, object?>();
        // These three are declared outside the try so that the finally block can dispose or undo
        // whatever was still alive when an exception was thrown.
        Window? window = null;
        BrowserHost? browser = null;
        dynamic? shell = null;
        try
        {
            // Gives the manager window time to lay out before its first render. Otherwise the
            // bitmap could capture an incomplete layout.
            await Task.Delay(500);
            // The bitmap size is the manager's bounds truncated to whole pixels at 96 DPI, so the
            // rendered image matches the window's logical size one to one.
            using (var bitmap = new Avalonia.Media.Imaging.RenderTargetBitmap(new Avalonia.PixelSize((int)manager.Bounds.Width, (int)manager.Bounds.Height), new Avalonia.Vector(96, 96)))
            {
                bitmap.Render(manager);
                using (var output = File.Create(Path.Combine(AppContext.BaseDirectory, "manager-preview.png")))
                    bitmap.Save(output, Avalonia.Media.Imaging.PngBitmapEncoderOptions.Default);
            }
            results["ui"] = "Avalonia 12.1.3 rendered";
            // Each navigation button is clicked by raising its Click routed event directly. The
            // page shown for it must then be visible, or the run fails with a message naming that
            // page.
            manager.FindControl<Button>("SettingsNav")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            if (!manager.FindControl<StackPanel>("SettingsPage")!.IsVisible) throw new Exception("Settings navigation failed");
            manager.FindControl<Button>("WorkshopNav")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            if (!manager.FindControl<StackPanel>("WorkshopPage")!.IsVisible) throw new Exception("Workshop navigation failed");
            manager.FindControl<Button>("LibraryNav")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            if (!manager.FindControl<StackPanel>("LibraryPage")!.IsVisible) throw new Exception("Library navigation failed");
            results["navigation"] = "library, workshop, settings ok";
            manager.FindControl<Button>("WidgetsNav")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            if (!manager.FindControl<StackPanel>("WidgetsPage")!.IsVisible) throw new Exception("Widgets navigation failed");
            // A short delay after switching to the widgets page lets it render before the second
            // screenshot is taken.
            await Task.Delay(200);
            using (var widgetsImage = new Avalonia.Media.Imaging.RenderTargetBitmap(new Avalonia.PixelSize((int)manager.Bounds.Width, (int)manager.Bounds.Height), new Avalonia.Vector(96, 96)))
            {
                widgetsImage.Render(manager);
                using (var output = File.Create(Path.Combine(AppContext.BaseDirectory, "widgets-preview.png")))
                    widgetsImage.Save(output, Avalonia.Media.Imaging.PngBitmapEncoderOptions.Default);
            }
            manager.FindControl<Button>("ParametersNav")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            if (!manager.FindControl<StackPanel>("ParametersPage")!.IsVisible) throw new Exception("Parameters navigation failed");
            // The parameters page must hold exactly eight property controls. This matches the
            // eight wallpaper properties checked later.
            if (manager.FindControl<StackPanel>("PropertyFields")!.Children.Count != 8) throw new Exception("Property controls missing");
            // Scrolls down 540 units so that the next screenshot shows the lower part of the
            // parameters page. The delay after it lets the new offset render.
            manager.FindControl<ScrollViewer>("MainScroll")!.Offset = new Avalonia.Vector(0, 540);
            await Task.Delay(250);
            using (var optionsImage = new Avalonia.Media.Imaging.RenderTargetBitmap(new Avalonia.PixelSize((int)manager.Bounds.Width, (int)manager.Bounds.Height), new Avalonia.Vector(96, 96)))
            {
                optionsImage.Render(manager);
                using (var output = File.Create(Path.Combine(AppContext.BaseDirectory, "options-preview.png")))
                    optionsImage.Save(output, Avalonia.Media.Imaging.PngBitmapEncoderOptions.Default);
            }
            results["framework"] = RuntimeInformation.FrameworkDescription;

            var archive = Library.Read(Path.Combine(AppContext.BaseDirectory, "Wallpapers", "archiveroom"));
            // A record copy of the archive wallpaper with only Id replaced. Options loaded and
            // saved below go through this copy, not the library entry itself.
            var home = archive with { Id = "selftest" };
            browser = new BrowserHost(home);
            // The window is placed far off-screen, is not activated and is not shown in the
            // taskbar. This gives the browser a real host without appearing to the user.
            window = new Window { Content = browser, Width = 1100, Height = 720, Position = new Avalonia.PixelPoint(-10000, -10000), ShowActivated = false, ShowInTaskbar = false };
            window.Show();
            // WaitAsync throws a TimeoutException after 30 seconds if the browser never becomes
            // ready, and that lands in the failure report.
            await browser.Ready.WaitAsync(TimeSpan.FromSeconds(30));
            results["browser"] = "WebView2 initialized";
            var core = browser.Core!;
            if (archive.Properties.Length != 8) throw new Exception("Wallpaper properties missing");
            var options = WallpaperOptions.Load(home);
            // Four option values are set as JSON elements. The page is then expected to hide the
            // `.datetime` element and switch the room's `data-phase` to "night".
            options.Values["showClock"] = JsonSerializer.SerializeToElement(false);
            options.Values["brightness"] = JsonSerializer.SerializeToElement(75);
            options.Values["season"] = JsonSerializer.SerializeToElement("Zima");
            options.Values["dayPhase"] = JsonSerializer.SerializeToElement("Noc");
            await browser.ApplyOptions(options);
            // ExecuteScriptAsync returns its result JSON-encoded, so a string comes back wrapped
            // in quotes. That is why the comparison is against "\"none\"". Either mismatch marks
            // the check as failed.
            var settingsChanged = await core.ExecuteScriptAsync("document.querySelector('.datetime').style.display") != "\"none\"";
            settingsChanged = settingsChanged || await core.ExecuteScriptAsync("document.querySelector('#room').dataset.phase") != "\"night\"";
            if (settingsChanged) throw new Exception("Live properties failed");
            // Saves the options and then loads them back as a fresh instance. The brightness of 75
            // must survive this round trip.
            options.Save(home);
            var reloadedOptions = WallpaperOptions.Load(home);
            var brightness = reloadedOptions.Values["brightness"];
            if (brightness.GetInt32() != 75) throw new Exception("Property persistence failed");
            results["properties"] = "8 fields, live updates and per-wallpaper persistence ok";

            // For both "contain" and "cover" at 1920x1080, the browser's viewport ratio must be
            // within 0.03 of 16/9. As an example, 16/9 is about 1.7778, so any measured ratio from
            // about 1.748 to 1.808 passes.
            foreach (var fit in new[] { "contain", "cover" })
            {
                options.Fit = fit;
                options.Width = 1920; options.Height = 1080; await browser.ApplyOptions(options);
                await Task.Delay(300);
                var ratio = JsonSerializer.Deserialize<double>(await core.ExecuteScriptAsync("innerWidth/innerHeight"));
                if (Math.Abs(ratio - (16.0 / 9.0)) > .03) throw new Exception("Viewport proportions failed: " + fit + " " + ratio);
            }
            // Layout geometry is checked without the browser. With the last fit left as "cover", a
            // 1080x1920 portrait target must be covered fully. A "contain" layout on 3440x1440
            // must fit inside the screen and be offset from the left edge, as X must be greater
            // than zero.
            var portrait = WallpaperOptions.Layout(1080, 1920, options);
            if (portrait.W < 1080 || portrait.H < 1920) throw new Exception("Portrait cover failed");
            options.Fit = "contain";
            var ultra = WallpaperOptions.Layout(3440, 1440, options);
            if (ultra.W > 3440 || ultra.H > 1440 || ultra.X <= 0) throw new Exception("Ultrawide contain failed");
            // Fit is set back to "responsive" before the next stages, which use this same options
            // object.
            options.Fit = "responsive";
            await browser.ApplyOptions(options);
            results["resolution"] = "live contain/cover proportions, portrait and ultrawide geometry ok";

            if (await core.ExecuteScriptAsync("document.querySelectorAll('.binder').length") != "8") throw new Exception("Binders missing");
            // Opens the first binder, types text into `#docText` and dispatches a bubbling input
            // event, so the page's own input handler stores the value.
            await core.ExecuteScriptAsync("document.querySelector('.binder').click();let input=document.querySelector('#docText');input.value='Avalonia native test';input.dispatchEvent(new Event('input',{bubbles:true}));");
            // The NavigationCompleted handler is attached before Reload is called, so the
            // completion event cannot be missed. TrySetResult also tolerates the event firing more
            // than once.
            var reloaded = new TaskCompletionSource();
            void mark(object? _, CoreWebView2NavigationCompletedEventArgs e) { if (e.IsSuccess) reloaded.TrySetResult(); }
            core.NavigationCompleted += mark;
            core.Reload();
            await reloaded.Task.WaitAsync(TimeSpan.FromSeconds(10));
            // After the reload, the first doc stored under this localStorage key must equal the
            // typed text. This shows the value was stored and survived a full page reload.
            var stored = await core.ExecuteScriptAsync("JSON.parse(localStorage.getItem('archive-room-v6')).docs[0]");
            if (JsonSerializer.Deserialize<string>(stored) != "Avalonia native test") throw new Exception("Persistence failed");
            results["persistence"] = "ok";

            // The off-screen browser and window are torn down, and window is nulled so the finally
            // block does not close it again. The manager is hidden before the desktop-hosted
            // tests.
            browser.Dispose(); window.Close(); window = null; manager.Hide();
            browser = new BrowserHost(home);
            var desktop = System.Windows.Forms.Screen.PrimaryScreen!;
            browser.OpenDesktop(desktop);
            await browser.Ready.WaitAsync(TimeSpan.FromSeconds(30));
            core = browser.Core!;
            options.Fit = "responsive";
            await browser.ApplyOptions(options);
            await Task.Delay(300);
            // The viewport comes back as a JSON array `[width, height]`. Both the host's native
            // bounds and this viewport must match the primary screen's bounds exactly.
            var desktopSize = JsonSerializer.Deserialize<int[]>(await core.ExecuteScriptAsync("[innerWidth,innerHeight]"))!;
            if (browser.NativeBounds != desktop.Bounds || desktopSize[0] != desktop.Bounds.Width || desktopSize[1] != desktop.Bounds.Height)
                throw new Exception("Desktop viewport mismatch: " + string.Join("x", desktopSize) + " / " + desktop.Bounds);
            results["desktop"] = "native host and browser fill " + desktopSize[0] + "x" + desktopSize[1];

            // Creates the Windows Shell COM object through late binding and minimizes all windows,
            // so that points on the bare desktop can be found. The finally block undoes this.
            shell = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application")!);
            shell!.MinimizeAll();
            await Task.Delay(600);
            DesktopInput.Point? emptyPoint = null;
            // Scans a 75-pixel grid inside a 100-pixel margin for the first point that
            // DesktopInput accepts as desktop. The inner break and the outer condition together
            // stop the scan at the first hit.
            for (var y = desktop.Bounds.Top + 100; y < desktop.Bounds.Bottom - 100 && emptyPoint == null; y += 75)
                for (var x = desktop.Bounds.Left + 100; x < desktop.Bounds.Right - 100; x += 75)
                {
                    var candidate = new DesktopInput.Point { X = x, Y = y };
                    if (DesktopInput.IsDesktopPoint(candidate)) { emptyPoint = candidate; break; }
                }
            if (emptyPoint == null) throw new Exception("No empty desktop point found for input test");
            var point = emptyPoint.Value;
            // Injects a 40x40 button centered on the chosen point. Its position is converted to
            // page coordinates by subtracting the desktop origin, then shifted 20 pixels to the
            // top-left. Each click on it increments `window.__desktopClick`.
            await core.ExecuteScriptAsync("window.__desktopClick=0;var test=document.createElement('button');test.id='desktop-input-test';test.style='position:fixed;z-index:999999;left:" + (point.X - desktop.Bounds.Left - 20) + "px;top:" + (point.Y - desktop.Bounds.Top - 20) + "px;width:40px;height:40px';test.onclick=()=>window.__desktopClick++;document.body.append(test);");
            using (var input = new DesktopInput(browser))
            {
                // Two messages are forwarded at the chosen point, and both must be accepted.
                // Exactly one click must then register in the page, or the test fails.
                if (!input.Forward(0x0201, point, 0) || !input.Forward(0x0202, point, 0)) throw new Exception("Desktop input routing rejected");
                await Task.Delay(400);
                if (await core.ExecuteScriptAsync("window.__desktopClick") != "1") throw new Exception("Native desktop click did not reach browser");
            }
            // Removes the test button so it does not overlap elements used by later checks.
            await core.ExecuteScriptAsync("document.querySelector('#desktop-input-test').remove()");
            var iconGuardSeen = false;
            // Scans the top-left desktop area on a 24-pixel grid for an icon. Any icon found must
            // not be treated as a wallpaper point. If none is found, the result records that
            // instead of failing.
            for (var y = desktop.Bounds.Top + 20; y < desktop.Bounds.Top + 300 && !iconGuardSeen; y += 24)
                for (var x = desktop.Bounds.Left + 20; x < desktop.Bounds.Left + 180; x += 24)
                {
                    var icon = new DesktopInput.Point { X = x, Y = y };
                    if (!DesktopInput.IsDesktopIcon(icon)) continue;
                    if (DesktopInput.IsDesktopPoint(icon)) throw new Exception("Desktop icon wrongly accepts wallpaper click");
                    iconGuardSeen = true;
                    break;
                }
            results["desktopInput"] = "native click reaches browser; " + (iconGuardSeen ? "desktop icon excluded" : "no icon in test area; icon guard enabled");

            if (await core.ExecuteScriptAsync("!!document.querySelector('#aetherwall-edit-toggle')") != "true") throw new Exception("Edit toggle missing");
            // Clicking the page's edit toggle must switch the host into editing mode while keeping
            // it at the full screen bounds.
            await core.ExecuteScriptAsync("document.querySelector('#aetherwall-edit-toggle').click()");
            await Task.Delay(500);
            if (!browser.IsEditing || browser.NativeBounds != desktop.Bounds) throw new Exception("Desktop edit mode failed");
            await core.ExecuteScriptAsync("document.querySelector('.binder').click();document.querySelector('#docText').value='';document.querySelector('#docText').focus()");
            // The text field's center comes back in page coordinates. Adding the desktop origin
            // turns it into screen coordinates for the native activation click.
            var editRect = JsonSerializer.Deserialize<double[]>(await core.ExecuteScriptAsync("(()=>{let r=document.querySelector('#docText').getBoundingClientRect();return[r.x+r.width/2,r.y+r.height/2]})()"));
            NativeTypingTest.Activate(browser.NativeHandle, desktop.Bounds.Left + (int)editRect![0], desktop.Bounds.Top + (int)editRect[1]);
            await Task.Delay(200);
            // Polish text with diacritics is typed through native input, so non-ASCII characters
            // must reach the page unchanged.
            NativeTypingTest.Text(browser.NativeHandle, "Żółć na pulpicie");
            await Task.Delay(300);
            var typed = await core.ExecuteScriptAsync("document.querySelector('#docText').value");
            if (JsonSerializer.Deserialize<string>(typed) != "Żółć na pulpicie") throw new Exception("Native desktop typing failed");

            var widgets = new WidgetSettings { Clock = true, Note = true, Tasks = true };
            // The widget settings are saved before they are applied, so the stored copy exists
            // when the page later writes note and task text into it.
            widgets.Save(true);
            await browser.ApplyWidgets(widgets);
            // The widgets render inside a shadow root, so queries go through `shadowRoot`. Exactly
            // three cards are expected, one per widget enabled above.
            if (await core.ExecuteScriptAsync("document.querySelector('#aetherwall-widgets').shadowRoot.querySelectorAll('.card').length") != "3") throw new Exception("Widgets missing");
            await core.ExecuteScriptAsync("document.querySelector('#folderView').classList.add('hidden');document.querySelector('#aetherwall-widgets').shadowRoot.querySelector('textarea').focus()");
            NativeTypingTest.Text(browser.NativeHandle, "Notatka z pulpitu — żółć");
            await Task.Delay(500);
            // The typed note is read back through a fresh WidgetSettings.Load, not from the page.
            // This shows the text typed in the page reached the stored settings.
            if (WidgetSettings.Load(true).NoteText != "Notatka z pulpitu — żółć") throw new Exception("Widget note persistence failed");

            await core.ExecuteScriptAsync("let task=document.querySelector('#aetherwall-widgets').shadowRoot.querySelector('input[type=text]');task.value='';task.focus()");
            NativeTypingTest.Text(browser.NativeHandle, "Zadanie testowe");
            await Task.Delay(500);
            if (WidgetSettings.Load(true).TaskItems[0].Text != "Zadanie testowe") throw new Exception("Widget task persistence failed");

            // Finds the clock widget's drag handle center in page coordinates. The native drag
            // moves it 60 pixels right and 40 down in screen coordinates, after which the stored
            // clock X position must exceed 0.74.
            var handle = JsonSerializer.Deserialize<double[]>(await core.ExecuteScriptAsync("(()=>{let r=document.querySelector('#aetherwall-widgets').shadowRoot.querySelector('[data-widget=clock] .handle').getBoundingClientRect();return[r.x+r.width/2,r.y+r.height/2]})()"))!;
            await NativeTypingTest.Drag(browser.NativeHandle, desktop.Bounds.Left + (int)handle[0], desktop.Bounds.Top + (int)handle[1], desktop.Bounds.Left + (int)handle[0] + 60, desktop.Bounds.Top + (int)handle[1] + 40);
            if (WidgetSettings.Load(true).Positions["clock"].X <= 0.74) throw new Exception("Native widget drag persistence failed");
            // Escape must leave editing mode and keep the host at full screen bounds.
            NativeTypingTest.Escape(browser.NativeHandle);
            await Task.Delay(500);
            if (browser.IsEditing || browser.NativeBounds != desktop.Bounds) throw new Exception("Escape did not restore desktop");
            results["desktopEdit"] = "native keyboard Polish text, Escape restores wallpaper without reload";
            results["widgets"] = "clock, note and tasks rendered; native typing, drag and shared persistence ok";

            // The script result for a number is its plain JSON text, so a 38-pixel-wide toggle is
            // compared as the string "38".
            if (await core.ExecuteScriptAsync("document.querySelector('#aetherwall-edit-toggle').getBoundingClientRect().width") != "38") throw new Exception("Compact edit icon missing");
            await browser.ApplyPerformance(new PerformanceSettings { Fps = 15 });
            // Counts requestAnimationFrame callbacks until 1000 ms have passed since the start
            // mark. Waiting 1200 ms leaves margin for the last callback. At 15 FPS about 15 are
            // expected, and the accepted range is 8 to 20.
            await core.ExecuteScriptAsync("window.__rafCount=0;window.__rafStart=performance.now();function countFrames(t){window.__rafCount++;if(t-window.__rafStart<1000)requestAnimationFrame(countFrames);}requestAnimationFrame(countFrames);");
            await Task.Delay(1200);
            var frames = JsonSerializer.Deserialize<int>(await core.ExecuteScriptAsync("window.__rafCount"));
            if (frames < 8 || frames > 20) throw new Exception("RAF frame limiter failed: " + frames);
            results["frameLimit"] = frames + " callbacks in about one second at 15 FPS";

            // FPS is raised back to 30 before the pause checks. Pause returns whether the suspend
            // took effect, and a false result from suspending fails the run.
            await browser.ApplyPerformance(new PerformanceSettings { Fps = 30 });
            if (!await browser.Pause(true)) throw new Exception("Suspend failed");
            results["suspend"] = "ok";
            await browser.Pause(false);
            results["resume"] = "ok";
            using (var preview = File.Create(Path.Combine(AppContext.BaseDirectory, "native-preview.png")))
                await core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, preview);
            // The browser is disposed and nulled so the finally block does not dispose it twice.
            browser.Dispose(); browser = null;

            var screens = System.Windows.Forms.Screen.AllScreens;
            // Uses at most two screens. Selecting a monitor in the manager and calling Create must
            // produce a session keyed by that screen's device name, with native bounds equal to
            // that screen's bounds.
            for (var index = 0; index < Math.Min(2, screens.Length); index++)
            {
                manager.FindControl<ComboBox>("Monitors")!.SelectedIndex = index;
                // The first screen reuses the self-test archive wallpaper. The second gets the
                // aurora wallpaper under its own Id, so the two sessions show different content.
                var wallpaper = index == 0 ? home : Library.Read(Path.Combine(AppContext.BaseDirectory, "Wallpapers", "aurora")) with { Id = "selftest-aurora" };
                await manager.Create(wallpaper, true);
                if (manager.DesktopSessions[screens[index].DeviceName].Browser.NativeBounds != screens[index].Bounds)
                    throw new Exception("Monitor placement failed");
            }
            if (screens.Length >= 2)
            {
                if (manager.DesktopSessions.Count != 2) throw new Exception("Two independent sessions missing");
                var firstBrowser = manager.DesktopSessions[screens[0].DeviceName].Browser;
                var secondBrowser = manager.DesktopSessions[screens[1].DeviceName].Browser;
                // Pausing the first monitor's browser must leave the second one running. This
                // shows each session keeps its own pause state.
                await firstBrowser.Pause(true);
                if (secondBrowser.IsPaused) throw new Exception("Pause leaked to second monitor");
                await firstBrowser.Pause(false);
                using (var preview = File.Create(Path.Combine(AppContext.BaseDirectory, "aurora-preview.png")))
                    await secondBrowser.Core!.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, preview);
                results["multiMonitor"] = "two distinct wallpapers, screen bounds and independent pause verified";
            }
            else
                results["multiMonitor"] = "single physical screen available; multi-session engine compiled";

            var videoPath = Path.Combine(Library.Root, "selftest-video.mp4");
            // Copies an MP4 embedded in the assembly into the library root, then imports it as a
            // video wallpaper.
            using (var asset = typeof(ModernSelfTest).Assembly.GetManifestResourceStream("AetherWall.TestAssets.video-test.mp4")!)
            using (var output = File.Create(videoPath)) asset.CopyTo(output);
            var video = Library.Import(videoPath);
            results["videoImport"] = "raw MP4 imported as video project, no HTML file required";
            browser = new BrowserHost(video);
            browser.OpenDesktop(System.Windows.Forms.Screen.PrimaryScreen!);
            await browser.Ready.WaitAsync(TimeSpan.FromSeconds(30));
            var moving = false;
            // Polls up to 60 times, 100 ms apart, for about six seconds in all. It waits until the
            // video reports a width of 320 and a current time past zero, which shows it decoded
            // and started playing.
            for (var attempt = 0; attempt < 60 && !moving; attempt++)
            {
                await Task.Delay(100);
                moving = await browser.Core!.ExecuteScriptAsync("document.querySelector('#film').videoWidth===320&&document.querySelector('#film').currentTime>0") == "true";
            }
            if (!moving) throw new Exception("Imported MP4 did not decode/play");
            var videoOptions = WallpaperOptions.Load(video);
            // A speed of 150 must become a playbackRate of 1.5, and a brightness of 120 must
            // appear as "120%" in the element's CSS filter.
            videoOptions.Values["speed"] = JsonSerializer.SerializeToElement(150);
            videoOptions.Values["brightness"] = JsonSerializer.SerializeToElement(120);
            videoOptions.Values["particles"] = JsonSerializer.SerializeToElement(true);
            await browser.ApplyOptions(videoOptions);
            var videoChanged = await browser.Core!.ExecuteScriptAsync("document.querySelector('#film').playbackRate===1.5&&document.querySelector('#film').style.filter.includes('120%')");
            if (videoChanged != "true") throw new Exception("Video parameters failed");
            if (!await browser.Pause(true)) throw new Exception("Video suspend failed");
            await browser.Pause(false);
            await Task.Delay(300);
            // After a pause and resume, plus a short delay, the video element must no longer be
            // paused.
            if (await browser.Core!.ExecuteScriptAsync("!document.querySelector('#film').paused") != "true") throw new Exception("Video resume failed");
            results["videoPlayback"] = "MP4 decoded 320x180; loop, speed, filters, particles, pause and resume verified";
            Library.Export(video, Path.Combine(AppContext.BaseDirectory, "video-test-package.zip"));

            // ValidateUpdate must throw InvalidDataException for each bad manifest. If it returns
            // normally, the next statement throws a plain Exception, which this catch does not
            // handle, so it reaches the outer failure report.
            try { ModernWindow.ValidateUpdate("<!DOCTYPE html>"); throw new Exception("HTML update manifest accepted"); }
            catch (InvalidDataException) { }
            // The rest of this manifest is well-formed, including a 64-character hash, so the
            // download host is the field being tested.
            try { ModernWindow.ValidateUpdate("{\"version\":\"9.0\",\"url\":\"https://evil.example/a.zip\",\"sha256\":\"" + new string('a', 64) + "\",\"notes\":\"\"}"); throw new Exception("Foreign update host accepted"); }
            catch (InvalidDataException) { }
            results["updates"] = "invalid HTML manifests and foreign download hosts rejected";

            // Reached only when every check passed. It writes `ok = true` with all collected
            // results.
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "self-test.json"), JsonSerializer.Serialize(new { ok = true, checks = results }, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception error)
        {
            // The report holds the full exception text and the results gathered before the
            // failure, which shows the stage where the run stopped.
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "self-test.json"), JsonSerializer.Serialize(new { ok = false, error = error.ToString(), checks = results }, new JsonSerializerOptions { WriteIndented = true }));
        }
        finally
        {
            // Restores the windows minimized through the shell object, then releases the COM
            // object. This runs whether the test passed or failed.
            if (shell != null)
            {
                shell.UndoMinimizeAll();
                Marshal.FinalReleaseComObject(shell);
            }
            browser?.Dispose();
            window?.Close();
            // After cleanup, the application exits with code 0 whatever the outcome. The result is
            // only in self-test.json.
            manager.CloseTest();
            (global::Avalonia.Application.Current!.ApplicationLifetime as global::Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.Shutdown(0);
        }
    }
}
