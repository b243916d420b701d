/*
 * Validates an MP4 file, installs it as a new video wallpaper project under Library.Installed, and
 * builds the HTML player page for such a project. Import checks the file header, then stages a
 * copy of the video and a serialized wallpaper.json in a temporary folder. It reads that folder
 * back through Library.Read and then moves it into place. Player loads an embedded HTML template
 * and injects the project's escaped video URL. Properties is the settings list given to each
 * imported project.
 */
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace AetherWall;

/// <summary>Import projektów MP4 oraz przygotowanie offline playera.
/// Tekst playera jest osadzony w zasobach; projekt zawiera już video.mp4.</summary>
public static class VideoProject
{
    /// <summary>Weryfikuje format i tworzy z pliku nowy, niezależny zainstalowany projekt.</summary>
    public static Wallpaper Import(string source)
    {
        // A missing file and a zero-length file both raise the same exception.
        if (!File.Exists(source) || new FileInfo(source).Length == 0)
            throw new InvalidDataException("Plik MP4 jest pusty.");

        using (FileStream f = File.OpenRead(source))
        {
            Span<byte> h = stackalloc byte[12];
            // MP4/MOV zaczyna się od box rozmiaru i obowiązkowego box ftyp.
            int n = f.Read(h);
            // Bytes 4 to 7 must be the ASCII box type "ftyp". A short read of fewer than 12 bytes
            // is rejected too.
            if (n < 12 || System.Text.Encoding.ASCII.GetString(h.Slice(4, 4)) != "ftyp")
                throw new InvalidDataException("Plik nie zawiera poprawnego kontenera MP4.");
        }
        Directory.CreateDirectory(Library.Installed);
        // The GUID in "N" format has 32 hex digits and no hyphens, so the id is unique and usable
        // as a folder name.
        string id = "video-" + Guid.NewGuid().ToString("N");
        string tmp = Path.Combine(Library.Installed, ".import-" + id);
        string dest = Path.Combine(Library.Installed, id);
        Directory.CreateDirectory(tmp);
        try
        {
            File.Copy(source, Path.Combine(tmp, "video.mp4"));
            var w = new Wallpaper(id, Path.GetFileNameWithoutExtension(source), "Lokalnie",
                "Projekt MP4 z efektami, audio i widżetami.", "video.mp4", 1) { Type = "video", Properties = Properties };
            File.WriteAllText(Path.Combine(tmp, "wallpaper.json"),
                JsonSerializer.Serialize(w, new JsonSerializerOptions(Library.Json) { PropertyNamingPolicy = JsonNamingPolicy.CamelCase }));
            // The result is discarded. If this read throws, the finally block deletes the staging
            // folder, so no project appears under dest.
            Library.Read(tmp);
            // After a successful move the staging path no longer exists, so the finally block has
            // nothing to delete.
            Directory.Move(tmp, dest);
            return Library.Read(dest);
        }
        finally { if (Directory.Exists(tmp)) Directory.Delete(tmp, true); }
    }

    /// <summary>Zwraca HTML playera z adresem filmu w wirtualnym hoście projektu.</summary>
    public static string Player(Wallpaper w)
    {
        using (Stream stream = typeof(VideoProject).Assembly.GetManifestResourceStream("AetherWall.Modern.VideoPlayer.html")!)
        using (var reader = new StreamReader(stream))
        {
            string source = "https://" + w.Id + ".archivedesk.local/" + string.Join("/", w.Entry.Replace('\\', '/').Split('/').EscapeSegments());
            // Serializing wraps the URL in a quoted JSON string literal, so the placeholder
            // receives a complete string literal.
            return reader.ReadToEnd().Replace("__VIDEO_SOURCE__", JsonSerializer.Serialize(source));
        }
    }

    /// <summary>
    /// Escaping each segment on its own encodes spaces and reserved characters while keeping the
    /// joining slashes as path separators.
    /// </summary>
    private static string[] EscapeSegments(this string[] segments) => Array.ConvertAll(segments, Uri.EscapeDataString);

    /// <summary>
    /// Parsed once at type initialization. Import assigns this same array instance to every
    /// wallpaper it creates.
    /// </summary>
    public static readonly WallpaperProperty[] Properties = JsonSerializer.Deserialize<WallpaperProperty[]>("""
[
{"key":"loop","label":"Odtwarzaj w pętli","type":"bool","default":true},
{"key":"muted","label":"Wycisz dźwięk filmu","type":"bool","default":true},
{"key":"volume","label":"Głośność filmu (%)","type":"slider","min":0,"max":100,"step":5,"default":30},
{"key":"speed","label":"Prędkość odtwarzania (%)","type":"slider","min":25,"max":200,"step":5,"default":100},
{"key":"videoFit","label":"Dopasowanie filmu","type":"choice","options":["Wypełnij","Cały film","Rozciągnij"],"default":"Wypełnij"},
{"key":"brightness","label":"Jasność (%)","type":"slider","min":20,"max":180,"step":5,"default":100},
{"key":"contrast","label":"Kontrast (%)","type":"slider","min":20,"max":180,"step":5,"default":100},
{"key":"saturation","label":"Nasycenie (%)","type":"slider","min":0,"max":200,"step":5,"default":100},
{"key":"blur","label":"Rozmycie (px)","type":"slider","min":0,"max":20,"step":1,"default":0},
{"key":"tint","label":"Kolor poświaty","type":"color","default":"#729BE8"},
{"key":"tintStrength","label":"Siła koloru (%)","type":"slider","min":0,"max":60,"step":5,"default":0},
{"key":"particles","label":"Ruchome cząsteczki","type":"bool","default":false},
{"key":"particleCount","label":"Liczba cząsteczek","type":"slider","min":10,"max":100,"step":10,"default":40},
{"key":"audioReactive","label":"Poświata reagująca na audio systemowe","type":"bool","default":false},
{"key":"parallax","label":"Ruch filmu za kursorem","type":"bool","default":false}
]
""", Library.Json)!;
}
