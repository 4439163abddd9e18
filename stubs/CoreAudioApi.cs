// Stand-in for Windows' audio endpoints (NAudio's WASAPI classes), which need COM and so do not
// run under Mono on Linux. An endpoint is a WAV file: devices/Capture/NAME.wav is a microphone that
// plays the file in a loop, devices/Render/NAME.wav an output that WasapiOut writes into.
using System.Diagnostics;
using NAudio.Wave;

namespace NAudio.CoreAudioApi;

public enum DataFlow { Render, Capture }

public enum DeviceState { Active = 1 }

public enum AudioClientShareMode { Shared }

public sealed class MMDevice(string path) : IDisposable
{
    public string FriendlyName => System.IO.Path.GetFileNameWithoutExtension(path);
    internal string Path => path;
    public void Dispose() { }
}

public sealed class MMDeviceEnumerator : IDisposable
{
    public IEnumerable<MMDevice> EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState stateMask)
    {
        var folder = Path.Combine(AppContext.BaseDirectory, "devices", dataFlow.ToString());
        if (!Directory.Exists(folder)) return [];
        return Directory.GetFiles(folder, "*.wav").OrderBy(f => f, StringComparer.Ordinal).Select(f => new MMDevice(f)).ToList();
    }

    public void Dispose() { }
}

/// <summary>Plays its endpoint's file as a microphone, in a loop and at real-time pace.</summary>
public sealed class WasapiCapture(MMDevice device) : IDisposable
{
    private readonly WaveFileReader reader = new(device.Path);
    private Thread? thread;
    private volatile bool stopRequested;
    public WaveFormat WaveFormat => reader.WaveFormat;
    public event EventHandler<WaveInEventArgs>? DataAvailable;
    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    public void StartRecording()
    {
        stopRequested = false;
        thread = new Thread(Record) { IsBackground = true };
        thread.Start();
    }

    private void Record()
    {
        Exception? error = null;
        try
        {
            // Blocks of 10 ms, each raised once the clock has reached its start.
            var block = new byte[Math.Max(reader.WaveFormat.BlockAlign, reader.WaveFormat.AverageBytesPerSecond / 100 / reader.WaveFormat.BlockAlign * reader.WaveFormat.BlockAlign)];
            var clock = Stopwatch.StartNew();
            long sent = 0;
            while (!stopRequested)
            {
                var ahead = sent * 1000 / reader.WaveFormat.AverageBytesPerSecond - clock.ElapsedMilliseconds;
                if (ahead > 0) { Thread.Sleep((int)ahead); continue; }
                var read = reader.Read(block, 0, block.Length);
                if (read == 0)
                {
                    if (reader.Length == 0) throw new InvalidDataException("The capture endpoint's file holds no audio: " + device.Path);
                    reader.Position = 0;
                    continue;
                }
                DataAvailable?.Invoke(this, new WaveInEventArgs(block, read));
                sent += read;
            }
        }
        catch (Exception e) { error = e; }
        RecordingStopped?.Invoke(this, new StoppedEventArgs(error));
    }

    public void StopRecording()
    {
        stopRequested = true;
        if (thread != null && thread != Thread.CurrentThread) thread.Join();
    }

    public void Dispose()
    {
        StopRecording();
        reader.Dispose();
    }
}
