// Linux build's stand-in for Windows.Media.Control and Windows.Storage.Streams: the "now playing" session is read from the JSON file named by AETHERWALL_MEDIA_SESSION.
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Media.Control
{
    /// <summary>
    /// This stub defines only Stopped, Playing and Paused; Windows also has Closed, Opened and
    /// Changing, numbered 0 to 2.
    /// </summary>
    public enum GlobalSystemMediaTransportControlsSessionPlaybackStatus { Stopped = 3, Playing = 4, Paused = 5 }

    public sealed class CurrentSessionChangedEventArgs;
    public sealed class MediaPropertiesChangedEventArgs;
    public sealed class PlaybackInfoChangedEventArgs;

    public sealed class GlobalSystemMediaTransportControlsSessionManager
    {
        private GlobalSystemMediaTransportControlsSessionManager() { }
        public static Task<GlobalSystemMediaTransportControlsSessionManager> RequestAsync() => Task.FromResult(new GlobalSystemMediaTransportControlsSessionManager());
        // The file is looked at each time it is asked for; no change is announced here.
        public event TypedEventHandler<GlobalSystemMediaTransportControlsSessionManager, CurrentSessionChangedEventArgs>? CurrentSessionChanged { add { } remove { } }
        public GlobalSystemMediaTransportControlsSession? GetCurrentSession() =>
            Environment.GetEnvironmentVariable("AETHERWALL_MEDIA_SESSION") is { Length: > 0 } path && File.Exists(path) ? new(path) : null;
    }

    public sealed class GlobalSystemMediaTransportControlsSession
    {
        private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
        private readonly string path;
        internal GlobalSystemMediaTransportControlsSession(string path) => this.path = path;
        /// <summary>
        /// Handlers added to this event and to PlaybackInfoChanged are dropped and never called,
        /// unlike Windows, which raises them when the playing app changes its metadata or playback
        /// state.
        /// </summary>
        public event TypedEventHandler<GlobalSystemMediaTransportControlsSession, MediaPropertiesChangedEventArgs>? MediaPropertiesChanged { add { } remove { } }
        public event TypedEventHandler<GlobalSystemMediaTransportControlsSession, PlaybackInfoChangedEventArgs>? PlaybackInfoChanged { add { } remove { } }
        private State Read() => JsonSerializer.Deserialize<State>(File.ReadAllText(path), Options) ?? new State();
        public Task<GlobalSystemMediaTransportControlsSessionMediaProperties> TryGetMediaPropertiesAsync()
        {
            var state = Read();
            return Task.FromResult(new GlobalSystemMediaTransportControlsSessionMediaProperties
            {
                Title = state.Title,
                Artist = state.Artist,
                AlbumTitle = state.Album,
                // A relative image path is taken from the session file's folder.
                Thumbnail = string.IsNullOrEmpty(state.Thumbnail) ? null :
                    new RandomAccessStreamReference(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!, state.Thumbnail))
            });
        }
        public GlobalSystemMediaTransportControlsSessionPlaybackInfo GetPlaybackInfo() =>
            new() { PlaybackStatus = Enum.Parse<GlobalSystemMediaTransportControlsSessionPlaybackStatus>(Read().Status, true) };
        public GlobalSystemMediaTransportControlsSessionTimelineProperties GetTimelineProperties()
        {
            var state = Read();
            // StartTime is never set and stays zero in this stub, while Windows reports the start
            // time that the playing app supplies.
            return new() { Position = TimeSpan.FromSeconds(state.Position), EndTime = TimeSpan.FromSeconds(state.Duration) };
        }
        private sealed record State(string Title = "", string Artist = "", string Album = "", string Status = "Stopped",
            double Position = 0, double Duration = 0, string? Thumbnail = null);
    }

    public sealed class GlobalSystemMediaTransportControlsSessionMediaProperties
    {
        public string Title { get; internal init; } = "";
        public string Artist { get; internal init; } = "";
        public string AlbumTitle { get; internal init; } = "";
        public RandomAccessStreamReference? Thumbnail { get; internal init; }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionPlaybackInfo
    {
        public GlobalSystemMediaTransportControlsSessionPlaybackStatus PlaybackStatus { get; internal init; }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionTimelineProperties
    {
        public TimeSpan Position { get; internal init; }
        public TimeSpan StartTime { get; internal init; }
        public TimeSpan EndTime { get; internal init; }
    }
}

namespace Windows.Storage.Streams
{
    public interface IRandomAccessStreamWithContentType : IDisposable
    {
        ulong Size { get; }
        string ContentType { get; }
    }

    public sealed class RandomAccessStreamReference
    {
        private readonly string path;
        internal RandomAccessStreamReference(string path) => this.path = path;
        public Task<IRandomAccessStreamWithContentType> OpenReadAsync() =>
            Task.FromResult<IRandomAccessStreamWithContentType>(new FileStreamAdapter(File.OpenRead(path)));
    }

    public sealed class DataReader(IRandomAccessStreamWithContentType stream) : IDisposable
    {
        private byte[] loaded = [];
        private int offset;
        public async Task<uint> LoadAsync(uint count)
        {
            var bytes = new byte[count];
            int read = await ((FileStreamAdapter)stream).Stream.ReadAtLeastAsync(bytes, bytes.Length, false);
            loaded = [.. loaded.AsSpan(offset), .. bytes.AsSpan(0, read)];
            offset = 0;
            return (uint)read;
        }
        public void ReadBytes(byte[] value)
        {
            loaded.AsSpan(offset, value.Length).CopyTo(value);
            offset += value.Length;
        }
        public void Dispose() => stream.Dispose();
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    // Presents an opened file as a Windows Runtime stream; the content type follows the extension.
    internal sealed class FileStreamAdapter(FileStream stream) : IRandomAccessStreamWithContentType
    {
        public FileStream Stream => stream;
        public ulong Size => (ulong)stream.Length;
        public string ContentType => Path.GetExtension(stream.Name).ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            var type and (".png" or ".gif" or ".bmp" or ".webp") => "image/" + type[1..],
            _ => "application/octet-stream"
        };
        public void Dispose() => stream.Dispose();
    }
}
