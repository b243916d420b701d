/*
 * Builds and reads the settings panels of the main window: monitor cards, per-wallpaper parameter
 * editors, the performance panel, plus checks for update manifests and archives.
 * LoadWallpaperOptions creates one editor per wallpaper property and records a reader closure for
 * it in propertyReaders; WallpaperOptionsClick later runs those readers to gather values, save
 * them per screen and apply them. The performance panel uses the performanceLoading flag so that
 * filling the controls does not trigger profile presets. ValidateUpdate and ExtractUpdate are
 * static checks that reject a manifest or archive by throwing InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
namespace AetherWall;
public partial class ModernWindow
{
    /// <summary>
    /// Looks a control up by name in this window and returns null when it is absent; callers put !
    /// after it where the control is expected to exist.
    /// </summary>
    private T? FindControl<T>(string name) where T : Control => ControlExtensions.FindControl<T>(this, name);
    /// <summary>
    /// Rebuilds one card per connected screen, showing its size and the title of the session on it.
    /// A session is found by matching its key to the screen's DeviceName.
    /// </summary>
    private void UpdateMonitorCards()
    {
        // The monitor selector must exist, because every card's button writes to it.
        if (monitors is null) return;
        FindControl<TextBlock>("ActiveWallpaper")!.Text = sessions.Count == 0 ? "Brak aktywnych tapet" : $"{sessions.Count} aktywne ekrany";
        var holder = FindControl<StackPanel>("MonitorCards");
        if (holder is null) return;
        holder.Children.Clear();
        foreach (var screen in System.Windows.Forms.Screen.AllScreens)
        {
            var row = new Grid { ColumnDefinitions = new("*,Auto"), Margin = new(0, 4) };
            sessions.TryGetValue(screen.DeviceName, out var session);
            var left = new StackPanel { Spacing = 4 };
            left.Children.Add(new TextBlock { Text = $"{screen.DeviceName} · {screen.Bounds.Width} × {screen.Bounds.Height}", FontWeight = FontWeight.SemiBold });
            left.Children.Add(new TextBlock { Text = session?.Wallpaper.Title ?? "Bez tapety", Foreground = Brushes.LightSlateGray });
            row.Children.Add(left);
            var choose = new Button { Content = "Wybierz ekran" };
            choose.Click += (_, _) =>
            {
                // AllScreens is queried again when the button is clicked, so the index matches the
                // screen list at that moment rather than when the card was built.
                monitors!.SelectedIndex = Array.FindIndex(System.Windows.Forms.Screen.AllScreens, x => x.DeviceName == screen.DeviceName);
                ShowLibrary(null, new RoutedEventArgs());
            };
            Grid.SetColumn(choose, 1);
            row.Children.Add(choose);
            holder.Children.Add(row);
        }
    }
    /// <summary>
    /// Fills the parameter panel for a wallpaper. When defaults are passed, they replace the
    /// options that would otherwise be loaded for the current screen; the reset handler uses this.
    /// Each property editor registers a closure in propertyReaders that turns its current control
    /// state into a JsonElement.
    /// </summary>
    private void LoadWallpaperOptions(Wallpaper w, WallpaperOptions? defaults = null)
    {
        FindControl<TextBlock>("ParameterTitle")!.Text = w.Title;
        selectedOptions = defaults ?? WallpaperOptions.Load(w, Screen().DeviceName);
        var fit = FindControl<ComboBox>("FitMode")!;
        fit.ItemsSource = new[] { "Automatyczne — układ responsywny", "Dopasuj — zachowaj proporcje i dodaj pasy", "Wypełnij — zachowaj proporcje i przytnij" };
        // If the stored fit is not in Fits, IndexOf gives -1 and no item is shown as selected; the
        // save handler clamps that to the first entry.
        fit.SelectedIndex = Array.IndexOf(Fits, selectedOptions.Fit);
        FindControl<NumericUpDown>("CanvasWidth")!.Value = selectedOptions.Width;
        FindControl<NumericUpDown>("CanvasHeight")!.Value = selectedOptions.Height;
        var holder = FindControl<StackPanel>("PropertyFields")!;
        holder.Children.Clear();
        // Clearing the readers together with the rows stops the save handler from reading controls
        // of a wallpaper that was shown earlier.
        propertyReaders.Clear();
        foreach (var p in w.Properties)
        {
            selectedOptions.Values.TryGetValue(p.Key, out var value);
            var row = new Grid { ColumnDefinitions = new("190,*"), Margin = new(0, 4) };
            var label = new TextBlock { Text = p.Label, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 20, 0) };
            var editor = new StackPanel { Spacing = 8 };
            Grid.SetColumn(editor, 1);
            row.Children.Add(label);
            row.Children.Add(editor);
            if (p.Type == "bool")
            {
                var input = new ToggleSwitch { OnContent = "Włączone", OffContent = "Wyłączone", IsChecked = value.ValueKind == JsonValueKind.True };
                editor.Children.Add(input);
                propertyReaders[p.Key] = () => JsonSerializer.SerializeToElement(input.IsChecked == true);
            }
            else if (p.Type == "slider")
            {
                // A missing or non-numeric stored value starts the slider at the property's
                // minimum.
                double current = value.ValueKind == JsonValueKind.Number ? value.GetDouble() : p.Min;
                // Snapping to ticks keeps saved values on Min plus multiples of Step; for example,
                // Min 0 and Step 0.5 only yields 0, 0.5, 1 and so on.
                var slider = new Slider { Minimum = p.Min, Maximum = p.Max, Value = current, TickFrequency = p.Step, IsSnapToTickEnabled = true };
                var number = new TextBlock { Text = current.ToString("0.##") };
                slider.PropertyChanged += (_, e) => { if (e.Property == Slider.ValueProperty) number.Text = slider.Value.ToString("0.##"); };
                editor.Children.Add(slider);
                editor.Children.Add(number);
                propertyReaders[p.Key] = () => JsonSerializer.SerializeToElement(slider.Value);
            }
            else if (p.Type == "choice")
            {
                // ItemsSource is assigned before SelectedItem in the initializer, so the stored
                // string can be matched against the options.
                var input = new ComboBox { ItemsSource = p.Options, SelectedItem = value.ValueKind == JsonValueKind.String ? value.GetString() : null, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
                // A stored value that is not among the options leaves no selection, so the first
                // option is chosen instead. A property with no options saves an empty string.
                if (input.SelectedIndex < 0 && p.Options.Length > 0) input.SelectedIndex = 0;
                editor.Children.Add(input);
                propertyReaders[p.Key] = () => JsonSerializer.SerializeToElement(input.SelectedItem?.ToString() ?? "");
            }
            else
            {
                var input = new TextBox { Text = value.ValueKind == JsonValueKind.String ? value.GetString() : "", PlaceholderText = p.Type == "color" ? "#RRGGBB" : "" };
                editor.Children.Add(input);
                if (p.Type == "color")
                {
                    var picker = new Button { Content = "Wybierz kolor", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
                    picker.Click += (_, _) =>
                    {
                        using var d = new System.Windows.Forms.ColorDialog { FullOpen = true };
                        // FromHtml throws on text it cannot parse; the empty catch leaves the
                        // dialog's own starting color in that case.
                        try { d.Color = System.Drawing.ColorTranslator.FromHtml(input.Text ?? "#70bfa0"); } catch { }
                        // The chosen color is written back as #RRGGBB in upper-case hex, for
                        // example #70BFA0, which passes the check in the reader below.
                        if (d.ShowDialog() == System.Windows.Forms.DialogResult.OK) input.Text = $"#{d.Color.R:X2}{d.Color.G:X2}{d.Color.B:X2}";
                    };
                    editor.Children.Add(picker);
                }
                propertyReaders[p.Key] = () =>
                {
                    var text = input.Text ?? "";
                    // The check runs only when values are read at save time. The exception stops
                    // the save handler before anything is written, and its message is shown in the
                    // status line.
                    if (p.Type == "color" && !Regex.IsMatch(text, "^#[0-9a-fA-F]{6}$")) throw new InvalidOperationException("Wpisz kolor jako #RRGGBB: " + p.Label);
                    return JsonSerializer.SerializeToElement(text);
                };
            }
            holder.Children.Add(row);
        }
        if (w.Properties.Length == 0) holder.Children.Add(new TextBlock { Text = "Autor tej tapety nie udostępnił dodatkowych parametrów.", TextWrapping = TextWrapping.Wrap });
        UpdateCompatibility(w);
    }
    /// <summary>
    /// Shows the monitor and design sizes and a compatibility verdict for the current screen.
    /// </summary>
    private void UpdateCompatibility(Wallpaper w)
    {
        var screen = Screen();
        int width = screen.Bounds.Width, height = screen.Bounds.Height;
        FindControl<TextBlock>("DisplayInfo")!.Text = $"Monitor: {width} × {height} · projekt: {w.Display.Width} × {w.Display.Height} · "
            + (w.Display.Responsive ? "układ responsywny" : "układ o stałych proporcjach")
            + (w.Display.MinWidth > 0 ? $" · minimum autora: {w.Display.MinWidth} × {w.Display.MinHeight}" : "");
        var declared = w.Display.AspectRatios.Length == 0 ? "Autor nie określił proporcji." : "Proporcje zadeklarowane przez autora: " + string.Join(", ", w.Display.AspectRatios) + ".";
        // When no ratios are declared, every screen counts as a match. Each ratio must have the
        // form a:b with b > 0 and lie within 0.04 of the screen ratio. For example, 16:9 is 1.778,
        // which matches 2560 × 1440, but 1920 × 1200 gives 1.6 and does not match.
        bool matches = w.Display.AspectRatios.Length == 0 || w.Display.AspectRatios.Any(r =>
        {
            var parts = r.Split(':');
            return parts.Length == 2 && double.TryParse(parts[0], out var a) && double.TryParse(parts[1], out var b) && b > 0 && Math.Abs(a / b - (double)width / height) < 0.04;
        });
        // Falling below the author's minimum size takes priority over a ratio mismatch. With
        // MinWidth and MinHeight at 0, the size check can never fail.
        FindControl<TextBlock>("Compatibility")!.Text = (width < w.Display.MinWidth || height < w.Display.MinHeight
            ? $"Monitor jest mniejszy niż minimum autora ({w.Display.MinWidth} × {w.Display.MinHeight}). "
            : !matches ? "Inne proporcje monitora — użyj dopasowania z pasami lub przycięcia. " : "Monitor spełnia zadeklarowane wymagania. ") + declared;
    }
    /// <summary>
    /// Gathers the panel state into the options, saves them for the current screen and applies them
    /// to the open wallpaper. Any exception, including an invalid color from a reader, ends up in
    /// the status line.
    /// </summary>
    private async void WallpaperOptionsClick(object? s, RoutedEventArgs e)
    {
        try
        {
            var w = Selected(); var current = selectedOptions ?? WallpaperOptions.Load(w, null);
            // Clamping turns the ComboBox's -1 "nothing selected" index into the first fit mode.
            current.Fit = Fits[Math.Clamp(FindControl<ComboBox>("FitMode")!.SelectedIndex, 0, 2)];
            current.Width = (int)(FindControl<NumericUpDown>("CanvasWidth")!.Value ?? 1920);
            current.Height = (int)(FindControl<NumericUpDown>("CanvasHeight")!.Value ?? 1080);
            var values = new Dictionary<string, JsonElement>();
            // All readers run before Save, so one failing reader means nothing from this click is
            // written to disk.
            foreach (var x in propertyReaders) values[x.Key] = x.Value();
            current.Values = values;
            current.Save(w, Screen().DeviceName);
            await ApplySelectedOptions(w, current);
            status.Text = $"Parametry zapisane dla „{w.Title}” i zastosowane do otwartej tapety.";
        }
        catch (Exception ex) { status.Text = "Parametry: " + ex.Message; }
    }
    /// <summary>
    /// Resets the panel to the author's display size and declared defaults without saving anything;
    /// the user still has to save to apply them.
    /// </summary>
    private void ResetWallpaperOptionsClick(object? s, RoutedEventArgs e)
    {
        var w = Selected();
        var o = new WallpaperOptions { Width = w.Display.Width, Height = w.Display.Height };
        // Clone lets each default outlive the JSON document it came from. Properties with no
        // declared default are skipped, so their editors fall back to their own empty or minimum
        // values.
        foreach (var p in w.Properties) if (p.Default.ValueKind != JsonValueKind.Undefined) o.Values[p.Key] = p.Default.Clone();
        LoadWallpaperOptions(w, o);
        status.Text = "Przywrócono pola domyślne. Kliknij Zapisz i zastosuj.";
    }
    private void LoadPerformancePanel()
    {
        // While this flag is set, PerformanceProfileChanged ignores the selection change caused by
        // assigning SelectedItem below, so the saved numbers are not replaced by preset numbers.
        performanceLoading = true;
        var p = PerformanceSettings.Load();
        FindControl<NumericUpDown>("FrameLimit")!.Value = p.Fps;
        FindControl<NumericUpDown>("IdleFrameLimit")!.Value = p.IdleFps;
        FindControl<NumericUpDown>("IdleSeconds")!.Value = p.IdleSeconds;
        FindControl<NumericUpDown>("AudioRate")!.Value = p.AudioFps;
        FindControl<CheckBox>("EnableAudio")!.IsChecked = p.Audio;
        FindControl<CheckBox>("EnableMedia")!.IsChecked = p.Media;
        FindControl<CheckBox>("SoftwareRender")!.IsChecked = p.SoftwareRendering;
        FindControl<CheckBox>("LowerPriority")!.IsChecked = p.LowPriority;
        FindControl<CheckBox>("PauseMaximized")!.IsChecked = p.PauseMaximized;
        FindControl<CheckBox>("ReducedMotion")!.IsChecked = p.ReducedMotion;
        var profile = FindControl<ComboBox>("PerformanceProfile")!;
        profile.ItemsSource = new[] { "Oszczędny", "Zrównoważony", "Płynny", "Własny" };
        profile.SelectedItem = p.Profile;
        performanceLoading = false;
    }
    /// <summary>
    /// Applies a preset when the user picks a profile other than the custom one. Only frame limits,
    /// the audio rate and low priority are changed; the idle delay and other checkboxes keep their
    /// values.
    /// </summary>
    private void PerformanceProfileChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (performanceLoading || FindControl<NumericUpDown>("FrameLimit") is null) return;
        var profile = FindControl<ComboBox>("PerformanceProfile")?.SelectedItem?.ToString();
        if (profile is null || profile == "Własny") return;
        // Oszczędny gives 15, Płynny gives 60, and any other preset, meaning Zrównoważony, gives
        // 30.
        FindControl<NumericUpDown>("FrameLimit")!.Value = profile == "Oszczędny" ? 15 : profile == "Płynny" ? 60 : 30;
        FindControl<NumericUpDown>("IdleFrameLimit")!.Value = profile == "Oszczędny" ? 5 : 15;
        FindControl<NumericUpDown>("AudioRate")!.Value = profile == "Oszczędny" ? 10 : 20;
        FindControl<CheckBox>("LowerPriority")!.IsChecked = profile == "Oszczędny";
    }
    /// <summary>
    /// Saves the performance settings, then applies them right away to the process priority, every
    /// open wallpaper browser and the editor browser if there is one.
    /// </summary>
    private async void SavePerformanceClick(object? s, RoutedEventArgs e)
    {
        try
        {
            // The fallbacks after ?? apply only when a numeric field has been cleared and its
            // Value is null.
            var settings = new PerformanceSettings
            {
                Fps = (int)(FindControl<NumericUpDown>("FrameLimit")!.Value ?? 30),
                IdleFps = (int)(FindControl<NumericUpDown>("IdleFrameLimit")!.Value ?? 15),
                IdleSeconds = (int)(FindControl<NumericUpDown>("IdleSeconds")!.Value ?? 120),
                AudioFps = (int)(FindControl<NumericUpDown>("AudioRate")!.Value ?? 20),
                Audio = FindControl<CheckBox>("EnableAudio")!.IsChecked == true,
                Media = FindControl<CheckBox>("EnableMedia")!.IsChecked == true,
                SoftwareRendering = FindControl<CheckBox>("SoftwareRender")!.IsChecked == true,
                LowPriority = FindControl<CheckBox>("LowerPriority")!.IsChecked == true,
                PauseMaximized = FindControl<CheckBox>("PauseMaximized")!.IsChecked == true,
                ReducedMotion = FindControl<CheckBox>("ReducedMotion")!.IsChecked == true,
                Profile = FindControl<ComboBox>("PerformanceProfile")?.SelectedItem?.ToString() ?? "Własny"
            };
            settings.Save();
            Process.GetCurrentProcess().PriorityClass = settings.LowPriority ? ProcessPriorityClass.BelowNormal : ProcessPriorityClass.Normal;
            foreach (var session in sessions.Values)
                await session.Browser.ApplyPerformance(settings, null);
            if (editorWeb is not null) await editorWeb.ApplyPerformance(settings, null);
            SaveSettings();
            status.Text = "Ustawienia wydajności zastosowane. Zmiana renderera GPU/CPU zacznie działać po ponownym uruchomieniu programu.";
        }
        catch (Exception x) { status.Text = "Wydajność: " + x.Message; }
    }
    /// <summary>
    /// Parses an update manifest and throws InvalidDataException unless the version parses, the
    /// checksum is 64 hex characters and the download address passes the fixed location checks. A
    /// missing or relative Url throws from the Uri constructor instead.
    /// </summary>
    internal static UpdateManifest ValidateUpdate(string text)
    {
        // Text longer than 65536 characters, or text that begins with '<' after leading
        // whitespace, is rejected before any JSON parsing.
        if (text.Length > 65536 || text.TrimStart().StartsWith("<", StringComparison.Ordinal)) throw new InvalidDataException("Adres aktualizacji zwrócił stronę HTML zamiast manifestu JSON.");
        var manifest = JsonSerializer.Deserialize<UpdateManifest>(text, AetherWall.Library.Json) ?? throw new InvalidDataException("Brak manifestu.");
        if (!Version.TryParse(manifest.Version, out _) || !Regex.IsMatch(manifest.Sha256 ?? "", "^[a-fA-F0-9]{64}$")) throw new InvalidDataException("Niepoprawna wersja lub suma SHA256.");
        var u = new Uri(manifest.Url);
        // The address is rejected if it is not https, is on another host, is outside the expected
        // path, does not end in .zip, contains user info or uses a non-default port.
        if (u.Scheme != "https" || u.Host != "updates.example" || !u.AbsolutePath.StartsWith("/soft/aetherwall/downloads/", StringComparison.Ordinal) || !u.AbsolutePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) || u.UserInfo != "" || !u.IsDefaultPort)
            throw new InvalidDataException("Niepoprawny adres wydania.");
        return manifest;
    }
    /// <summary>
    /// Unpacks a release archive into the stage folder entry by entry and throws at the first entry
    /// that breaks a rule. Files already extracted at that point stay in place.
    /// </summary>
    internal static void ExtractUpdate(string zip, string stage)
    {
        Directory.CreateDirectory(stage);
        using var archive = ZipFile.OpenRead(zip);
        long total = 0; bool app = false;
        // More than 2000 entries are refused before any entry is extracted.
        if (archive.Entries.Count > 2000) throw new InvalidDataException("Za dużo plików wydania.");
        foreach (var entry in archive.Entries)
        {
            var safe = entry.FullName.Replace('\\', '/');
            // Reads the file-type bits from the upper 16 bits of the entry's external attributes;
            // an entry whose type equals 0xA000 is treated as a link.
            var reparse = (entry.ExternalAttributes >> 16 & 0xF000) == 0xA000;
            if (safe.StartsWith("Data/", StringComparison.OrdinalIgnoreCase) || safe.EndsWith("publisher.key", StringComparison.OrdinalIgnoreCase) || reparse) throw new InvalidDataException("Wydanie zawiera dane prywatne lub dowiązania.");
            // The running total uses each entry's declared uncompressed Length and is checked
            // before that entry is written, so the limit stops extraction of an oversized entry
            // before it starts.
            total += entry.Length; if (total > 681574400) throw new InvalidDataException("Rozpakowane wydanie jest za duże.");
            // Each entry's target path is resolved against the stage folder by Library.SafePath
            // before anything is created.
            var path = AetherWall.Library.SafePath(stage, safe);
            if (safe.EndsWith('/')) { Directory.CreateDirectory(path); continue; }
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // CreateNew throws if the file already exists, so a duplicate entry name or a leftover
            // file in the stage folder fails the extraction.
            using (var input = entry.Open()) using (var output = new FileStream(path, FileMode.CreateNew)) input.CopyTo(output);
            // The executable counts only as an exact, case-sensitive top-level entry name. The DLL
            // is checked on disk afterwards instead.
            if (safe == "AetherWall.exe") app = true;
        }
        if (!app || !File.Exists(Path.Combine(stage, "AetherWall.dll"))) throw new InvalidDataException("Brak aplikacji w wydaniu.");
    }
}
