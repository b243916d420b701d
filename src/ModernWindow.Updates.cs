/*
 * Checks a remote JSON manifest for a newer release and installs it. CheckUpdates downloads and
 * validates the manifest, keeps the result in availableUpdate and enables the install button only
 * when the manifest version is above RunningVersion. InstallUpdate downloads that release into a
 * fresh work folder, verifies its SHA-256 against the manifest, extracts it, writes a PowerShell
 * script and starts it with the target, stage folder and current process id, then quits. Both
 * handlers check and set the shared updateBusy flag, so a second click while one is running
 * returns at once.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Microsoft.Web.WebView2.Core;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace AetherWall;

public partial class ModernWindow : Window
{
    /// <summary>
    /// Items panel template that lays items out left to right and wraps them onto new rows.
    /// </summary>
    static readonly FuncTemplate<Panel?> WrapItemsPanel = new(() => new WrapPanel { Orientation = Orientation.Horizontal });
    async void CheckUpdates(object? _, RoutedEventArgs __)
    {
        if (updateBusy) return; updateBusy = true;
        // Disabling install and clearing availableUpdate first means a failed or older check never
        // leaves a release installable.
        var text = this.FindControl<TextBlock>("UpdateStatus")!; this.FindControl<Button>("InstallUpdate")!.IsEnabled = false; availableUpdate = null;
        // A declared length over 64 KiB is rejected before reading. An equal version counts as
        // current: manifest 1.2.0 against running 1.2.0 gives null.
        try { text.Text = "Sprawdzanie aktualizacji…"; using var response = await http.GetAsync(UpdateFeed); response.EnsureSuccessStatusCode(); if (response.Content.Headers.ContentLength > 65_536) throw new InvalidDataException("Manifest aktualizacji jest za duży."); var metadata = ValidateUpdate(await response.Content.ReadAsStringAsync()); availableUpdate = new Version(metadata.Version) <= RunningVersion ? null : metadata; if (availableUpdate is null) text.Text = "Masz aktualną wersję " + RunningVersion.ToString(3) + "."; else { text.Text = "Dostępna wersja " + availableUpdate.Version + ".\n" + availableUpdate.Notes; this.FindControl<Button>("InstallUpdate")!.IsEnabled = true; } }
        catch (Exception ex) { availableUpdate = null; text.Text = "Nie można sprawdzić aktualizacji. Serwer musi udostępniać downloads/latest.json. " + ex.Message; }
        finally { updateBusy = false; }
    }
    /// <summary>
    /// Shows a modal dialog and returns true only when the install button closes it. Closing it any
    /// other way yields default(bool), which is false.
    /// </summary>
    async Task<bool> ConfirmAsync(string title, string text)
    {
        var dialog = new Window { Title = title, Width = 440, Height = 220, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var panel = new StackPanel { Margin = new(24), Spacing = 20 };
        panel.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap });
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        var accept = new Button { Content = "Zainstaluj" }; accept.Classes.Add("primary"); accept.Click += (_, _) => dialog.Close(true);
        var cancel = new Button { Content = "Anuluj" }; cancel.Click += (_, _) => dialog.Close(false);
        buttons.Children.Add(accept); buttons.Children.Add(cancel); panel.Children.Add(buttons); dialog.Content = panel;
        return await dialog.ShowDialog<bool>(this);
    }
    async void InstallUpdate(object? _, RoutedEventArgs __)
    {
        // Needs a release found by CheckUpdates.
        if (updateBusy || availableUpdate is null) return;
        updateBusy = true;
        var install = this.FindControl<Button>("InstallUpdate")!; install.IsEnabled = false;
        var updateStatus = this.FindControl<TextBlock>("UpdateStatus")!;
        try
        {
            // The local copy keeps the rest of this method on one release even if availableUpdate
            // changes during the awaits.
            var release = availableUpdate;
            // A new GUID folder per attempt keeps earlier downloads and stages from colliding.
            var workDirectory = Path.Combine(Library.Root, "Updates", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(workDirectory);
            var zip = Path.Combine(workDirectory, "release.zip"); var stage = Path.Combine(workDirectory, "stage");
            updateStatus.Text = "Pobieranie aktualizacji…";
            // ResponseHeadersRead returns once headers arrive, so the body streams to disk instead
            // of being buffered in memory.
            using var response = await http.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            using (var remote = await response.Content.ReadAsStreamAsync()) using (var local = File.Create(zip))
            {
                var buffer = new byte[65_536]; long total = 0;
                // The cap is 350 MiB (350 × 1024 × 1024). Progress uses integer division, so
                // 5,300,000 bytes shows as 5 MB.
                while (true) { int read = await remote.ReadAsync(buffer); if (read == 0) break; total += read; if (total > 367_001_600) throw new InvalidDataException("Wydanie jest za duże."); await local.WriteAsync(buffer.AsMemory(0, read)); updateStatus.Text = "Pobieranie: " + total / 1024 / 1024 + " MB"; }
            }
            updateStatus.Text = "Weryfikowanie i przygotowanie instalacji…";
            // Hashing and extraction run off the UI thread. A mismatch throws before anything is
            // extracted.
            await Task.Run(() => { if (!Library.Hash(zip).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Suma SHA256 aktualizacji jest niezgodna. Instalacja przerwana."); ExtractUpdate(zip, stage); });
            var script = Path.Combine(workDirectory, "install.ps1"); File.WriteAllText(script, InstallScript);
            var info = new ProcessStartInfo("powershell.exe") { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
            // ArgumentList passes each value as its own argument, so paths containing spaces stay
            // intact.
            foreach (var argument in new[] { "-NoProfile", "-File", script, "-Target", AppContext.BaseDirectory, "-Stage", stage, "-AppPid", Environment.ProcessId.ToString() }) info.ArgumentList.Add(argument);
            // Widgets are flushed and edit mode is left in every session before SaveSettings, so
            // their state is saved.
            foreach (var session in sessions.Values) { if (session.Browser.Core is not null) await session.Browser.Core.ExecuteScriptAsync("window.aetherWallFlushWidgets?.();"); if (session.Browser.IsEditing) await session.Browser.SetEditMode(false); }
            await Task.Delay(100);
            SaveSettings();
            // The installer must start before Quit. A failure reaches the catch, which shows the
            // message and re-enables the button.
            if (Process.Start(info) is null) throw new IOException("Nie można uruchomić instalatora.");
            Quit();
        }
        catch (Exception ex) { updateStatus.Text = "Aktualizacja: " + ex.Message; install.IsEnabled = true; }
        finally { updateBusy = false; }
    }
}
