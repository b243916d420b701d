/*
 * Connects a WebView2 page to Windows loopback audio and the system media session, starting each
 * only after the page subscribes to it. The injected script registers page callbacks and posts
 * subscribe or unsubscribe messages, which Message turns into audio capture or a media-manager
 * request. Captured samples are windowed into a 1024-point FFT, reduced to log-spaced band levels
 * and posted at a throttled rate through the dispatcher. Track properties, thumbnail, playback
 * state and a once-per-second timeline go out as {kind, data} JSON, which the script routes to the
 * callback for that kind. Configure, Pause and the disposed flag gate all of it.
 */
using System;
using System.Buffers.Binary;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Threading;
using Microsoft.Web.WebView2.Core;
using NAudio.Dsp;
using NAudio.Wave;
using Windows.Media.Control;
using Windows.Storage.Streams;

namespace AetherWall;

internal sealed class MediaBridge : IDisposable
{
    /// <summary>
    /// Each kind holds one callback, so registering again replaces the earlier one. Lowercasing the
    /// media kinds makes the channel names match the cases in Message, and the PLAYBACK constants
    /// match the 1/2/3 states that SendPlayback and UpdateMedia send.
    /// </summary>
    public const string Script = """
(() => {
const callbacks = {};
const register = (kind, callback) => {
  callbacks[kind] = callback;
  window.chrome.webview.postMessage({kind:"subscribe",channel:kind});
};
window.wallpaperRegisterAudioListener=callback=>register("audio",callback);
window.aetherWallUnsubscribeAudio=()=>{delete callbacks.audio;window.chrome.webview.postMessage({kind:"unsubscribe",channel:"audio"});};
for(const kind of ["Properties","Thumbnail","Timeline","Playback","Status"])
  window["wallpaperRegisterMedia"+kind+"Listener"]=callback=>register(kind.toLowerCase(),callback);
window.wallpaperMediaIntegration={PLAYBACK_PLAYING:1,PLAYBACK_PAUSED:2,PLAYBACK_STOPPED:3};
window.chrome.webview.addEventListener("message",event=>{
  const message=event.data;
  if(message&&callbacks[message.kind])callbacks[message.kind](message.data);
});
})();
""";

