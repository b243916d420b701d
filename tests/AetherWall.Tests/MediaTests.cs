/*
 * Plays a test page against MediaBridge through a real BrowserHost and reads back what the page's
 * listeners stored in window.got. One test feeds a generated sine tone through
 * AETHERWALL_LOOPBACK_WAV and checks which band peaks, then checks that pausing the host or
 * turning audio off in PerformanceSettings stops the updates. The other test supplies a
 * now-playing session through AETHERWALL_MEDIA_SESSION, then checks that a page subscribing while
 * paused still receives it, and checks what a page gets when no session is set. Each test clears
 * its environment variable at the end.
 */
using System.Text.Json;
using NAudio.Wave;
using static AetherWall.Tests.TestApp;

namespace AetherWall.Tests;

/// <summary>The system's audio and "now playing" reach pages through MediaBridge as BrowserHost joins it.</summary>
public class MediaTests
{
    /// <summary>A page that keeps what the media API hands it.</summary>
    static Wallpaper Listener()
    {
        // The page counts audio calls, keeps the last spectrum, and stores each media listener's
        // data under its own kind name.
        var folder = Temp();
        File.WriteAllText(Path.Combine(folder, "index.html"), """
            <script>
            window.got = { audio: 0 };
            wallpaperRegisterAudioListener(v => { got.audio++; got.spectrum = v; });
            for (const kind of ["Properties", "Thumbnail", "Timeline", "Playback"])
              window["wallpaperRegisterMedia" + kind + "Listener"](data => got[kind] = data);
            </script>
            """);
        return new Wallpaper("mediatest", "Media", "Test", "", "index.html", 1) { Folder = folder };
    }

    /// <summary>
    /// Eval returns window.got as JSON text, which is parsed so its properties can be read.
    /// </summary>
    static async Task<JsonElement> Got(BrowserHost host) => JsonDocument.Parse(await host.Eval("window.got")).RootElement;

    [Fact]
    public async Task AToneReachesThePageInItsBandAndNothingWhilePausedOrOff()
    {
        // Bin 100 of the 1024-point transform at 44.1 kHz; MediaBridge's 64 bands are log-spaced over bins 1..511.
        const int rate = 44100, bin = 100;
        var wav = Path.Combine(Temp(), "tone.wav");
        // A sine at 100/1024 cycles per sample, about 4307 Hz at 44.1 kHz, puts all its energy in
        // bin 100. Two seconds of mono float samples are written.
        using (var writer = new WaveFileWriter(wav, WaveFormat.CreateIeeeFloatWaveFormat(rate, 1)))
            for (int i = 0; i < rate * 2; i++) writer.WriteSample((float)(0.5 * Math.Sin(2 * Math.PI * bin * i / 1024)));
        // The band is (int)(64 × ln 100 / ln 511) = (int)(64 × 4.605 / 6.236) = (int)47.26 = 47.
        int band = (int)(64 * Math.Log(bin) / Math.Log(511));
        // The variable is set before the window opens, and is cleared after the test.
        Environment.SetEnvironmentVariable("AETHERWALL_LOOPBACK_WAV", wav);
        CleanData();
        await Ui(async () =>
        {
            var (window, host) = await Open(Listener());
            Assert.True(await Until(async () => (await Got(host)).TryGetProperty("spectrum", out _)));
            var spectrum = (await Got(host)).GetProperty("spectrum").EnumerateArray().Select(v => v.GetDouble()).ToArray();
            Assert.Equal(128, spectrum.Length);
            // The strongest of the first 64 entries must sit at the computed band.
            Assert.Equal(band, Array.IndexOf(spectrum, spectrum.Take(64).Max()));

            Assert.True(await host.Pause(true));
            // Only the page runs again, so what it gets now is what the paused bridge sends.
            host.Core!.Resume();
            // The short wait lets calls already under way land before the count is taken as a
            // baseline.
            await Task.Delay(200);
            var paused = (await Got(host)).GetProperty("audio").GetInt32();
            await Task.Delay(600);
            // The count stays the same over 600 ms, so nothing is sent while the host is paused.
            Assert.Equal(paused, (await Got(host)).GetProperty("audio").GetInt32());
            await host.Pause(false);
            Assert.True(await Until(async () => (await Got(host)).GetProperty("audio").GetInt32() > paused));

            // With Audio off, the count must also stay still, measured the same way as for the
            // pause.
            await host.ApplyPerformance(new PerformanceSettings { Audio = false });
            await Task.Delay(200);
            var off = (await Got(host)).GetProperty("audio").GetInt32();
            await Task.Delay(600);
            Assert.Equal(off, (await Got(host)).GetProperty("audio").GetInt32());
            window.Close();
        });
        Environment.SetEnvironmentVariable("AETHERWALL_LOOPBACK_WAV", null);
    }

