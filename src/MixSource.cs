/*
 * Mixes live microphone samples with an optional music file into one 48 kHz stereo float stream,
 * which the output pulls through Read. Both inputs pass through Adapt so their formats match
 * before summing. Play, Stop and FadeOut swap or reset the music under the same gate lock that
 * Read holds, so a change never lands mid-buffer. Gains, mute and peak are plain fields, accessed
 * without the lock.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace GameMicMixer;

public sealed class MixSource(ISampleProvider microphone) : ISampleProvider, IDisposable
{
    private readonly object gate = new();
    private readonly ISampleProvider microphone = Adapt(microphone);
    private AudioFileReader? file;
    private ISampleProvider? music;
    private float[] scratch = [];
    private int fadeSamplesRemaining, fadeSamplesTotal;
    public bool Playing { get { lock (gate) return music is not null; } }
    public double Position { get { lock (gate) return file?.CurrentTime.TotalSeconds ?? 0; } }
    public double Duration { get { lock (gate) return file?.TotalTime.TotalSeconds ?? 0; } }
    public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(48_000, 2);
    public float MicGain = 1.0f, MusicGain = 0.35f;
    public bool Muted;
    public float Peak;

    public static ISampleProvider Adapt(ISampleProvider source)
    {
        if (source.WaveFormat.Channels == 1) source = new MonoToStereoSampleProvider(source);
        if (source.WaveFormat.Channels != 2) throw new NotSupportedException("请选择单声道或双声道音频 / 麦克风。");
        if (source.WaveFormat.SampleRate != 48_000) source = new WdlResamplingSampleProvider(source, 48_000);
        return source;
    }

    public void Play(string path)
    {
        var reader = new AudioFileReader(path);
        ISampleProvider next;
        // If the file can't be adapted, the reader is disposed before rethrowing, and the current
        // music keeps playing untouched.
        try { next = Adapt(reader); }
        catch { reader.Dispose(); throw; }
        lock (gate)
        {
            file?.Dispose(); file = reader; music = next;
            fadeSamplesRemaining = 0;
            fadeSamplesTotal = 0;
        }
    }

    public void Stop() { lock (gate) { music = null; file?.Dispose(); file = null; fadeSamplesRemaining = 0; fadeSamplesTotal = 0; } }
    public void FadeOut(int milliseconds = 350)
    {
        lock (gate)
        {
            if (music is null) return;
            // The fade length counts interleaved samples, so the default is 48000 × 2 × 350 / 1000
            // = 33600; Max keeps it at least 1, so the ratio below never divides by zero.
            fadeSamplesTotal = Math.Max(1, WaveFormat.SampleRate * WaveFormat.Channels * milliseconds / 1000);
            fadeSamplesRemaining = fadeSamplesTotal;
        }
    }

    public int Read(float[] buffer, int offset, int count)
    {
        lock (gate)
        {
            Array.Clear(buffer, offset, count);
            var micRead = microphone.Read(buffer, offset, count);
            for (var index = 0; index < micRead; ++index) buffer[offset + index] *= Muted ? 0 : MicGain;
            if (music is not null)
            {
                if (scratch.Length < count) scratch = new float[count];
                var read = music.Read(scratch, 0, count);
                for (var index = 0; index < read; ++index)
                {
                    // Gain falls linearly per sample, so halfway through a 33600-sample fade the
                    // music plays at half gain.
                    var fade = fadeSamplesRemaining > 0 ? (float)fadeSamplesRemaining / fadeSamplesTotal : 1f;
                    buffer[offset + index] += scratch[index] * MusicGain * fade;
                    if (fadeSamplesRemaining > 0) fadeSamplesRemaining--;
                }
                // Music ends when the file runs dry or a started fade reaches zero; Stop takes the
                // lock again, which the same thread may do.
                if (read == 0) Stop();
                else if (fadeSamplesTotal > 0 && fadeSamplesRemaining == 0) Stop();
            }
            var peak = 0f;
            for (var index = offset; index < offset + count; ++index)
            {
                buffer[index] = Math.Clamp(buffer[index], -.98f, .98f);
                peak = Math.Max(peak, Math.Abs(buffer[index]));
            }
            Peak = peak;
            // Returns the full count even when there is no music and the microphone is silent, so
            // the output never sees the stream end.
            return count;
        }
    }

    public void Dispose() => Stop();
}
