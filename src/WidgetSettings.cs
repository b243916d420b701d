using System.IO;
using System.Text.Json;

namespace AetherWall;

/// <summary>Pozycja widżetu na ekranie, w ułamku szerokości i wysokości monitora.</summary>
public record WidgetPosition(double X, double Y);

/// <summary>Pojedyncze zadanie na liście notatek.</summary>
public record WidgetTask(string Text, bool Done);

/// <summary>Wygląd widżetu poza domyślnym jasny/ciemny — przezroczystość, kolor akcentu i kształt samego widżetu.</summary>
public record WidgetAppearance
{
    public string Theme { get; set; } = "Ciemny";
    public string Accent { get; set; } = "#8FCCF0";
    public double Opacity { get; set; } = 95;
    public double FontSize { get; set; } = 14;
    public double Radius { get; set; } = 20;
    /// <summary>Czy tytuł widżetu jest widoczny nad treścią.</summary>
    public bool Heading { get; set; } = true;
    public bool Shadow { get; set; } = true;
}

/// <summary>Ustawienia widżetów, zapisywane w widgets.json.</summary>
public record WidgetSettings
{
    /// <summary>
    /// Every widget starts hidden until the user turns it on.
    /// </summary>
    public bool Clock { get; set; } = false;
    public bool Note { get; set; } = false;
    public bool Tasks { get; set; } = false;
    public string Size { get; set; } = "Średni";
    public string Theme { get; set; } = "Ciemny";
    /// <summary>Zapamietana tresc notatki — zostaje po zamknieciu aplikacji.</summary>
    public string NoteText { get; set; } = "";

    /// <summary>Wygląd każdego widżetu osobno — nazwa widżetu jest kluczem.</summary>
    public Dictionary<string, WidgetAppearance> Appearance { get; set; } = new()
    {
        ["clock"] = new WidgetAppearance(), ["note"] = new WidgetAppearance(), ["tasks"] = new WidgetAppearance(),
    };

    /// <summary>Lista zadań; domyślnie zawiera jedno przykładowe zadanie.</summary>
    public List<WidgetTask> TaskItems { get; set; } = new() { new WidgetTask("Pierwsze zadanie", false) };

    /// <summary>Pozycja każdego widżetu osobno, w ułamku szerokości i wysokości monitora — da się je swobodnie przesuwać.</summary>
    public Dictionary<string, WidgetPosition> Positions { get; set; } = new()
    {
        ["clock"] = new WidgetPosition(0.72, 0.08),
        ["note"] = new WidgetPosition(0.72, 0.32),
        ["tasks"] = new WidgetPosition(0.72, 0.60),
    };

    /// <summary>Tryb testowy zapisuje ustawienia do osobnego pliku.</summary>
    public static string PathFor(bool test) => Path.Combine(Library.Root, test ? "widgets-selftest.json" : "widgets.json");

    public static WidgetSettings Load(bool test = false)
    {
        // A missing file, a file holding JSON null, or any read or parse error all give defaults,
        // so a corrupt file is silently replaced on the next Save.
        try { if (File.Exists(PathFor(test))) return JsonSerializer.Deserialize<WidgetSettings>(File.ReadAllText(PathFor(test)), Library.Json) ?? new WidgetSettings(); }
        catch { /* uszkodzony plik ustawień — dalej działa z domyślnymi, nie z wyjątkiem */ }
        return new WidgetSettings();
    }

    public void Save(bool test = false)
    {
        // Library.Root may not exist yet on first run, and the write would fail without it.
        Directory.CreateDirectory(Library.Root);
        var path = PathFor(test);
        // Writing to a .tmp file first means a crash mid-write never leaves a half-written
        // widgets.json for Load to find. The old file stays until the move succeeds.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(this, Library.Json));
        // The overwrite flag is needed because the target usually already exists after the first
        // save.
        File.Move(path + ".tmp", path, true);
    }
}