    [Fact]
    public async Task TheNowPlayingSessionReachesThePageAndWithoutOneItIsEmptyAndStopped()
    {
        var folder = Temp();
        var cover = new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
        File.WriteAllBytes(Path.Combine(folder, "cover.png"), cover);
        // The thumbnail names a file next to session.json, and the page must receive it as a
        // base64 PNG data URL of exactly those bytes.
        File.WriteAllText(Path.Combine(folder, "session.json"), """
            {"title":"Piosenka","artist":"Wykonawca","album":"Płyta","status":"Playing","position":12.5,"duration":200,"thumbnail":"cover.png"}
            """);
        CleanData();
        Environment.SetEnvironmentVariable("AETHERWALL_MEDIA_SESSION", Path.Combine(folder, "session.json"));
        await Ui(async () =>
        {
            var (window, host) = await Open(Listener());
            Assert.True(await Until(async () => (await Got(host)).TryGetProperty("Timeline", out _)));
            var got = await Got(host);
            Assert.Equal(("Piosenka", "Wykonawca", "Płyta"), (got.GetProperty("Properties").GetProperty("title").GetString(),
                got.GetProperty("Properties").GetProperty("artist").GetString(), got.GetProperty("Properties").GetProperty("album").GetString()));
            Assert.Equal("data:image/png;base64," + Convert.ToBase64String(cover), got.GetProperty("Thumbnail").GetProperty("data").GetString());
            // A session with the status Playing reaches the page as state 1.
            Assert.Equal(1, got.GetProperty("Playback").GetProperty("state").GetInt32());
            Assert.Equal((12.5, 200.0), (got.GetProperty("Timeline").GetProperty("position").GetDouble(), got.GetProperty("Timeline").GetProperty("duration").GetDouble()));
            window.Close();
        });
        // A page that subscribes while paused gets the session once it is resumed.
        var late = Temp();
        File.WriteAllText(Path.Combine(late, "index.html"), "<script>window.got = {};</script>");
        await Ui(async () =>
        {
            var (window, host) = await Open(new Wallpaper("mediatest", "Media", "Test", "", "index.html", 1) { Folder = late });
            Assert.True(await host.Pause(true));
            host.Core!.Resume();
            // The listener is registered only while the host is paused, so the title can arrive
            // only after the Pause(false) that follows.
            await host.Eval("wallpaperRegisterMediaPropertiesListener(data => got.Properties = data)");
            await host.Pause(false);
            Assert.True(await Until(async () => (await Got(host)).TryGetProperty("Properties", out var properties) &&
                properties.GetProperty("title").GetString() == "Piosenka"));
            window.Close();
        });
        Environment.SetEnvironmentVariable("AETHERWALL_MEDIA_SESSION", null);
        // With the variable cleared there is no session, so the page gets an empty title and a
        // Playback state of 3.
        await Ui(async () =>
        {
            var (window, host) = await Open(Listener());
            Assert.True(await Until(async () => (await Got(host)).TryGetProperty("Playback", out _)));
            var got = await Got(host);
            Assert.Equal("", got.GetProperty("Properties").GetProperty("title").GetString());
            Assert.Equal(3, got.GetProperty("Playback").GetProperty("state").GetInt32());
            window.Close();
        });
    }
}
