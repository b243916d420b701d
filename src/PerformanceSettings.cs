/*
 * Keeps the frame-rate, idle, audio and rendering options in performance.json under Library.Root.
 * Load returns defaults when the file is missing, cannot be read or parsed, or deserializes to
 * null. Save clamps the rates into range before it writes.
 */
using System.Text.Json;

namespace AetherWall;

public record PerformanceSettings
{
    public int Fps { get; set; } = 30;
    public int IdleFps { get; set; } = 15;
    public int IdleSeconds { get; set; } = 120;
    public int AudioFps { get; set; } = 20;
    public bool Audio { get; set; } = true;
    public bool Media { get; set; } = true;
    public bool SoftwareRendering { get; set; }
    public bool LowPriority { get; set; }
    public bool PauseMaximized { get; set; }
    public bool ReducedMotion { get; set; }
    public string Profile { get; set; } = "Zrównoważony";

    public static PerformanceSettings Load()
    {
        try
        {
            var path = Path.Combine(Library.Root, "performance.json");
            // Any read or parse exception is swallowed by the catch below, so a corrupt file
            // yields a fresh default instance.
            if (File.Exists(path)) return JsonSerializer.Deserialize<PerformanceSettings>(File.ReadAllText(path), Library.Json) ?? new();
        }
        catch { }
        return new();
    }
    public void Save()
    {
        // IdleFps is clamped after Fps, so its upper bound is the already-clamped value: Fps 200
        // and IdleFps 150 both become 120.
        Fps = Math.Clamp(Fps, 5, 120); IdleFps = Math.Clamp(IdleFps, 5, Fps);
        AudioFps = Math.Clamp(AudioFps, 5, 60); IdleSeconds = Math.Clamp(IdleSeconds, 10, 3600);
        Directory.CreateDirectory(Library.Root);
        File.WriteAllText(Path.Combine(Library.Root, "performance.json"), JsonSerializer.Serialize(this, Library.Json));
    }
    // Software renderer initialises process-wide (cannot change at runtime): resolved once.
    public static readonly bool StartupSoftware = Load().SoftwareRendering;
}
