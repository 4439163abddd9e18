/*
 * Starts the mixer window, or with a flag either runs a self-test or renders a screenshot and
 * exits. QuickRoute picks a physical microphone and a matched pair of virtual endpoints from
 * device names, and it prefers the first driver family over the second. SelfTest exercises the
 * trial clock, QuickRoute and MixSource in sequence, then checks the bundled sounds and lists the
 * active audio devices.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace GameMicMixer;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // This must run before any form is created so the application-wide visual and DPI settings
        // apply to it.
        ApplicationConfiguration.Initialize();
        if (args.Contains("--self-test")) { SelfTest.Run(); return; }
        if (args.Contains("--render"))
        {
            using var form = new MainForm();
            form.Show();
            // DoEvents lets the shown form process its pending layout and paint messages before
            // the capture, since no message loop runs in this mode.
            Application.DoEvents();
            using var bmp = new Bitmap(form.Width, form.Height);
            form.DrawToBitmap(bmp, new Rectangle(0, 0, form.Width, form.Height));
            bmp.Save(Path.Combine(AppContext.BaseDirectory, "preview.png"));
            return;
        }
        Application.Run(new MainForm());
    }
}

public static class QuickRoute
{
    public sealed record Route(string Microphone, string Speaker, string GameMicrophone, string Driver);

    /// <summary>
    /// Returns null when no physical microphone is found, even if a full virtual pair exists; the
    /// last routing check passes only a virtual capture name and gets null.
    /// </summary>
    public static Route? Find(IEnumerable<string> captureNames, IEnumerable<string> renderNames)
    {
        // Both sequences are copied to lists because each is searched more than once.
        var captures = captureNames.ToList();
        var renders = renderNames.ToList();
        var microphone = captures.FirstOrDefault(IsPhysicalMicrophone);
        if (microphone == null) return null;
        var vbSpeaker = renders.FirstOrDefault(n => n.Contains("CABLE Input", StringComparison.OrdinalIgnoreCase));
        var vbGame = captures.FirstOrDefault(n => n.Contains("CABLE Output", StringComparison.OrdinalIgnoreCase));
        // The cable pair wins whenever both of its ends are present. The second family is tried
        // only otherwise, and it also needs both ends.
        if (vbSpeaker != null && vbGame != null) return new Route(microphone, vbSpeaker, vbGame, "VB-CABLE");
        var asioSpeaker = renders.FirstOrDefault(n => IsAsio(n) && n.Contains("Speakers 01", StringComparison.OrdinalIgnoreCase));
        var asioGame = captures.FirstOrDefault(n => IsAsio(n) && n.Contains("Mix 01", StringComparison.OrdinalIgnoreCase));
        return asioSpeaker != null && asioGame != null ? new Route(microphone, asioSpeaker, asioGame, "ASIOVADPRO") : null;
    }

    private static bool IsAsio(string name) => name.Contains("ASIOVADPRO", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The Chinese word is matched case-sensitively, while the English word ignores case. Names
    /// containing CABLE, Virtual or the second driver's marker are excluded, so a virtual endpoint
    /// is not taken as the source.
    /// </summary>
    private static bool IsPhysicalMicrophone(string name) =>
        (name.Contains("麦克风") || name.Contains("Microphone", StringComparison.OrdinalIgnoreCase)) &&
        !name.Contains("CABLE", StringComparison.OrdinalIgnoreCase) && !name.Contains("Virtual", StringComparison.OrdinalIgnoreCase) && !IsAsio(name);
}

static class SelfTest
{
    public static void Run()
    {
        var results = new List<string>();
        var start = DateTimeOffset.Parse("2026-09-29T00:00:00+00:00");
        // The first failing check throws with its name, so the later checks and the report file
        // are skipped.
        void ok(bool value, string name) { if (!value) throw new Exception(name); results.Add("PASS " + name); }
        ok(TrialLicense.Remaining(start, start) == TimeSpan.FromDays(1), "trial starts with one day");
        ok(TrialLicense.Remaining(start, start.AddDays(1).AddTicks(-1)) > TimeSpan.Zero, "trial remains active before expiry");
        ok(TrialLicense.Remaining(start, start.AddDays(1)) == TimeSpan.Zero, "trial expires after one day");
        // A clock set before the start must yield zero remaining time rather than extra time.
        ok(TrialLicense.Remaining(start, start.AddMinutes(-1)) == TimeSpan.Zero, "trial does not gain time when the clock moves backward");
        var quickAsio = QuickRoute.Find(new[] { "麦克风 (USB)", "Mix 01 (ASIOVADPRO Driver)" }, new[] { "Speakers 01 (ASIOVADPRO Driver)" });
        ok(quickAsio?.GameMicrophone == "Mix 01 (ASIOVADPRO Driver)", "ASIOVADPRO quick route selects matching pair");
        var quickVb = QuickRoute.Find(new[] { "Microphone (USB)", "CABLE Output (VB-Audio Virtual Cable)" }, new[] { "CABLE Input (VB-Audio Virtual Cable)" });
        ok(quickVb?.Driver == "VB-CABLE", "VB-CABLE quick route selects matching pair");
        ok(QuickRoute.Find(new[] { "Mix 01 (ASIOVADPRO Driver)" }, new[] { "Speakers 01 (ASIOVADPRO Driver)" }) == null, "quick route rejects a virtual microphone as source");

        var generator = new SignalGenerator(48000, 2) { Type = SignalGeneratorType.Sin, Frequency = 440, Gain = 0.8 };
        using var mix = new MixSource(generator);
        // At 48 kHz stereo, 960 floats are 480 frames, which is 10 ms per read.
        var buffer = new float[960];
        mix.Read(buffer, 0, buffer.Length);
        ok(buffer.Any(x => Math.Abs(x) > 0.1), "microphone passes through");
        mix.Muted = true;
        mix.Read(buffer, 0, buffer.Length);
        ok(buffer.All(x => x == 0), "microphone mute");

        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".wav");
        try
        {
            WaveFileWriter.CreateWaveFile16(path, new SignalGenerator(44100, 1) { Gain = 0.9 }.Take(TimeSpan.FromMilliseconds(100)));
            mix.Play(path);
            // The microphone is still muted from above, so any nonzero sample here comes from the
            // file.
            mix.Read(buffer, 0, buffer.Length);
            ok(buffer.Any(x => x != 0), "mono 44.1k music converts and plays while microphone muted");
            mix.Stop();
            mix.Read(buffer, 0, buffer.Length);
            ok(buffer.All(x => x == 0), "stop clears music immediately");
            mix.Play(path);
            mix.FadeOut(20);
            mix.Read(buffer, 0, buffer.Length);
            // Four 10 ms reads follow the FadeOut(20) call, and after them Playing must be false.
            for (int i = 0; i < 3; i++) mix.Read(buffer, 0, buffer.Length);
            ok(!mix.Playing, "fade-out stops music after a short ramp");
            mix.Muted = false;
            mix.MicGain = 1.5f;
            mix.MusicGain = 1.0f;
            mix.Play(path);
            mix.Read(buffer, 0, buffer.Length);
            // The sine peaks at 0.8, and at a microphone gain of 1.5 it alone would reach 1.2. The
            // music is added on top, so this check requires the mix to hold every sample within
            // 0.98.
            ok(buffer.All(x => Math.Abs(x) <= 0.98f), "mixed samples bounded");
            // A hundred 10 ms reads cover one second, far past the end of the 100 ms file.
            for (int i = 0; i < 100; i++) mix.Read(buffer, 0, buffer.Length);
            ok(!mix.Playing, "end of file stops music");
            ok(buffer.Any(x => x != 0), "microphone continues after music ends");
            // Reads race against repeated Play and Stop calls, and the check passes if neither
            // side throws.
            Parallel.Invoke(() =>
            {
                for (int i = 0; i < 100; i++) mix.Read(new float[960], 0, 960);
            }, () =>
            {
                for (int i = 0; i < 20; i++) { mix.Play(path); mix.Stop(); }
            });
            results.Add("PASS concurrent playback replacement and stop");
        }
        finally { File.Delete(path); }

        string soundDir = Path.Combine(AppContext.BaseDirectory, "Sounds");
        // A missing Sounds folder yields an empty list, which then fails the count check.
        var sounds = Directory.Exists(soundDir) ? Directory.EnumerateFiles(soundDir).ToList() : new List<string>();
        ok(sounds.Count == 20, "all 20 bundled sound files are present");
        foreach (var sound in sounds)
        {
            using var reader = new AudioFileReader(sound);
            ok(reader.TotalTime > TimeSpan.Zero, "bundled audio opens: " + Path.GetFileName(sound));
        }

        using var enumerator = new MMDeviceEnumerator();
        foreach (var flow in new[] { DataFlow.Capture, DataFlow.Render })
            foreach (var device in enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active))
            {
                results.Add(flow + ": " + device.FriendlyName);
                device.Dispose();
            }
        // Reached only when every check has passed.
        File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "self-test.txt"), results);
    }
}
