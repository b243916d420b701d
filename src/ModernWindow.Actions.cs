/*
 * Handles the main window's button actions and the life cycle of desktop wallpapers: import and
 * export, installing from and publishing to an HTTP workshop catalog, saving settings, opening
 * browser-backed wallpapers per monitor and pausing them by policy. Running desktop wallpapers
 * live in the sessions dictionary, keyed by screen device name. Create adds to it; StopMonitor,
 * StopAll and DisplayChanged remove from it; Policy walks it to pause or resume each browser. The
 * creating and busy flags keep Create and Policy from overlapping. Cleanup releases the workshop
 * process, timer, system event handlers, tray icon and HTTP client before the window or
 * application ends.
 */
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Microsoft.Win32;
using SWF = System.Windows.Forms;

namespace AetherWall;

public partial class ModernWindow : Window
{
    private async void EditClick(object? s, RoutedEventArgs e) => await Edit();
    /// <summary>
    /// Flips the manual pause flag and reruns Policy, which folds manualPause into every session's
    /// pause decision. Policy does nothing while there are no sessions or while a Create or an
    /// earlier Policy is running.
    /// </summary>
    private async void PauseClick(object? s, RoutedEventArgs e) { manualPause = !manualPause; await Policy(); }
    /// <summary>
    /// Only the session on the selected monitor stops. Settings are saved afterwards so the stored
    /// monitor map no longer lists it.
    /// </summary>
    private void StopClick(object? s, RoutedEventArgs e) { StopMonitor(); SaveSettings(); status.Text = "Tapeta na wybranym monitorze zatrzymana."; }
    private void SaveClick(object? s, RoutedEventArgs e) { SaveSettings(); status.Text = "Ustawienia zapisane."; }
    private void QuitClick(object? s, RoutedEventArgs e) => Quit();
    private void OpenDocsClick(object? s, RoutedEventArgs e)
    {
        try
        {
            // The page is opened through the shell, so the system's default handler for HTML files
            // shows it. A missing file or handler ends in the catch and is shown in the status
            // text.
            string page = Path.Combine([AppContext.BaseDirectory, "norrerel", "soft", "aetherwall", "docs.html"]);
            Process.Start(new ProcessStartInfo(page) { UseShellExecute = true });
        }
        catch (Exception ex) { status.Text = "Dokumentacja: " + ex.Message; }
    }
    private void StartWorkshopClick(object? s, RoutedEventArgs e) => StartWorkshop();
    private void RefreshWorkshopClick(object? s, RoutedEventArgs e) => RefreshWorkshop();
    private void InstallWorkshopClick(object? s, RoutedEventArgs e) => InstallWorkshop();
    private void PublishClick(object? s, RoutedEventArgs e) => Publish();
    private async void ImportClick(object? s, RoutedEventArgs e)
    {
        try
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            { Title = "Importuj projekt ZIP lub film MP4", AllowMultiple = false, FileTypeFilter = [VideoType, ZipType] });
            if (files.Count == 0) return;
            // Import runs on a thread-pool thread to keep the UI responsive. A picked item without
            // a local path throws, and the catch reports it.
            var imported = await Task.Run(() => Library.Import(files[0].TryGetLocalPath() ?? throw new IOException("Wybierz lokalny plik.")));
            Reload();
            // The imported wallpaper is found again by Id rather than by reference. If no item
            // matches, the selection becomes null.
            library.SelectedItem = library.Items.OfType<Wallpaper>().FirstOrDefault(w => w.Id == imported.Id);
            status.Text = "Projekt zainstalowany. Ustaw tapetę lub dostosuj jej parametry.";
        }
        catch (Exception ex) { status.Text = "Import: " + ex.Message; }
    }
    private async void ExportClick(object? s, RoutedEventArgs e)
    {
        try
        {
            var w = Selected();
            var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            { Title = "Eksportuj tapetę", SuggestedFileName = w.Id + ".zip", FileTypeChoices = [ZipType] });
            if (file is null) return;
            Library.Export(w, file.TryGetLocalPath() ?? throw new IOException("Wybierz lokalny plik."));
            status.Text = "Paczka wyeksportowana.";
        }
        catch (Exception ex) { status.Text = "Eksport: " + ex.Message; }
    }
    private static Uri Allowed(string value)
    {
        var uri = new Uri(value);
        if (uri.Scheme != Uri.UriSchemeHttps && !(uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback))
            throw new InvalidDataException("Użyj HTTPS lub lokalnego adresu HTTP.");
        return uri;
    }
    /// <summary>
    /// Downloads the catalog JSON and fills the workshop list. It is async void and callers do not
    /// await it, so every error is caught here and shown in the status text.
    /// </summary>
    private async void RefreshWorkshop()
    {
        try
        {
            var uri = Allowed(catalog.Text ?? "");
            // Reading only the headers first lets the body be streamed, so the size cap below
            // applies while reading instead of after HttpClient has buffered everything.
            using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            using var source = await response.Content.ReadAsStreamAsync();
            using var destination = new MemoryStream();
            var buffer = new byte[8192];
            int count;
            while ((count = await source.ReadAsync(buffer)) > 0)
            {
                // The 1 MiB cap is checked before each write. With 1,040,000 bytes stored, an
                // 8,192-byte chunk gives 1,048,192 ≤ 1,048,576 and is kept, but the next chunk
                // exceeds the cap and aborts.
                if (destination.Length + count > 1024L * 1024L) throw new InvalidDataException("Katalog jest za duży.");
                destination.Write(buffer, 0, count);
            }
            var bytes = destination.ToArray();
            // The payload is decoded only to spot an HTML page by its leading '<'. This gives a
            // specific message instead of a JSON parse error.
            if (System.Text.Encoding.UTF8.GetString(bytes).TrimStart().StartsWith("<"))
                throw new InvalidDataException("Serwer zwrócił stronę HTML zamiast katalogu. Użyj adresu kończącego się /api/catalog.json; sprawdź konfigurację workshopu na VPS.");
            // A JSON null literal deserializes to null and is reported as an invalid catalog.
            var data = JsonSerializer.Deserialize<Catalog>(bytes, Library.Json) ?? throw new InvalidDataException("Niepoprawny katalog.");
            // Missing Items becomes an empty list, and at most the first 1000 entries are shown.
            // The status text still counts the full array.
            workshop.ItemsSource = (data.Items ?? Array.Empty<WorkshopItem>()).Take(1000).ToList();
            status.Text = "Workshop: " + (data.Items?.Length ?? 0) + " paczek.";
        }
        catch (Exception ex) { status.Text = "Workshop: " + ex.Message; }
    }
    /// <summary>
    /// After confirmation, downloads the selected package, checks it against the catalog's Sha256,
    /// imports it and reloads. The finally block removes the temporary zip whether the install
    /// succeeds or fails.
    /// </summary>
    private async void InstallWorkshop()
    {
        string? temp = null;
        try
        {
            if (workshop.SelectedItem is not WorkshopItem item)
                throw new InvalidOperationException("Wybierz paczkę z workshopu.");
            if (!await ConfirmAsync("Zainstalować „" + item.Title + "”?", "Paczka zawiera kod autora. Instaluj tapety ze znanego źródła."))
                return;
            // item.Url is resolved against the catalog address, so a relative path lands next to
            // catalog.json while an absolute URL replaces the base. The outer Allowed applies the
            // HTTPS/loopback rule to that final address too.
            var uri = Allowed(new Uri(Allowed(catalog.Text ?? ""), item.Url).ToString());
            Directory.CreateDirectory(Library.Root);
            // A GUID file name keeps temporary downloads from colliding with each other or with
            // library files.
            temp = Path.Combine(Library.Root, Guid.NewGuid() + ".zip");
            // The block scope closes both the response and the written file before hashing and
            // importing, so the file is complete and no longer held open.
            using (var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                // Content-Length is optional. When it is absent, the lifted comparison is false,
                // and the running total below enforces the same 100 MB limit.
                if (response.Content.Headers.ContentLength > 100L * 1024 * 1024)
                    throw new InvalidDataException("Paczka przekracza 100 MB.");
                using var stream = await response.Content.ReadAsStreamAsync();
                using var file = File.Create(temp);
                var buffer = new byte[65536];
                long total = 0;
                int count;
                while ((count = await stream.ReadAsync(buffer)) > 0)
                {
                    total += count;
                    if (total > 100L * 1024 * 1024) throw new InvalidDataException("Paczka przekracza 100 MB.");
                    await file.WriteAsync(buffer.AsMemory(0, count));
                }
            }
            // The hashes are compared ordinally, ignoring case. A catalog entry without Sha256
            // never matches and is rejected.
            if (!string.Equals(Library.Hash(temp), item.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Suma kontrolna paczki nie zgadza się.");
            Library.Import(temp);
            Reload();
            status.Text = "Tapeta zainstalowana z workshopu.";
        }
        catch (Exception ex) { status.Text = "Instalacja: " + ex.Message; }
        finally { if (temp is not null && File.Exists(temp)) File.Delete(temp); }
    }
    /// <summary>
    /// Starts a local Node.js workshop server if this window has none running, points the catalog
    /// at it, reads the publisher key it writes, then refreshes the list.
    /// </summary>
    private async void StartWorkshop()
    {
        try
        {
            // The catalog address is switched first, so it stays on the local server even if
            // starting Node fails.
            catalog.Text = "http://127.0.0.1:18742/catalog.json";
            if (workshopProcess is null || workshopProcess.HasExited)
            {
                var script = Path.Combine(AppContext.BaseDirectory, "Workshop", "server.cjs");
                // With UseShellExecute off, "node" must be found as an executable. If it is not,
                // the exception reaches the catch, which adds the Node.js hint.
                workshopProcess = Process.Start(new ProcessStartInfo("node") { ArgumentList = { script },
                    UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(script)! });
                // The key is kept from an earlier start, so waits up to 2 s until this server listens.
                for (var i = 0; i < 20; i++)
                    try { using var probe = new System.Net.Sockets.TcpClient(); await probe.ConnectAsync("127.0.0.1", 18742); break; }
                    catch (System.Net.Sockets.SocketException) { await Task.Delay(100); }
            }
            // Waits a further 2 s at most (20 × 100 ms) for the key file. If it never appears, the
            // publisher box keeps its current text.
            var keyFile = Path.Combine(AppContext.BaseDirectory, "Workshop", "data", "publisher.key");
            for (var i = 0; i < 20 && !File.Exists(keyFile); i++)
                await Task.Delay(100);
            if (File.Exists(keyFile))
                publisher.Text = (await File.ReadAllTextAsync(keyFile)).Trim();
            RefreshWorkshop();
        }
        catch (Exception ex) { status.Text = "Workshop: " + ex.Message + " Serwer lokalny wymaga Node.js."; }
    }
    private async void Publish()
    {
        string? temp = null;
        try
        {
            var w = Selected();
            if (string.IsNullOrWhiteSpace(publisher.Text))
                throw new InvalidOperationException("Wpisz klucz wydawcy swojego workshopu.");
            Directory.CreateDirectory(Library.Root);
            temp = Path.Combine(Library.Root, Guid.NewGuid() + ".zip");
            Library.Export(w, temp);
            if (new FileInfo(temp).Length > 100L * 1024 * 1024)
                throw new InvalidDataException("Paczka przekracza 100 MB.");
            var uri = Allowed(new Uri(Allowed(catalog.Text ?? ""), "publish").ToString());
            using var message = new HttpRequestMessage(HttpMethod.Post, uri);
            message.Headers.Add("X-Workshop-Token", publisher.Text);
            // Header values are percent-encoded so non-ASCII text is sent safely. For example,
            // "Łąka" becomes "%C5%81%C4%85ka".
            message.Headers.Add("X-Title", Uri.EscapeDataString(w.Title));
            message.Headers.Add("X-Author", Uri.EscapeDataString(w.Author));
            message.Headers.Add("X-Description", Uri.EscapeDataString(w.Description));
            // The whole package, up to 100 MB, is read into memory as the request body.
            message.Content = new ByteArrayContent(await File.ReadAllBytesAsync(temp));
            message.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/zip");
            using (var response = await http.SendAsync(message))
            {
                response.EnsureSuccessStatusCode();
                status.Text = "Tapeta opublikowana w Twoim workshopie.";
                // Refreshing the list lets the newly published package appear.
                RefreshWorkshop();
            }
        }
        catch (Exception ex) { status.Text = "Publikowanie: " + ex.Message; }
        finally { if (temp is not null && File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Writes settings.json under Library.Root. It stores the selected wallpaper Id, the selected
    /// monitor, the three check boxes (unchecked or indeterminate become false), the catalog
    /// address and a monitor-to-wallpaper-Id map built from the running sessions.
    /// </summary>
    private void SaveSettings()
    {
        Directory.CreateDirectory(Library.Root);
        var settings = new SavedSettings((library.SelectedItem as Wallpaper)?.Id ?? "",
            Screen().DeviceName,
            battery.IsChecked ?? false, fullscreen.IsChecked ?? false, restore.IsChecked ?? false,
            catalog.Text ?? "")
        {
            Wallpapers = sessions.ToDictionary(x => x.Key, x => x.Value.Wallpaper.Id)
        };
        File.WriteAllText(Path.Combine(Library.Root, "settings.json"), JsonSerializer.Serialize(settings, Library.Json));
    }
    /// <summary>
    /// Shuts down like Quit but does not save settings, and it closes this window instead of
    /// shutting down the application lifetime.
    /// </summary>
    internal void CloseTest()
    {
        quitting = true;
        Cleanup();
        Close();
    }
    /// <summary>
    /// The static SystemEvents handlers are removed because static events keep a reference to this
    /// window and would keep calling it after close.
    /// </summary>
    private void Cleanup()
    {
        // The process object is disposed whether or not it had to be killed.
        if (workshopProcess is not null && !workshopProcess.HasExited) workshopProcess.Kill();
        workshopProcess?.Dispose();
        timer.Stop();
        SystemEvents.SessionSwitch -= SessionSwitch;
        SystemEvents.DisplaySettingsChanged -= DisplayChanged;
        StopAll();
        tray.Visible = false;
        tray.Dispose();
        http.Dispose();
    }
    /// <summary>
    /// Settings are saved before Cleanup because Cleanup's StopAll empties sessions, which
    /// SaveSettings reads to build its monitor map.
    /// </summary>
    private void Quit()
    {
        SaveSettings();
        quitting = true;
        Cleanup();
        (Application.Current!.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
    }

    internal IReadOnlyDictionary<string, DesktopSession> DesktopSessions => sessions;
    /// <summary>
    /// Removes and disposes the session on the selected monitor. It does nothing when that monitor
    /// has none, but the monitor cards are still refreshed.
    /// </summary>
    private void StopMonitor()
    {
        string name = Screen().DeviceName;
        if (sessions.Remove(name, out var session)) session.Browser.Dispose();
        UpdateMonitorCards();
    }
    /// <summary>
    /// Disposes every desktop session and the preview, then clears the preview fields so
    /// ApplySelectedOptions stops targeting it.
    /// </summary>
    private void StopAll() { foreach (var session in sessions.Values) session.Browser.Dispose(); sessions.Clear(); editorWeb?.Dispose(); editorWindow?.Close(); editorWindow = null; editorWeb = null; editorWallpaper = null; }
    /// <summary>
    /// Opens a wallpaper either on the selected monitor or in a separate preview window. A call
    /// made while another is running returns at once without error.
    /// </summary>
    internal async Task Create(Wallpaper w, bool desktop)
    {
        if (creating) return;
        creating = true;
        BrowserHost? pending = null;
        try
        {
        if (desktop)
        {
            var screen = Screen();
            // The old session on this monitor is disposed before the new host loads, so a failed
            // or timed-out load leaves the monitor empty.
            StopMonitor();
            pending = new BrowserHost(w);
            pending.OpenDesktop(screen);
            // After 30 s, WaitAsync throws TimeoutException. Because pending is still set, the
            // finally block disposes the half-opened host.
            await pending.Ready.WaitAsync(TimeSpan.FromSeconds(30));
            pending.EnableDesktopInput();
            sessions[screen.DeviceName] = new DesktopSession(w, pending);
            // Clearing pending hands ownership to sessions, so the finally block does not dispose
            // the live host.
            pending = null;
            // Setting a new wallpaper clears any manual pause.
            manualPause = false;
            UpdateMonitorCards();
            status.Text = "Tapeta „" + w.Title + "” ustawiona na " + screen.DeviceName + ". Pozostałe monitory pozostają niezależne.";
        }
        else
        {
            // Only one preview exists at a time; an earlier one is disposed and closed first.
            editorWeb?.Dispose(); editorWindow?.Close();
            var view = new BrowserHost(w);
            var window = new Window { Title = w.Title + " — podgląd", Width = 1180, Height = 780, Content = view,
                Background = Brushes.Black };
            editorWindow = window; editorWeb = view; editorWallpaper = w;
            window.Closed += (_, _) =>
            {
                view.Dispose();
                // Only the current preview clears the fields. A replaced preview whose Closed
                // event arrives later leaves the new preview's fields untouched.
                if (ReferenceEquals(editorWindow, window))
                {
                    editorWindow = null;
                    editorWeb = null;
                    editorWallpaper = null;
                }
            };
            window.Show();
            // If the preview never becomes ready, the window stays open and the timeout reaches
            // Edit's catch.
            await view.Ready.WaitAsync(TimeSpan.FromSeconds(30));
            window.Activate();
            status.Text = "Podgląd otwarty. Tapety na monitorach nadal działają.";
        }
        }
        finally { pending?.Dispose(); creating = false; }
    }
    private async Task Apply()
    {
        // Settings are saved only when Create returns without throwing.
        try { await Create(Selected(), true); SaveSettings(); }
        catch (Exception ex) { status.Text = "Nie udało się ustawić tapety: " + ex.Message; }
    }
    private async Task Edit()
    {
        try { await Create(Selected(), false); } catch (Exception ex) { status.Text = "Podgląd: " + ex.Message; }
    }
    /// <summary>
    /// Options reach the selected monitor's session and the preview only when they show this same
    /// wallpaper, matched by Id.
    /// </summary>
    private async Task ApplySelectedOptions(Wallpaper w, WallpaperOptions options)
    {
        if (sessions.TryGetValue(Screen().DeviceName, out var desktop) && desktop.Wallpaper.Id == w.Id)
            await desktop.Browser.ApplyOptions(options);
        if (editorWallpaper?.Id == w.Id && editorWeb is not null)
            await editorWeb.ApplyOptions(options);
    }
    private async Task RestoreWallpapers(SavedSettings settings)
    {
        int selectedMonitor = monitors.SelectedIndex;
        object? selectedWallpaper = library.SelectedItem;
        // An empty Wallpapers map falls back to the single Monitor and Wallpaper pair.
        var assignments = settings.Wallpapers.Count > 0
            ? settings.Wallpapers
            : new() { [settings.Monitor] = settings.Wallpaper };
        foreach (var assignment in assignments)
        {
            // Monitors missing now, or wallpapers no longer in the library, are skipped.
            int monitor = Array.FindIndex(SWF.Screen.AllScreens, x => x.DeviceName == assignment.Key);
            var wallpaper = Library.List().FirstOrDefault(x => x.Id == assignment.Value);
            if (monitor >= 0 && wallpaper is not null)
            {
                // Create takes no screen argument and uses Screen(), so the stored monitor is
                // selected first.
                monitors.SelectedIndex = monitor;
                await Create(wallpaper, true);
            }
        }
        // The user's earlier monitor and wallpaper selection is put back once every assignment has
        // been tried.
        monitors.SelectedIndex = selectedMonitor;
        library.SelectedItem = selectedWallpaper;
        UpdateMonitorCards();
    }

    private async Task Policy()
    {
        if (busy || creating || sessions.Count == 0) return;
        busy = true;
        try
        {
            // If the desktop parent is gone, every session is dropped rather than paused.
            if (!Desktop.ParentExists)
            {
                StopAll();
                status.Text = "Pulpit został odtworzony przez Windows. Ustaw tapety ponownie.";
                return;
            }
            bool onBattery = SWF.SystemInformation.PowerStatus.PowerLineStatus == SWF.PowerLineStatus.Offline;
            var performance = PerformanceSettings.Load();
            // The array snapshot is iterated because the awaits inside let other handlers change
            // sessions.
            foreach (var entry in sessions.ToArray())
            {
                var screen = SWF.Screen.AllScreens.FirstOrDefault(s => s.DeviceName == entry.Key);
                // Sessions whose monitor vanished are skipped here; DisplayChanged removes them.
                if (screen is null) continue;
                // && binds tighter than ||, so each option counts only with its condition. With
                // battery checked but mains power present, that term is false.
                bool pause = manualPause || sessionLocked || battery.IsChecked == true && onBattery
                          || fullscreen.IsChecked == true && Desktop.Fullscreen(screen)
                          || performance.PauseMaximized && Desktop.Maximized(screen);
                // Pause is called only when the state actually changes.
                if (pause != entry.Value.Browser.IsPaused)
                    await entry.Value.Browser.Pause(pause);
                // IdlePerformance is reapplied on each pass, but only to sessions left running.
                if (!pause)
                    await entry.Value.Browser.IdlePerformance(performance);
            }
        }
        finally { busy = false; }
    }
    /// <summary>
    /// SystemEvents may raise this off the UI thread, so the work is posted to the dispatcher, and
    /// the async lambda catches its own errors.
    /// </summary>
    private void DisplayChanged(object? sender, EventArgs args) => Dispatcher.UIThread.Post(async () =>
    {
        try
        {
            string chosen = Screen().DeviceName;
            monitors.ItemsSource = SWF.Screen.AllScreens.Select(s => s.DeviceName + " · " + s.Bounds.Width + " × " + s.Bounds.Height + (s.Primary ? " · główny" : "")).ToArray();
            int index = Array.FindIndex(SWF.Screen.AllScreens, s => s.DeviceName == chosen);
            // If the previously chosen monitor is gone, FindIndex gives -1 and the first monitor
            // is selected.
            monitors.SelectedIndex = Math.Max(0, index);
            foreach (var entry in sessions.ToArray())
            {
                var screen = SWF.Screen.AllScreens.FirstOrDefault(x => x.DeviceName == entry.Key);
                // Sessions on removed monitors are disposed and dropped; the rest are moved to
                // their new bounds.
                if (screen is null) { entry.Value.Browser.Dispose(); sessions.Remove(entry.Key); continue; }
                await entry.Value.Browser.Reposition(screen);
            }
            UpdateMonitorCards();
        }
        catch (Exception ex) { status.Text = "Ekrany: " + ex.Message; }
    });
}
