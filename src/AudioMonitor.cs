/*
 * Plays an audio file to a chosen output device at an adjustable volume, with an optional fade
 * that ends in a full stop. Play first stops any current playback, then chains the file reader,
 * volume stage and shared-mode output. The output's PlaybackStopped handler and the fade both lead
 * back into Stop, which releases output, reader and volume together. SetVolume and the fade loop
 * read the volume field into a local first, since Stop may clear it on another thread.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace GameMicMixer;

public sealed class AudioMonitor : IDisposable
{
    private AudioFileReader? reader;
    private WasapiOut? output;
    private VolumeSampleProvider? volume;
    private CancellationTokenSource? fadeCancellation;

    public void Play(string path, MMDevice device, float volume)
    {
        Stop();
        try
        {
            reader = new AudioFileReader(path);
            this.volume = new VolumeSampleProvider(reader) { Volume = Math.Clamp(volume, 0, 1) };
            var nextOutput = new WasapiOut(device, AudioClientShareMode.Shared, true, 60);
            nextOutput.PlaybackStopped += (_, _) =>
            {
                // Only the output created by this call tears down state; a late stop event from an
                // output that has since been replaced finds a different instance and is ignored.
                if (ReferenceEquals(output, nextOutput)) Stop();
            };
            output = nextOutput;
            output.Init(this.volume);
            output.Play();
        }
        catch
        {
            Stop();
            throw;
        }
    }

    public void SetVolume(float value)
    {
        var current = volume;
        if (current is not null) current.Volume = Math.Clamp(value, 0, 1);
    }

    public void FadeOut(int milliseconds = 350)
    {
        if (volume is null) return;
        fadeCancellation?.Cancel();
        var cancellation = fadeCancellation = new CancellationTokenSource();
        // Taken here, as Stop may dispose the source while the fade runs; the last step is handed
        // back to this thread, where a Play or Stop since then has cancelled it.
        var token = cancellation.Token;
        var context = SynchronizationContext.Current ?? new SynchronizationContext();
        _ = Task.Run(async () =>
        {
            try
            {
                // Fourteen steps from 13/14 down to 0; with the default 350 ms each delay is 25
                // ms, so the fade takes about 350 ms in all.
                for (var step = 13; step >= 0; step--)
                {
                    token.ThrowIfCancellationRequested();
                    var current = volume;
                    if (current is not null) current.Volume = step / 14f;
                    await Task.Delay(milliseconds / 14, token);
                }
                context.Post(_ => { if (!token.IsCancellationRequested) Stop(); }, null);
            }
            catch (OperationCanceledException) { }
        });
    }

    public void Stop()
    {
        fadeCancellation?.Cancel();
        fadeCancellation?.Dispose();
        fadeCancellation = null;
        var current = output;
        output = null;
        current?.Stop();
        current?.Dispose();
        reader?.Dispose();
        reader = null;
        volume = null;
    }

    public void Dispose() => Stop();
}
