/*
 * Checks that the update button finds the newest release on a local node stub and shows its notes.
 * The test runs in two processes. In the test runner it builds a releases folder, starts the stub,
 * and reads the settings the stub prints as its first line. It then reruns itself through RunAlone
 * with those settings as environment variables. In that child, where Alone is true, it clicks the
 * button and checks the status text and the install button. The stub is killed whatever the
 * child's result.
 */
using System.Diagnostics;
using System.IO.Compression;
using Avalonia.Controls;
using static AetherWall.Tests.TestApp;

namespace AetherWall.Tests;

/// <summary>„Sprawdź aktualizacje” against the update server's stand-in (node stubs/update-server.cjs).</summary>
public class UpdateTests
{
    /// <summary>The program reads HTTPS_PROXY and SSL_CERT_FILE once, so the check runs in a test process of its own.</summary>
    [Fact]
    public async Task TheNewestReleaseIsOfferedWithItsNotes()
    {
        if (!Alone)
        {
            var releases = Temp();
            // Two zipped releases, each holding exe and dll entries, give the stub an older and a
            // newer version; only 1.2.0 gets a notes file.
            foreach (var version in new[] { "1.1.0", "1.2.0" })
                using (var zip = ZipFile.Open(Path.Combine(releases, $"AetherWall-{version}.zip"), ZipArchiveMode.Create))
                    foreach (var name in new[] { "AetherWall.exe", "AetherWall.dll" }) zip.CreateEntry(name);
            File.WriteAllText(Path.Combine(releases, "AetherWall-1.2.0.txt"), "Nowe tapety");
            // Five levels up from the test build output (bin, configuration and framework folders
            // under tests/AetherWall.Tests) is the repository root holding stubs.
            var script = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "stubs", "update-server.cjs"));
            // Port 0 lets the stub pick a free port, which it reports in the line read below.
            var info = new ProcessStartInfo("node") { ArgumentList = { script }, RedirectStandardOutput = true, Environment = { ["AETHERWALL_RELEASES"] = releases, ["AETHERWALL_UPDATE_PORT"] = "0" } };
            using var server = Process.Start(info)!;
            try
            {
                // Reads the first line as space-separated NAME=VALUE pairs, splitting each only at
                // its first '=' so a value may itself contain '='. The 30-second limit keeps a
                // silent stub from hanging the run.
                var settings = (await server.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30)))!.Split(' ').Select(s => s.Split('=', 2)).Select(s => (s[0], s[1]));
                await RunAlone(typeof(UpdateTests), nameof(TheNewestReleaseIsOfferedWithItsNotes), settings.ToArray());
            }
            finally { server.Kill(); }
            return;
        }
        await Ui(async () =>
        {
            var window = Manager();
            Click(window, "Sprawdź aktualizacje");
            var text = Find<TextBlock>(window, "UpdateStatus");
            // The status joins the version and its notes with a newline; on failure the actual
            // text is shown.
            Assert.True(await Until(() => text.Text == "Dostępna wersja 1.2.0.\nNowe tapety", 30), text.Text);
            Assert.True(Find<Button>(window, "InstallUpdate").IsEnabled);
        });
    }
}
