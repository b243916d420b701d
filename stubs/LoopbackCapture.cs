// Linux build's stand-in for NAudio.Wasapi's loopback capture: plays the WAV file named by AETHERWALL_LOOPBACK_WAV as the system output.
using System.Diagnostics;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;

namespace NAudio.CoreAudioApi
{
    /// <summary>
    /// Only None is defined in this stub, unlike NAudio, whose flags also include
    /// DataDiscontinuity, Silent and TimestampError; every buffer here is reported with None.
    /// </summary>
    [Flags]
    public enum AudioClientBufferFlags { None = 0 }
}

namespace NAudio.Wave
{
    public delegate void CaptureDataAvailableHandler(ReadOnlySpan<byte> buffer, AudioClientBufferFlags flags, long devicePosition, long qpcPosition);

    public class WasapiRecorderBuilder
    {
        private bool loopback;
        private int milliseconds = 100;
        public WasapiRecorderBuilder WithLoopbackCapture() { loopback = true; return this; }
        public WasapiRecorderBuilder WithBufferLength(int milliseconds) { this.milliseconds = milliseconds; return this; }
        public WasapiRecorder Build()
        {
            // Only the playback device can be captured here, and only when a WAV file plays on it.
            string? path = Environment.GetEnvironmentVariable("AETHERWALL_LOOPBACK_WAV");
            if (!loopback || string.IsNullOrEmpty(path) || !File.Exists(path))
                throw new COMException("No audio endpoint was found.", unchecked((int)0x80070490));
            return new WasapiRecorder(new WaveFileReader(path), milliseconds);
        }
    }

    public class WasapiRecorder : IDisposable
    {
        private readonly WaveFileReader reader;
        private readonly ISampleProvider source;
        private readonly int milliseconds;
        private Thread? thread;
        private CancellationTokenSource? stop;
        internal WasapiRecorder(WaveFileReader reader, int milliseconds)
        {
            this.reader = reader;
            this.milliseconds = milliseconds;
            source = reader.ToSampleProvider();
            // The format here is always 32-bit IEEE float at the file's own rate and channel
            // count, whereas a real loopback capture takes the playback device's mix format.
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, source.WaveFormat.Channels);
        }
        public WaveFormat WaveFormat { get; }
        public event CaptureDataAvailableHandler? DataAvailable;
        public event EventHandler<StoppedEventArgs>? RecordingStopped;
        public void StartRecording()
        {
            if (thread is { IsAlive: true }) return;
            var token = (stop = new CancellationTokenSource()).Token;
            thread = new Thread(() => Capture(token)) { IsBackground = true, Name = "Loopback capture" };
            thread.Start();
        }
        public void StopRecording()
        {
            stop?.Cancel();
            if (thread is not null && thread != Thread.CurrentThread) thread.Join();
        }
        public void Dispose()
        {
            StopRecording();
            reader.Dispose();
        }
        private void Capture(CancellationToken token)
        {
            Exception? error = null;
            try
            {
                int frames = Math.Max(1, WaveFormat.SampleRate * milliseconds / 1000);
                var samples = new float[frames * WaveFormat.Channels];
                var clock = Stopwatch.StartNew();
                for (long position = 0; !token.IsCancellationRequested; position += frames)
                {
                    for (int filled = 0; filled < samples.Length;)
                    {
                        int read = source.Read(samples.AsSpan(filled));
                        filled += read;
                        if (read > 0) continue;
                        // At the end the file starts over; an empty one has nothing to play.
                        if (reader.Position == 0) throw new InvalidDataException("The WAV file holds no audio.");
                        reader.Position = 0;
                    }
                    // A buffer is delivered once it has been played, as the capture thread gets it.
                    var wait = TimeSpan.FromSeconds((double)(position + frames) / WaveFormat.SampleRate) - clock.Elapsed;
                    if (wait > TimeSpan.Zero && token.WaitHandle.WaitOne(wait)) break;
                    DataAvailable?.Invoke(MemoryMarshal.AsBytes(samples.AsSpan()), AudioClientBufferFlags.None,
                        position, Stopwatch.GetElapsedTime(0).Ticks);
                }
            }
            catch (Exception e) { error = e; }
            RecordingStopped?.Invoke(this, new StoppedEventArgs(error));
        }
    }
}
