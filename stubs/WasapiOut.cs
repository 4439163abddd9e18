// Stand-in for NAudio's WASAPI output, which needs COM: it plays into its endpoint's file,
// devices/Render/NAME.wav, at real-time pace (see CoreAudioApi.cs).
using System.Diagnostics;
using NAudio.CoreAudioApi;

namespace NAudio.Wave;

/// <summary>
/// shareMode and useEventSync are ignored in this stub, whereas NAudio's WasapiOut uses them to set
/// up the audio client; here only latency counts, sizing each block.
/// </summary>
public sealed class WasapiOut(MMDevice device, AudioClientShareMode shareMode, bool useEventSync, int latency) : IDisposable
{
    private readonly SynchronizationContext? context = SynchronizationContext.Current;
    private ISampleProvider? source;
    private Thread? thread;
    private volatile bool stopRequested;
    public event EventHandler<StoppedEventArgs>? PlaybackStopped;

    public void Init(ISampleProvider provider) => source = provider;

    public void Play()
    {
        if (thread is { IsAlive: true }) return;
        var provider = source ?? throw new InvalidOperationException("Init must be called before Play.");
        stopRequested = false;
        thread = new Thread(() => Render(provider)) { IsBackground = true };
        thread.Start();
    }

    private void Render(ISampleProvider provider)
    {
        Exception? error = null;
        try
        {
            using var writer = new WaveFileWriter(device.Path, provider.WaveFormat);
            var format = provider.WaveFormat;
            var block = new float[Math.Max(format.Channels, format.SampleRate * latency / 1000 * format.Channels)];
            var clock = Stopwatch.StartNew();
            long written = 0;
            while (!stopRequested)
            {
                var ahead = written * 1000 / (format.SampleRate * format.Channels) - clock.ElapsedMilliseconds;
                if (ahead > 0) { Thread.Sleep((int)ahead); continue; }
                var read = provider.Read(block, 0, block.Length);
                if (read == 0) break;
                writer.WriteSamples(block, 0, read);
                written += read;
            }
        }
        catch (Exception e) { error = e; }
        var args = new StoppedEventArgs(error);
        // Handed to the creator's context, so a handler that stops or disposes this player never
        // waits on its own thread.
        if (context != null) context.Post(_ => PlaybackStopped?.Invoke(this, args), null);
        else PlaybackStopped?.Invoke(this, args);
    }

    public void Stop()
    {
        stopRequested = true;
        if (thread != null && thread != Thread.CurrentThread) thread.Join();
    }

    public void Dispose() => Stop();
}
