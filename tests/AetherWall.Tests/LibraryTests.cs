/*
 * Checks Library, WallpaperOptions, PerformanceSettings and the update helpers of ModernWindow
 * directly, without a window. Packages are built on the fly by Zip, and each refusal is expected
 * as an InvalidDataException, some with their exact Polish message. Tests that install something
 * call CleanData first, so Library.Installed holds only what that test put there and assertions on
 * its folders and on the order from List hold.
 */
using System.IO.Compression;
using System.Text.Json;
using static AetherWall.Tests.TestApp;

namespace AetherWall.Tests;

/// <summary>The library's rules, import and export as ImportClick and ExportClick call them.</summary>
public class LibraryTests
{
    /// <summary>
    /// Entry names are written exactly as given, including ones such as "../evil.txt", so that
    /// escaping archives can be built for the refusal tests.
    /// </summary>
    static string Zip(params (string Name, string Text)[] entries)
    {
        var path = Path.Combine(Temp(), "package.zip");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, text) in entries)
            using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write(text);
        return path;
    }

    /// <summary>
    /// The upper-case ID and TITLE keys are what the case-insensitive reading is tested against.
    /// </summary>
    const string Manifest = """{"ID":"imported","TITLE":"Zaimportowana","author":"Test","description":"Opis","entry":"index.html","version":2}""";

    [Fact]
    public void ReadTakesTheManifestCaseInsensitivelyAndRefusesWhatCannotRun()
    {
        var folder = Temp();
        File.WriteAllText(Path.Combine(folder, "wallpaper.json"), Manifest);
        File.WriteAllText(Path.Combine(folder, "index.html"), "<p>");
        var w = Library.Read(folder);
        // Read keeps the folder it was given as Folder, and takes Version 2 from the manifest's
        // number.
        Assert.Equal(("imported", "Zaimportowana", 2, folder), (w.Id, w.Title, w.Version, w.Folder));

        File.Delete(Path.Combine(folder, "index.html"));
        Assert.Throws<InvalidDataException>(() => Library.Read(folder));
        // An id of "../up" would name a folder outside the library, so Read refuses it even though
        // index.html exists again.
        File.WriteAllText(Path.Combine(folder, "wallpaper.json"), Manifest.Replace("imported", "../up"));
        Assert.Throws<InvalidDataException>(() => Library.Read(folder));
        Assert.Equal("Paczka nie zawiera pliku wallpaper.json.", Assert.Throws<InvalidDataException>(() => Library.Read(Temp())).Message);
    }

    [Fact]
    public void ListPutsBuiltInsFirstInFolderOrderThenInstalledAndSkipsBrokenFolders()
    {
        CleanData();
        // A folder with no wallpaper.json must be skipped by List, not make it throw.
        Directory.CreateDirectory(Path.Combine(Library.Installed, "broken"));
        Library.Import(Zip(("wallpaper.json", Manifest), ("index.html", "<p>")));
        // The built-ins come first, in folder order, and the imported package comes after them.
        Assert.Equal(["archiveroom", "aurora", "imported"], Library.List().Select(w => w.Id));
    }

    [Fact]
    public void SafePathKeepsPathsInsideTheirRoot()
    {
        var root = Temp();
        Assert.Equal(Path.Combine(root, "a", "b.txt"), Library.SafePath(root, "a/b.txt"));
        // A parent step, a nested escape, an absolute path and an empty name are all refused.
        foreach (var outside in new[] { "../evil.txt", "a/../../evil.txt", "/etc/passwd", "" })
            Assert.Throws<InvalidDataException>(() => Library.SafePath(root, outside));
    }

    [Fact]
    public void AnImportedFilmBecomesAVideoWallpaperWithItsParameters()
    {
        CleanData();
        var w = Library.Import(Film("Mój film.mp4"));
        Assert.True(w.IsVideo);
        // The title comes from the file name without its extension, and the film is stored under
        // the fixed name video.mp4.
        Assert.Equal("Mój film", w.Title);
        Assert.Equal(15, w.Properties.Length);
        Assert.True(File.Exists(Path.Combine(w.Folder, "video.mp4")));
        Assert.Contains(Library.List(), x => x.Id == w.Id);
    }

    [Fact]
    public void AnExportedWallpaperImportsBackAsTheSameWallpaperReplacingAnEarlierInstall()
    {
        CleanData();
        var aurora = BuiltIn("aurora");
        var zip = Path.Combine(Temp(), "aurora.zip");
        // Exporting twice to the same path must overwrite the archive rather than fail.
        Library.Export(aurora, zip);
        Library.Export(aurora, zip);
        Library.Import(zip);
        // The second import replaces the first, so the result is a single folder named after the
        // id under Installed.
        var w = Library.Import(zip);
        Assert.Equal((aurora.Id, aurora.Title, aurora.Properties.Length), (w.Id, w.Title, w.Properties.Length));
        Assert.Equal(Path.Combine(Library.Installed, "aurora"), w.Folder);
        Assert.Equal(File.ReadAllBytes(Path.Combine(aurora.Folder, "index.html")), File.ReadAllBytes(Path.Combine(w.Folder, "index.html")));
        Assert.Single(Directory.GetDirectories(Library.Installed));
    }

    [Fact]
    public void ImportRefusesWhatIsNotAFilmOrASafePackage()
    {
        CleanData();
        var fake = Path.Combine(Temp(), "film.mp4");
        File.WriteAllText(fake, "to nie jest film MP4");
        Assert.Equal("Plik nie zawiera poprawnego kontenera MP4.", Assert.Throws<InvalidDataException>(() => Library.Import(fake)).Message);
        var escaping = Zip(("wallpaper.json", Manifest), ("index.html", "<p>"), ("../evil.txt", "x"));
        Assert.Throws<InvalidDataException>(() => Library.Import(escaping));
        // The refused archive must leave nothing behind, not even the entries before the escaping
        // one.
        Assert.False(File.Exists(Path.Combine(Library.Root, "evil.txt")));
        Assert.Equal("Paczka nie zawiera pliku wallpaper.json.", Assert.Throws<InvalidDataException>(() => Library.Import(Zip(("index.html", "<p>")))).Message);
        // A file that is neither a film nor a package is refused by its extension alone. Such a
        // file does not even exist at that path.
        Assert.Throws<InvalidDataException>(() => Library.Import(Path.ChangeExtension(fake, ".txt")));
        // None of the failed imports above left a folder behind.
        Assert.Empty(Directory.GetDirectories(Library.Installed));
    }

    [Fact]
    public void OptionsLoadPrefersTheMonitorFileAndReplacesInvalidValuesWithDefaults()
    {
        CleanData();
        var w = BuiltIn("archiveroom");
        // This shared file has no monitor name. DISPLAY2 has no file of its own, so it falls back
        // to these values, cover and 75.
        new WallpaperOptions { Fit = "cover", Values = { ["brightness"] = JsonSerializer.SerializeToElement(75) } }.Save(w);
        new WallpaperOptions
        {
            Fit = "zoom", Width = 10, Height = 99999,
            Values = { ["brightness"] = JsonSerializer.SerializeToElement(999), ["season"] = JsonSerializer.SerializeToElement("Monsun"),
                       ["showClock"] = JsonSerializer.SerializeToElement("tak"), ["color"] = JsonSerializer.SerializeToElement("red") }
        }.Save(w, "DISPLAY1");
        Assert.Equal("cover", WallpaperOptions.Load(w, "DISPLAY2").Fit);
        Assert.Equal(75, WallpaperOptions.Load(w, "DISPLAY2").Values["brightness"].GetDouble());
        var own = WallpaperOptions.Load(w, "DISPLAY1");
        // The unknown fit "zoom" comes back as responsive, Width 10 comes back as 320, and Height
        // 99999 comes back as 16384.
        Assert.Equal(("responsive", 320, 16384), (own.Fit, own.Width, own.Height));
        // Each of the four stored values comes back as its property's declared Default.
        foreach (var key in new[] { "brightness", "season", "showClock", "color" })
            Assert.Equal(w.Properties.First(p => p.Key == key).Default.GetRawText(), own.Values[key].GetRawText());
    }

    [Fact]
    public void LayoutPlacesTheDeclaredViewportForEachFit()
    {
        var o = new WallpaperOptions { Width = 1920, Height = 1080 };
        // With the default fit, the viewport fills the whole 1920x1200 screen at scale 1.
        Assert.Equal((0, 0, 1920, 1200, 1.0), WallpaperOptions.Layout(1920, 1200, o));
        o.Fit = "contain";
        // In contain mode, the 1080-high viewport is centred vertically: (1200 − 1080) / 2 = 60.
        Assert.Equal((0, 60, 1920, 1080, 1.0), WallpaperOptions.Layout(1920, 1200, o));
        o.Fit = "cover";
        var cover = WallpaperOptions.Layout(1920, 1200, o);
        // In cover mode, the scale is 1200/1080 ≈ 1.111. Width is 1920 × 1.111 ≈ 2133.3 and the
        // offset is (1920 − 2133.3) / 2 ≈ −106.7, which are asserted as 2133 and −106.
        Assert.Equal((-106, 0, 2133, 1200), (cover.X, cover.Y, cover.W, cover.H));
        Assert.Equal(1200 / 1080.0, cover.Scale, 6);
    }

    [Fact]
    public void PerformanceSaveClampsTheLimitsBeforeWriting()
    {
        CleanData();
        new PerformanceSettings { Fps = 200, IdleFps = 150, AudioFps = 1, IdleSeconds = 5 }.Save();
        var p = PerformanceSettings.Load();
        // Fps and IdleFps 200 and 150 both come back as 120, AudioFps 1 rises to 5, and
        // IdleSeconds 5 rises to 10.
        Assert.Equal((120, 120, 5, 10), (p.Fps, p.IdleFps, p.AudioFps, p.IdleSeconds));
        new PerformanceSettings { Fps = 20, IdleFps = 60 }.Save();
        // IdleFps is also held at or below Fps, so 60 with an Fps of 20 becomes 20.
        Assert.Equal(20, PerformanceSettings.Load().IdleFps);
    }

    [Fact]
    public void ValidateUpdateAcceptsOnlyAWellFormedManifestFromTheDownloadHost()
    {
        // This local Manifest hides the class constant. It builds a valid update manifest whose
        // fields can be broken one at a time, with a 64-character sha256 by default.
        string Manifest(string version = "2.0.1", string url = "https://updates.example/soft/aetherwall/downloads/AetherWall-2.0.1.zip", string? sha = null) =>
            JsonSerializer.Serialize(new { version, url, sha256 = sha ?? new string('a', 64), notes = "Nowości" });
        Assert.Equal("2.0.1", ModernWindow.ValidateUpdate(Manifest()).Version);
        // Each of these is refused: a page instead of JSON, a non-numeric version, a short hash,
        // another host, plain http, a non-.zip file and an explicit port.
        foreach (var bad in new[] { "<!DOCTYPE html><html>", Manifest(version: "dwa"), Manifest(sha: "abc"),
                     Manifest(url: "https://evil.example/soft/aetherwall/downloads/a.zip"), Manifest(url: "http://updates.example/soft/aetherwall/downloads/a.zip"),
                     Manifest(url: "https://updates.example/soft/aetherwall/downloads/a.exe"), Manifest(url: "https://updates.example:8443/soft/aetherwall/downloads/a.zip") })
            Assert.Throws<InvalidDataException>(() => ModernWindow.ValidateUpdate(bad));
    }

    [Fact]
    public void ExtractUpdateStagesARealReleaseAndRefusesPrivateDataAndEscapes()
    {
        var stage = Path.Combine(Temp(), "stage");
        // A release with the executable, its dll and a Wallpapers folder is staged with its folder
        // layout kept.
        ModernWindow.ExtractUpdate(Zip(("AetherWall.exe", "exe"), ("AetherWall.dll", "dll"), ("Wallpapers/aurora/index.html", "<p>")), stage);
        Assert.True(File.Exists(Path.Combine(stage, "Wallpapers", "aurora", "index.html")));
        // These are refused: files under Data or Workshop/data, an entry outside the stage, and a
        // release that lacks the dll.
        foreach (var release in new[] {
                     Zip(("AetherWall.exe", "exe"), ("AetherWall.dll", "dll"), ("Data/settings.json", "{}")),
                     Zip(("AetherWall.exe", "exe"), ("AetherWall.dll", "dll"), ("Workshop/data/publisher.key", "k")),
                     Zip(("AetherWall.exe", "exe"), ("AetherWall.dll", "dll"), ("../outside.txt", "x")),
                     Zip(("AetherWall.exe", "exe")) })
            Assert.Throws<InvalidDataException>(() => ModernWindow.ExtractUpdate(release, Path.Combine(Temp(), "stage")));
    }
}