    private readonly CoreWebView2 core;
    private readonly Dispatcher dispatcher;
    private WasapiRecorder? capture;
    private readonly DispatcherTimer timeline = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// FFT frame, filled across several DataAvailable callbacks, with filled as the next write
    /// index.
    /// </summary>
    private readonly Complex[] fft = new Complex[1024];
    private GlobalSystemMediaTransportControlsSessionManager? manager;
    private GlobalSystemMediaTransportControlsSession? session;
    private bool audioEnabled = true;
    private bool mediaEnabled = true;
    /// <summary>
    /// Set by page subscriptions, while the Enabled flags come from settings; a feature runs only
    /// when both are set.
    /// </summary>
    private bool audioWanted;
    private bool mediaWanted;
    private bool initializing;
    private volatile bool disposed;
    private volatile bool paused;
    /// <summary>
    /// True while an audio post is queued on the dispatcher, so that at most one spectrum waits at
    /// a time.
    /// </summary>
    private volatile bool pending;
    /// <summary>
    /// Milliseconds between spectra; the default of 50 gives 20 per second.
    /// </summary>
    private int audioInterval = 50;
    private int filled;
    private long lastSent;
    public MediaBridge(CoreWebView2 core, Dispatcher dispatcher)
    {
        this.core = core;
        this.dispatcher = dispatcher;
        core.WebMessageReceived += Message;
        timeline.Tick += (_, _) => SendTimeline();
    }
    public void Configure(PerformanceSettings settings)
    {
        audioEnabled = settings.Audio;
        mediaEnabled = settings.Media;
        // For example, AudioFps 30 gives 1000/30 = 33 ms. The clamp keeps the interval between 16
        // and 200 ms and rules out division by zero.
        audioInterval = 1000 / Math.Clamp(settings.AudioFps, 5, 60);
        if (!audioEnabled) StopAudio();
        else if (audioWanted && !paused) StartAudio();
        if (!mediaEnabled) { timeline.Stop(); return; }
        if (mediaWanted && !paused) { timeline.Start(); _ = StartMedia(); }
    }
    private void Send(string kind, object data)
    {
        if (!disposed && !paused)
            core.PostWebMessageAsJson(JsonSerializer.Serialize(new { kind, data }));
    }
    /// <summary>
    /// Malformed JSON or a missing kind or channel property throws and is swallowed, so the page
    /// cannot break the host. Only audio supports unsubscribe.
    /// </summary>
    private void Message(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            using var message = JsonDocument.Parse(e.WebMessageAsJson);
            if (message.RootElement.GetProperty("kind").GetString() == "unsubscribe" &&
                message.RootElement.GetProperty("channel").GetString() == "audio")
            {
                audioWanted = false;
                StopAudio();
                return;
            }
            if (message.RootElement.GetProperty("kind").GetString() != "subscribe") return;
            switch (message.RootElement.GetProperty("channel").GetString())
            {
                case "audio":
                    audioWanted = true;
                    StartAudio();
                    break;
                // Every media channel shares one mediaWanted flag and one manager.
                case "properties" or "thumbnail" or "timeline" or "playback" or "status":
                    mediaWanted = true;
                    _ = StartMedia();
                    break;
            }
        }
        catch { }
    }
    public void Pause(bool value)
    {
        paused = value;
        // Pausing keeps the manager and session, so resuming only has to refresh; Send also drops
        // messages while paused.
        if (value) { StopAudio(); timeline.Stop(); return; }
        if (audioWanted) StartAudio();
        if (mediaWanted && mediaEnabled)
        {
            timeline.Start();
            // A channel subscribed while paused has no session manager yet.
            _ = manager is null ? StartMedia() : UpdateMedia();
        }
    }
    private void StartAudio()
    {
        // The null check on capture prevents a second recorder from starting while one is running.
        if (disposed || paused || !audioEnabled || capture is not null) return;
        try
        {
            capture = new WasapiRecorderBuilder().WithLoopbackCapture().WithBufferLength(50).Build();
            capture.DataAvailable += (buffer, _, _, _) => Audio(buffer);
            capture.RecordingStopped += (_, _) => { };
            capture.StartRecording();
        }
        catch { StopAudio(); }
    }
    private void StopAudio()
    {
        // Clearing the field before stopping makes Audio see a null format and return, so late
        // callbacks from the old recorder are ignored.
        var old = capture;
        capture = null;
        if (old is not null)
        {
            try { old.StopRecording(); } catch { }
            old.Dispose();
        }
        // Any partly filled frame is discarded, and the next capture starts a fresh one.
        filled = 0;
    }
    private void Audio(ReadOnlySpan<byte> buffer)
    {
        var format = capture?.WaveFormat;
        if (format is null || format.BitsPerSample != 32) return;
        // Only the first float of each block is read, which is the first channel. Stepping by
        // BlockAlign means stereo 32-bit input advances 8 bytes per sample.
        for (int offset = 0; offset + sizeof(float) <= buffer.Length; offset += format.BlockAlign)
        {
            float sample = BitConverter.ToSingle(buffer.Slice(offset, sizeof(float)));
            if (!float.IsFinite(sample)) sample = 0;
            // The Hamming weight depends on the sample's position in the 1024-sample frame.
            fft[filled].X = sample * (float)FastFourierTransform.HammingWindow(filled, 1024);
            fft[filled].Y = 0;
            if (++filled < 1024) continue;
            filled = 0;
            long now = Environment.TickCount64;
            // A completed frame that arrives too soon, or while a post is pending, is dropped.
            // Because filled has already been reset, the next frame still starts clean.
            if (now - lastSent < audioInterval || pending) continue;
            lastSent = now;
            // Runs a forward transform with m = 10, so 2^10 = 1024 points, in place. The frame is
            // overwritten and refilled from index 0.
            FastFourierTransform.FFT(true, 10, fft);
            var values = new float[128];
            for (int i = 0; i < 64; i++)
            {
                const double nyquist = 511;
                // Band edges are 511^(i/64). For example, i = 0 starts at bin 1, i = 32 at about
                // bin 22 and i = 63 at about bin 463. Max(start + 1) gives each narrow low band at
                // least one bin.
                int start = Math.Max(1, (int)Math.Pow(nyquist, i / 64.0));
                int end = Math.Max(start + 1, (int)Math.Pow(nyquist, (i + 1) / 64.0));
                double power = 0;
                for (int bin = start; bin < Math.Min(end, 512); bin++)
                    power += fft[bin].X * fft[bin].X + fft[bin].Y * fft[bin].Y;
                // Takes the square root of the band's summed power, scales it by 18 and clamps it
                // to 0 to 1.
                float value = (float)Math.Clamp(Math.Sqrt(power) * 18, 0, 1);
                values[i] = value;
                // The 128-value array holds the same 64 levels twice, in its first and second
                // halves.
                values[64 + i] = value;
            }
            pending = true;
            // Capture callbacks arrive off the UI thread, so the send is posted. The finally block
            // clears pending even if Send throws.
            dispatcher.Post(() => { try { Send("audio", values); } finally { pending = false; } });
        }
    }
    private async Task StartMedia()
    {
        // The initializing flag blocks a second RequestAsync while the first is still awaited.
        if (disposed || paused || !mediaEnabled || manager is not null || initializing) return;
        initializing = true;
        try
        {
            manager = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
            // If Dispose ran during the await, the method returns before hooking any events.
            if (disposed) return;
            manager.CurrentSessionChanged += SessionChanged;
            SelectSession();
            timeline.Start();
            Send("status", new { available = true });
            await UpdateMedia();
        }
        catch
        {
            // Any failure during setup tells the page that media integration is unavailable.
            Send("status", new { available = false });
        }
        finally
        {
            initializing = false;
        }
    }
    private void SessionChanged(GlobalSystemMediaTransportControlsSessionManager sender, CurrentSessionChangedEventArgs args)
    {
        // Session events arrive on other threads, so the work is marshalled to the dispatcher
        // before touching session.
        dispatcher.Post(() =>
        {
            if (disposed) return;
            SelectSession();
            _ = UpdateMedia();
        });
    }
    private void SelectSession()
    {
        // Unhooking the previous session stops its late events from triggering updates for a track
        // that is no longer current.
        if (session is not null)
        {
            session.MediaPropertiesChanged -= PropertiesChanged;
            session.PlaybackInfoChanged -= PlaybackChanged;
        }
        session = manager?.GetCurrentSession();
        if (session is not null)
        {
            session.MediaPropertiesChanged += PropertiesChanged;
            session.PlaybackInfoChanged += PlaybackChanged;
        }
    }
    private void PropertiesChanged(GlobalSystemMediaTransportControlsSession sender, MediaPropertiesChangedEventArgs args)
    {
        dispatcher.Post(() => _ = UpdateMedia());
    }
    private void PlaybackChanged(GlobalSystemMediaTransportControlsSession sender, PlaybackInfoChangedEventArgs args)
    {
        dispatcher.Post(SendPlayback);
    }
    private async Task UpdateMedia()
    {
        if (disposed || paused || !mediaEnabled) return;
        var active = session;
        if (active is null)
        {
            // With no session, the page gets blank properties, an empty thumbnail and state 3
            // (stopped).
            Send("properties", new { title = "", artist = "" });
            Send("thumbnail", new { data = "" });
            Send("playback", new { state = 3 });
            return;
        }
        try
        {
            var properties = await active.TryGetMediaPropertiesAsync();
            // Rechecks after the await. If the session changed in the meantime, this stale result
            // is dropped, because the newer session's update sends its own.
            if (disposed || paused || !mediaEnabled || active != session) return;
            Send("properties", new
            {
                title = properties.Title,
                artist = properties.Artist,
                album = properties.AlbumTitle
            });
            string thumbnail = "";
            if (properties.Thumbnail is not null)
            {
                using var stream = await properties.Thumbnail.OpenReadAsync();
                // Prevents unusually large media art from allocating unbounded memory.
                if (stream.Size <= 2 * 1024 * 1024)
                {
                    using var reader = new DataReader(stream);
                    await reader.LoadAsync((uint)stream.Size);
                    byte[] bytes = new byte[(int)stream.Size];
                    reader.ReadBytes(bytes);
                    // Builds a data URL; if there is no thumbnail or it exceeds the 2 MB limit,
                    // the page receives an empty string.
                    thumbnail = "data:" + stream.ContentType + ";base64," + Convert.ToBase64String(bytes);
                }
            }
            if (disposed || paused || !mediaEnabled || active != session) return;
            Send("thumbnail", new { data = thumbnail });
            SendPlayback();
            SendTimeline();
        }
        catch { }
    }
    private void SendPlayback()
    {
        if (session is null) return;
        var status = session.GetPlaybackInfo().PlaybackStatus;
        Send("playback", new
        {
            state = status == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing ? 1 :
                status == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused ? 2 : 3
        });
    }
    private void SendTimeline()
    {
        if (disposed || paused || !mediaEnabled || session is null) return;
        try
        {
            var timing = session.GetTimelineProperties();
            Send("timeline", new
            {
                position = timing.Position.TotalSeconds,
                duration = (timing.EndTime - timing.StartTime).TotalSeconds
            });
        }
        catch { }
    }
    public void Dispose()
    {
        // Setting disposed first makes queued posts and pending awaits return before they send
        // anything.
        disposed = true;
        StopAudio();
        timeline.Stop();
        core.WebMessageReceived -= Message;
        if (manager is not null) manager.CurrentSessionChanged -= SessionChanged;
        if (session is not null)
        {
            session.MediaPropertiesChanged -= PropertiesChanged;
            session.PlaybackInfoChanged -= PlaybackChanged;
        }
    }
}
