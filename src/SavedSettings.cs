/*
 * Records for saved wallpaper choices, with a string map that starts empty, and a wallpaper paired
 * with its browser host.
 */
#pragma warning disable CA1416
namespace AetherWall;
public record SavedSettings(string Wallpaper, string Monitor, bool Battery, bool Fullscreen, bool Restore, string Catalog)
{
    public Dictionary<string, string> Wallpapers { get; init; } = [];
}
sealed record DesktopSession(Wallpaper Wallpaper, BrowserHost Browser);
