using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace GameMicMixer;

public sealed class AudioEngine : IDisposable
{
    private WasapiCapture? capture;
    private WasapiOut? output;
    private BufferedWaveProvider? micBuffer;
    private bool stopping;
    public MixSource? Mix { get; private set; }

    public void Start(MMDevice mic, MMDevice target)
    {
        // Tears down any previous session first; Dispose sets stopping, so it is cleared again
        // for the new session, and each handler checks that its device is still the current one.
        Dispose();
        stopping = false;
        try
        {
            var nextCapture = capture = new WasapiCapture(mic);
            micBuffer = new BufferedWaveProvider(capture.WaveFormat)
            {
                BufferDuration = TimeSpan.FromMilliseconds(300),
                DiscardOnBufferOverflow = true,
                ReadFully = true,
            };
            // The handler captures this local so it keeps using its own buffer after the field is
            // cleared.
            var buffer = micBuffer;
            capture.DataAvailable += (_, e) =>
            {
                // Dropping a backlog above 180 ms keeps mic latency low when output reads slower
                // than capture.
                if (buffer.BufferedDuration.TotalMilliseconds > 180) buffer.ClearBuffer();
                buffer.AddSamples(e.Buffer, 0, e.BytesRecorded);
            };
            capture.RecordingStopped += (_, e) =>
            {
                // Stops raised during our own teardown, or posted late by an earlier session's
                // devices, are ignored; only unexpected ones are reported.
                if (!stopping && ReferenceEquals(capture, nextCapture)) Failed?.Invoke(e.Exception?.Message ?? "麦克风采集已停止，请重新连接。");
            };
            Mix = new MixSource(buffer.ToSampleProvider());
            var nextOutput = output = new WasapiOut(target, AudioClientShareMode.Shared, true, 60);
            output.Init(Mix);
            output.PlaybackStopped += (_, e) =>
            {
                if (!stopping && ReferenceEquals(output, nextOutput)) Failed?.Invoke(e.Exception?.Message ?? "输出已停止，请重新连接。");
            };
            capture.StartRecording();
            output.Play();
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    public event Action<string>? Failed;

    public void Dispose()
    {
        // Set before stopping devices so their stopped events are not reported as failures.
        stopping = true;
        output?.Stop();
        output?.Dispose();
        output = null;
        capture?.StopRecording();
        capture?.Dispose();
        capture = null;
        Mix?.Dispose();
        Mix = null;
        micBuffer = null;
    }
}
