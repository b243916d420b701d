using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace AetherWall;

/// <summary>One declared customizable option of a wallpaper.</summary>
public record WallpaperProperty
{
    public string Key { get; init; } = "";
    public string Label { get; init; } = "";
    public string Type { get; init; } = "text"; // slider | bool | color | text | choice
    public JsonElement Default { get; init; }
    public double Min { get; init; }
    public double Max { get; init; } = 100;
    public double Step { get; init; } = 1;
    public string[] Options { get; init; } = Array.Empty<string>();
}

/// <summary>Resolution and display support declared by a wallpaper.</summary>
public record DisplaySupport
{
    public int Width { get; init; } = 1920;
    public int Height { get; init; } = 1080;
    public int MinWidth { get; init; }
    public int MinHeight { get; init; }
    public string[] AspectRatios { get; init; } = Array.Empty<string>();
    public bool Responsive { get; init; } = true;
}

/// <summary>Saved choices for one wallpaper (no monitor = global settings).</summary>
public record WallpaperOptions
{
    public string Fit { get; set; } = "responsive"; // responsive | contain | cover
    public int Width { get; set; } = 1920;
    public int Height { get; set; } = 1080;
    public Dictionary<string, JsonElement> Values { get; set; } = new();

    /// <summary>
    /// Per-monitor files add a dash and the first 12 hex characters of the SHA-256 of the monitor
    /// name to the id; the global file has no suffix.
    /// </summary>
    static string SettingsPath(Wallpaper w, string? monitor) => Path.Combine(Library.Root,
        "WallpaperSettings", w.Id + (monitor == null ? "" : "-" + Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(monitor))).Substring(0, 12)) + ".json");

    /// <summary>
    /// Load options, checking a per-monitor override first, then global, then defaults.
    /// Every value is validated against the wallpaper's declared property constraints;
    /// missing, malformed or out-of-range saved values are replaced by the declared defaults
    /// where a default exists.
    /// </summary>
    public static WallpaperOptions Load(Wallpaper w, string? monitor = null)
    {
        var o = new WallpaperOptions { Width = w.Display.Width, Height = w.Display.Height };
        var path = SettingsPath(w, monitor);                       // monitor override first
        // The global file is used only when the monitor file is missing; an unreadable monitor
        // file yields defaults instead.
        if (!File.Exists(path) && monitor != null) path = SettingsPath(w, null); // global fallback
        try
        {
            if (File.Exists(path))
                o = JsonSerializer.Deserialize<WallpaperOptions>(File.ReadAllText(path), Library.Json) ?? o;
        }
        catch { /* keep defaults */ }
        // Besides bounding sizes, this keeps Width and Height positive so Layout never divides by
        // zero.
        o.Width = Math.Clamp(o.Width, 320, 16384);
        o.Height = Math.Clamp(o.Height, 240, 16384);
        if (o.Fit != "responsive" && o.Fit != "contain" && o.Fit != "cover") o.Fit = "responsive";
        // A saved "values": null would otherwise break the loop below.
        o.Values ??= new();
        foreach (var prop in w.Properties)
        {
            // Validate saved value against declared constraints; use the default if invalid.
            bool valid = o.Values.TryGetValue(prop.Key, out var saved);
            if (valid)
            {
                // The ValueKind check must come first, because TryGetDouble and GetString throw on
                // elements of another kind.
                valid = prop.Type switch
                {
                    "slider" => saved.ValueKind == JsonValueKind.Number
                        && saved.TryGetDouble(out var d) && double.IsFinite(d)
                        && d >= prop.Min && d <= prop.Max,
                    "bool" => saved.ValueKind is JsonValueKind.True or JsonValueKind.False,
                    "choice" => saved.ValueKind == JsonValueKind.String
                        && prop.Options.Contains(saved.GetString()),
                    "color" => saved.ValueKind == JsonValueKind.String
                        && Regex.IsMatch(saved.GetString() ?? "", @"^#[0-9a-fA-F]{6}$"),
                    _ => saved.ValueKind == JsonValueKind.String,
                };
            }
            // Without a declared default, an invalid saved value is left as found; undeclared keys
            // are kept untouched.
            if (!valid && prop.Default.ValueKind != JsonValueKind.Undefined)
                o.Values[prop.Key] = prop.Default.Clone();
        }
        return o;
    }

    public void Save(Wallpaper w, string? monitor = null)
    {
        var path = SettingsPath(w, monitor);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, Library.Json));
    }

    /// <summary>Where the declared viewport sits in the actual desktop area (x, y, w, h, scale).</summary>
    public static (int X, int Y, int W, int H, double Scale) Layout(
        int width, int height, WallpaperOptions o)
    {
        if (o.Fit == "responsive") return (0, 0, width, height, 1);
        // O.Width and o.Height must be positive, as Load ensures. For a 1920x1200 desktop and a
        // 1920x1080 viewport, contain gives s=1 at (0,60), while cover gives s≈1.111 and 2133x1200
        // at (-106,0).
        var sx = (double)width / o.Width; var sy = (double)height / o.Height;
        var s = o.Fit == "cover" ? Math.Max(sx, sy) : Math.Min(sx, sy);
        var w = (int)Math.Round(o.Width * s); var h = (int)Math.Round(o.Height * s);
        return ((width - w) / 2, (height - h) / 2, w, h, Math.Clamp(s, 0.25, 5));
    }
}
