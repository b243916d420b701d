/*
 * Immutable records hold a catalog as an array of workshop entries, each with display text, a URL
 * and a hash string.
 */
using System.Text.Json;
using System.Security.Cryptography;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.Themes.Fluent;
using Avalonia.Styling;

namespace AetherWall;

public record Catalog(WorkshopItem[] Items);
public record WorkshopItem(string Title, string Author, string Description, string Url, string Sha256)
{
    /// <summary>
    /// Title and author are joined by a middle dot, so "Dunes" by "ash" gives "Dunes · ash".
    /// </summary>
    public override string ToString() => $"{Title} · {Author}";
}
