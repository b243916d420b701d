using Avalonia.Media.Imaging;
using System.IO;
using Avalonia.Platform;

namespace AetherWall;

/// <summary>Pojedyncza tapeta w bibliotece.</summary>
public record Wallpaper(string Id, string Title, string Author, string Description, string Entry, int Version)
{
    /// <summary>
    /// Any value other than "video", including unknown ones, is treated as a web wallpaper by
    /// IsVideo and the labels.
    /// </summary>
    public string Type { get; init; } = "web";

    /// <summary>Czy tapeta jest filmem, a nie stroną.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsVideo => Type == "video";

    /// <summary>False oznacza tapetę bez obsługi widżetów.</summary>
    public bool SupportsWidgets { get; init; } = true;

    /// <summary>Parametry tapety. Puste dla tapet bez nich.</summary>
    public WallpaperProperty[] Properties { get; init; } = [];

    /// <summary>Wymiary, dla których tapeta była projektowana.</summary>
    public DisplaySupport Display { get; init; } = new();

    /// <summary>Folder, w którym leży tapeta na dysku. Ustawiane podczas wczytywania biblioteki.</summary>
    public string Folder { get; set; } = "";

    /// <summary>Bitmapa podglądu wczytana raz i zbuforowana.</summary>
    private Bitmap? preview;

    /// <summary>
    /// The decoded bitmap is runtime state only and is never written to the library JSON.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public Bitmap? PreviewBitmap
    {
        get
        {
            // Only a loaded bitmap is cached. A missing preview returns null uncached, so the file
            // check repeats on every access.
            if (preview is not null) return preview;
            // This wallpaper's preview comes from the app assets and ignores Folder.
            if (Id == "archiveroom")
            {
                // Podgląd tej tapety jest wbudowany w zasoby aplikacji.
                return preview = new Bitmap(AssetLoader.Open(new Uri("avares://AetherWall/Modern/Assets/archiveroom.png")));
            }
            // Podgląd dekodowany od razu do szerokości 480 px.
            var path = Path.Combine(Folder, "preview.png");
            if (!File.Exists(path)) return null;
            // The using releases the file handle once decoding is done.
            using var stream = File.OpenRead(path);
            // The height follows the aspect ratio, so a 1920 × 1080 preview becomes 480 × 270.
            return preview = Bitmap.DecodeToWidth(stream, 480, Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality);
        }
    }

    /// <summary>Etykieta techniczna podglądu: typ pliku i rozdzielczość zapisana w metadanych tapety.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string FormatLabel => $"{(IsVideo ? "MP4" : "WEB")}  /  {Display.Width} × {Display.Height}";

    /// <summary>Jedno słowo wyświetlane jako znacznik WEB/MP4.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string TypeLabel => IsVideo ? "MP4" : "WEB";

    /// <summary>Wiersz pod opisem: liczba parametrów i obsługa widżetów.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string DetailsLabel =>
        $"{Properties.Length} parametrów · {(SupportsWidgets ? "obsługa widżetów" : "bez widżetów")}";

    public override string ToString() => $"{Title}  ·  {Author}";
}
