using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace AetherWall;

/// <summary>Biblioteka tapet: wbudowane obok programu i zainstalowane w folderze danych.</summary>
public static class Library
{
    public static string Root => Path.Combine(AppContext.BaseDirectory, "Data");
    public static string Installed => Path.Combine(Root, "Wallpapers");
    public static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };

    public static string Hash(string file)
    {
        using var stream = File.OpenRead(file);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    /// <summary>Reads wallpaper.json; the Id becomes a host name and a folder name, so it is kept to one plain label.</summary>
    public static Wallpaper Read(string folder)
    {
        var file = Path.Combine(folder, "wallpaper.json");
        if (!File.Exists(file)) throw new InvalidDataException("Paczka nie zawiera pliku wallpaper.json.");
        var w = JsonSerializer.Deserialize<Wallpaper>(File.ReadAllText(file), Json) ?? throw new InvalidDataException("Niepoprawny plik wallpaper.json.");
        if (!Regex.IsMatch(w.Id ?? "", "^[a-z0-9][a-z0-9-]{0,62}$")) throw new InvalidDataException("Niepoprawny identyfikator tapety.");
        if (!File.Exists(SafePath(folder, w.Entry ?? ""))) throw new InvalidDataException("Brak pliku tapety: " + w.Entry);
        w.Folder = Path.GetFullPath(folder);
        return w;
    }

    /// <summary>Built-in wallpapers first, then installed ones, each in folder-name order; unreadable folders are skipped.</summary>
    public static List<Wallpaper> List()
    {
        var list = new List<Wallpaper>();
        foreach (var root in new[] { Path.Combine(AppContext.BaseDirectory, "Wallpapers"), Installed })
        {
            if (!Directory.Exists(root)) continue;
            foreach (var folder in Directory.GetDirectories(root).Order(StringComparer.Ordinal))
            {
                if (Path.GetFileName(folder).StartsWith('.')) continue;
                try { list.Add(Read(folder)); } catch { }
            }
        }
        return list;
    }

    public static Wallpaper Import(string path)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension == ".mp4") return VideoProject.Import(path);
        if (extension != ".zip") throw new InvalidDataException("Wybierz paczkę ZIP lub film MP4.");
        Directory.CreateDirectory(Installed);
        var stage = Path.Combine(Installed, ".import-" + Guid.NewGuid().ToString("N"));
        try
        {
            using (var archive = ZipFile.OpenRead(path))
            {
                foreach (var entry in archive.Entries)
                {
                    var name = entry.FullName.Replace('\\', '/');
                    var target = SafePath(stage, name);
                    if (name.EndsWith('/')) { Directory.CreateDirectory(target); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    entry.ExtractToFile(target, true);
                }
            }
            var w = Read(stage);
            var destination = SafePath(Installed, w.Id);
            if (Directory.Exists(destination)) Directory.Delete(destination, true);
            Directory.Move(stage, destination);
            w.Folder = destination;
            return w;
        }
        finally { if (Directory.Exists(stage)) Directory.Delete(stage, true); }
    }

    public static void Export(Wallpaper w, string zip)
    {
        if (File.Exists(zip)) File.Delete(zip);
        ZipFile.CreateFromDirectory(w.Folder, zip);
    }

    public static string SafePath(string root, string relative)
    {
        var full = Path.GetFullPath(Path.Combine(root, relative));
        var inside = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(inside, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            throw new InvalidDataException("Ścieżka wychodzi poza folder tapety: " + relative);
        return full;
    }
}
