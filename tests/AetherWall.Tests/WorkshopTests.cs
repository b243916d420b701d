/*
 * Tests the Workshop page against two catalogs. One is the local workshop server that the page
 * itself starts. The other is Server, an in-process HttpListener that serves an HTML page, a
 * one-item catalog and a body that is not a zip. Start and Install drive the UI as a user would
 * and wait on the Status text; Install also confirms the dialog that the window opens as an owned
 * window. Each test goes from publishing or refreshing to installing, then checks what reaches the
 * library.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Avalonia.Controls;
using static AetherWall.Tests.TestApp;

namespace AetherWall.Tests;

/// <summary>The Workshop page's code against the local workshop server (node Workshop/server.cjs).</summary>
public class WorkshopTests
{
    /// <summary>
    /// Reads a null status as empty, so the string checks and failure messages need no null
    /// handling.
    /// </summary>
    static string Status(Window window) => Find<TextBlock>(window, "Status").Text ?? "";

    static async Task Start(ModernWindow window)
    {
        // Deleting the server's catalog.json under the test output's Workshop/data folder makes
        // each start begin with an empty catalog.
        var data = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "Workshop", "data")).FullName;
        File.Delete(Path.Combine(data, "catalog.json"));
        Click(window, "Uruchom lokalny workshop");
        // The server counts as ready once the status ends with " paczek." and the Publisher box
        // holds a 64-character key.
        Assert.True(await Until(() => Status(window).EndsWith(" paczek.") && Find<TextBox>(window, "Publisher").Text?.Length == 64), Status(window));
    }

    /// <summary>Chooses the item, clicks Zainstaluj and accepts the dialog that asks first.</summary>
    static async Task Install(ModernWindow window, string title)
    {
        var list = Find<ListBox>(window, "WorkshopList");
        // Takes the last item with this title, so when titles repeat, the one listed last is
        // installed.
        list.SelectedItem = list.Items.OfType<WorkshopItem>().Last(i => i.Title == title);
        Click(window, "Zainstaluj");
        // The first click only opens a confirmation window owned by the manager; clicking its own
        // Zainstaluj button starts the install.
        Assert.True(await Until(() => window.OwnedWindows.Count == 1));
        Click(window.OwnedWindows[0], "Zainstaluj");
    }

    [Fact]
    public Task APublishedWallpaperIsListedAndInstallsIntoTheLibrary() => Ui(async () =>
    {
        var window = Manager();
        await Start(window);
        // Selects aurora, the second built-in, as the wallpaper to publish.
        Find<ListBox>(window, "LibraryList").SelectedIndex = 1;
        Click(window, "Opublikuj wybraną tapetę");
        var list = Find<ListBox>(window, "WorkshopList");
        Assert.True(await Until(() => list.Items.OfType<WorkshopItem>().Any(i => i.Title == "Zorza polarna")), Status(window));
        await Install(window, "Zorza polarna");
        Assert.True(await Until(() => Status(window) == "Tapeta zainstalowana z workshopu."), Status(window));
        // The installed copy sits under Library.Installed and adds a third library entry beside
        // the two built-ins.
        Assert.Contains(Library.List(), w => w.Id == "aurora" && w.Folder.StartsWith(Library.Installed));
        Assert.Equal(3, Find<ListBox>(window, "LibraryList").ItemCount);
    });

    [Fact]
    public Task BadAddressesHtmlAWrongChecksumAndAWrongKeyAreRefused() => Ui(async () =>
    {
        var window = Manager();
        var catalog = Find<TextBox>(window, "Catalog");
        // Plain HTTP to a remote host is refused by the address check.
        catalog.Text = "http://example.com/catalog.json";
        Click(window, "Odśwież");
        Assert.True(await Until(() => Status(window) == "Workshop: Użyj HTTPS lub lokalnego adresu HTTP."), Status(window));

        using var server = new Server();
        // Server.Address ends with '/', so request paths are appended directly.
        catalog.Text = server.Address + "page";
        Click(window, "Odśwież");
        Assert.True(await Until(() => Status(window).Contains("stronę HTML")), Status(window));
        catalog.Text = server.Address + "catalog.json";
        Click(window, "Odśwież");
        Assert.True(await Until(() => Status(window) == "Workshop: 1 paczek."), Status(window));
        await Install(window, "Podrobiona");
        Assert.True(await Until(() => Status(window) == "Instalacja: Suma kontrolna paczki nie zgadza się."), Status(window));
        // A checksum mismatch must leave nothing under the installed folder.
        Assert.False(Directory.Exists(Library.Installed) && Directory.EnumerateFileSystemEntries(Library.Installed).Any());

        await Start(window);
        // Replacing the publisher key makes the server answer 403 to the publish request.
        Find<TextBox>(window, "Publisher").Text = "wrong-key";
        Click(window, "Opublikuj wybraną tapetę");
        Assert.True(await Until(() => Status(window).StartsWith("Publikowanie:") && Status(window).Contains("403")), Status(window));
    });

    /// <summary>A catalog on this machine that answers HTML at /page and lists a package whose checksum is wrong.</summary>
    sealed class Server : IDisposable
    {
        readonly HttpListener listener = new();
        public readonly string Address;
        public Server()
        {
            // Binding a TcpListener to port 0 gets a free port from the system; it is released and
            // the same port is handed to HttpListener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Address = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            listener.Prefixes.Add(Address);
            listener.Start();
            // Answers requests in the background while the listener runs; Dispose closes the
            // listener, which ends the loop.
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    // /catalog.json lists one package at the relative url package.zip, whose
                    // stated checksum does not match the bytes served for it. Any other path,
                    // including the package, gets bytes that begin like a zip but are not one.
                    var body = Encoding.UTF8.GetBytes(context.Request.Url!.AbsolutePath switch
                    {
                        "/page" => "<!DOCTYPE html><html><body>Workshop</body></html>",
                        "/catalog.json" => $$"""{"items":[{"title":"Podrobiona","author":"Ktoś","description":"","url":"package.zip","sha256":"{{new string('0', 64)}}"}]}""",
                        _ => "PK not really a zip",
                    });
                    await context.Response.OutputStream.WriteAsync(body);
                    // Closing the response sends it to the client and frees the context.
                    context.Response.Close();
                }
            });
        }
        public void Dispose() => listener.Close();
    }
}
