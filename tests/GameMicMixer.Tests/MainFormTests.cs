/*
 * Drives MainForm in-process by control name, pumping its message loop with Application.DoEvents,
 * then reads the WAV files the render endpoints wrote to measure what was played. Each test gets a
 * fresh folder for XDG_DATA_HOME, so trial state is its own, and the constructor empties the
 * output and headphone files. Two tests instead run the built program under mono with a flag and
 * check its exit code and the files it writes. Dispose closes the window, deletes files the test
 * added beside the program and removes the data folder.
 */
using System.Diagnostics;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

// The tests share the endpoint files and the Sounds folder beside the program.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GameMicMixer.Tests;

/// <summary>
/// Drives the real main window as a user does, on the endpoint stand-in's files, each test with a
/// trial of its own.
/// </summary>
public sealed class MainFormTests : IDisposable
{
    private static readonly string Bin = AppContext.BaseDirectory;
    /// <summary>
    /// Endpoint files whose names without extension are the friendly names shown in the combo
    /// boxes.
    /// </summary>
    private static readonly string Output = Path.Combine(Bin, "devices", "Render", "CABLE Input (VB-Audio Virtual Cable).wav");
    private static readonly string Headphones = Path.Combine(Bin, "devices", "Render", "Speakers (USB Audio).wav");
    private const string Microphone = "Microphone (USB Audio)";
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own GUID folder.
    /// </summary>
    private readonly string dataHome = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    /// <summary>
    /// Files added to the shared device and Sounds folders, deleted in Dispose.
    /// </summary>
    private readonly List<string> madeFiles = [];
    private MainForm? form;

    public MainFormTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        // No test reads what an earlier one played.
        foreach (var endpoint in new[] { Output, Headphones }) new WaveFileWriter(endpoint, new WaveFormat(48000, 16, 2)).Dispose();
    }

    public void Dispose()
    {
        if (form is { IsDisposed: false }) form.Close();
        form?.Dispose();
        // Runs after the form is disposed, so the files can be deleted.
        foreach (var file in madeFiles) File.Delete(file);
        if (Directory.Exists(dataHome)) Directory.Delete(dataHome, true);
    }

    [Fact]
    public void SelfTest_passes_and_lists_the_endpoints()
    {
        Assert.Equal(0, RunProgram("--self-test"));
        var lines = File.ReadAllLines(Path.Combine(Bin, "self-test.txt"));
        Assert.Contains("PASS all 20 bundled sound files are present", lines);
        Assert.Contains("Capture: " + Microphone, lines);
        Assert.Contains("Render: CABLE Input (VB-Audio Virtual Cable)", lines);
    }

    [Fact]
    public void Render_writes_a_preview_of_the_window()
    {
        var preview = Path.Combine(Bin, "preview.png");
        File.Delete(preview);
        Assert.Equal(0, RunProgram("--render"));
        using var image = new Bitmap(preview);
        var colours = new HashSet<Color>();
        // Every third pixel in each direction is sampled.
        for (var x = 0; x < image.Width; x += 3)
            for (var y = 0; y < image.Height; y += 3) colours.Add(image.GetPixel(x, y));
        // A window drawn without its controls is a single colour.
        Assert.True(colours.Count > 20, $"{colours.Count} colours");
    }

    [Fact]
    public void Route_carries_the_microphone_to_the_output()
    {
        Open();
        Find<ComboBox>("micBox").SelectedIndex = Find<ComboBox>("micBox").FindStringExact(Microphone);
        Click("startButton");
        // Started again while running, as to switch devices: the old devices' stop is no failure.
        Click("startButton");
        // Gives the looping microphone time to deliver audio before the route is stopped.
        Pump(600);
        Assert.StartsWith("路由运行中", Status);
        Click("stopButton");
        // Reading only after Stop lets the output file's writer close first.
        Assert.True(Peak(Output) > 0.3f);
    }

    [Fact]
    public void Quick_route_selects_the_pair_and_names_the_game_microphone()
    {
        Open();
        Click("quickRouteButton");
        Assert.Equal(Microphone, Find<ComboBox>("micBox").Text);
        Assert.Equal("CABLE Input (VB-Audio Virtual Cable)", Find<ComboBox>("outputBox").Text);
        Assert.Contains("CABLE Output (VB-Audio Virtual Cable)", Status);
        Assert.Contains("VB-CABLE", Status);
    }

    [Fact]
    public void Mute_holds_for_a_route_started_later()
    {
        Open();
        Find<CheckBox>("muteBox").Checked = true;
        Click("quickRouteButton");
        Click("startButton");
        Pump(500);
        Click("stopButton");
        // Exactly zero shows the mute set before the route existed reached the mix.
        Assert.Equal(0f, Peak(Output));
    }

    [Fact]
    public void A_sound_plays_into_the_output_and_the_monitor()
    {
        // A 0.4 s tone at gain 0.5, well above the 0.1 threshold below.
        Tone("test-tone.wav", 2, 0.4);
        // Muted so the output holds only the sound, not the microphone.
        StartMutedRoute();
        Find<ListBox>("soundList").SelectedItem = "test-tone.wav";
        Click("playButton");
        WaitForEnd();
        Click("stopButton");
        Assert.True(Peak(Output) > 0.1f);
        Assert.True(Peak(Headphones) > 0.1f);
    }

    [Fact]
    public void Fade_out_and_stop_end_the_music_in_the_mix_and_the_monitor()
    {
        Tone("test-tone.wav", 2, 5);
        StartMutedRoute();
        Find<ListBox>("soundList").SelectedItem = "test-tone.wav";
        // Each pass plays again: the first ends the music with a fade, the second with a stop.
        foreach (var button in new[] { "fadeButton", "stopMusicButton" })
        {
            Click("playButton");
            Pump(300);
            // After 300 ms the label shows the 5-second length, e.g. 00:00 / 00:05.
            Assert.Contains("/ 00:05", Find<Label>("timeLabel").Text);
            Click(button);
            WaitForEnd();
            using var monitored = Played(Headphones);
            // A headphone recording under 2 s of a 5-second tone shows the button cut it short.
            Assert.True(monitored.TotalTime < TimeSpan.FromSeconds(2), button);
        }
    }

    [Fact]
    public void An_expired_trial_shows_the_payment_dialog_and_closes_the_window()
    {
        var folder = Directory.CreateDirectory(Path.Combine(dataHome, "Zallario", "DeltaMusicBox")).FullName;
        // A first start two days back, which the test expects to lie beyond the trial.
        File.WriteAllText(Path.Combine(folder, "trial.json"), $"{{\"FirstStartedUtc\":\"{DateTimeOffset.UtcNow.AddDays(-2):O}\"}}");
        var shown = false;
        // ShowDialog runs its own message loop, so this timer still ticks and closes the dialog
        // while OnLoad waits on it.
        using var closer = new System.Windows.Forms.Timer { Interval = 50 };
        closer.Tick += (_, _) =>
        {
            foreach (var dialog in Application.OpenForms.OfType<PaymentDialog>().ToList()) { shown = true; dialog.Close(); }
        };
        closer.Start();
        Open();
        Assert.True(shown);
        // Close runs right after the dialog, so the window ends disposed or hidden.
        Assert.True(form!.IsDisposed || !form.Visible);
    }

    [Fact]
    public void Errors_show_their_message_and_leave_the_route_stopped()
    {
        // Not a WAV file, so starting from it throws.
        var broken = Path.Combine(Bin, "devices", "Capture", "Broken.wav");
        File.WriteAllText(broken, "not a wave file");
        madeFiles.Add(broken);
        var empty = Path.Combine(Bin, "devices", "Capture", "Empty.wav");
        // A header with no samples: the stub microphone's thread throws and the engine reports
        // Failed.
        new WaveFileWriter(empty, new WaveFormat(16000, 16, 1)).Dispose();
        madeFiles.Add(empty);
        // Three channels, which the mix rejects when played.
        Tone("three-channels.wav", 3, 0.2);
        Open();
        var mic = Find<ComboBox>("micBox");

        // -1 clears the selection, so StartRoute finds no microphone.
        mic.SelectedIndex = -1;
        Click("startButton");
        Assert.Equal("请选择麦克风和输出设备。", Status);
        Click("playButton");
        Assert.Equal("请先启动路由。", Status);

        // An exception from Start.
        mic.SelectedItem = mic.Items.Cast<object>().Single(d => mic.GetItemText(d) == "Broken");
        Click("startButton");
        Assert.DoesNotContain("路由运行中", Status);
        Click("playButton");
        Assert.Equal("请先启动路由。", Status);

        // The engine's Failed event, raised on the microphone's thread.
        mic.SelectedIndex = mic.FindStringExact("Empty");
        Click("startButton");
        Pump(500);
        // The failure message names the empty file.
        Assert.Contains(empty, Status);
        Click("playButton");
        Assert.Equal("请先启动路由。", Status);

        mic.SelectedIndex = mic.FindStringExact(Microphone);
        Click("startButton");
        Click("playButton");
        Assert.Equal("请选择一个音效。", Status);
        Find<ListBox>("soundList").SelectedItem = "three-channels.wav";
        Click("playButton");
        Assert.Equal("请选择单声道或双声道音频 / 麦克风。", Status);
    }

    private void Open()
    {
        form = new MainForm();
        form.Show();
        // Lets the window paint and its timer start before the test touches controls.
        Pump(100);
    }

    private void StartMutedRoute()
    {
        Open();
        Find<CheckBox>("muteBox").Checked = true;
        Click("quickRouteButton");
        Click("startButton");
    }

    /// <summary>
    /// Searches nested panels; Single fails the test if a name is missing or repeated.
    /// </summary>
    private T Find<T>(string name) where T : Control => (T)form!.Controls.Find(name, true).Single();
    /// <summary>
    /// PerformClick runs the handler synchronously.
    /// </summary>
    private void Click(string name) => Find<Button>(name).PerformClick();
    private string Status => Find<Label>("statusLabel").Text;

    private void WaitForEnd()
    {
        var clock = Stopwatch.StartNew();
        while (Find<Label>("timeLabel").Text != "播放结束" && clock.ElapsedMilliseconds < 3000) Pump(50);
        Assert.Equal("播放结束", Find<Label>("timeLabel").Text);
    }

    private static void Pump(int milliseconds)
    {
        var clock = Stopwatch.StartNew();
        // DoEvents runs queued messages, including BeginInvoke calls, posted PlaybackStopped
        // handlers and timer ticks.
        while (clock.ElapsedMilliseconds < milliseconds) { Application.DoEvents(); Thread.Sleep(10); }
    }

    private void Tone(string name, int channels, double seconds)
    {
        var path = Path.Combine(Bin, "Sounds", name);
        // 44.1 kHz at gain 0.5, cut to the given length and written as 16-bit.
        WaveFileWriter.CreateWaveFile16(path, new SignalGenerator(44100, channels) { Gain = 0.5 }.Take(TimeSpan.FromSeconds(seconds)));
        madeFiles.Add(path);
    }

    // The monitor ends on its own thread, after the mix: its file is whole once its writer has
    // closed, and until then its header gives no format.
    private static WaveFileReader Played(string path)
    {
        var clock = Stopwatch.StartNew();
        while (true)
        {
            try { return new WaveFileReader(path); }
            catch (FormatException) when (clock.ElapsedMilliseconds < 3000) { Pump(50); }
        }
    }

    private static float Peak(string path)
    {
        using var reader = Played(path);
        var samples = reader.ToSampleProvider();
        // Reads SampleRate samples per block, one second for mono.
        var buffer = new float[reader.WaveFormat.SampleRate];
        var peak = 0f;
        int read;
        while ((read = samples.Read(buffer, 0, buffer.Length)) > 0)
            for (var index = 0; index < read; index++) peak = Math.Max(peak, Math.Abs(buffer[index]));
        return peak;
    }

    private int RunProgram(string argument)
    {
        var start = new ProcessStartInfo("mono", $"\"{Path.Combine(Bin, "GameMicMixer.exe")}\" {argument}") { UseShellExecute = false };
        // The child reads trial state from the same per-test folder.
        start.EnvironmentVariables["XDG_DATA_HOME"] = dataHome;
        using var process = Process.Start(start)!;
        Assert.True(process.WaitForExit(60_000));
        return process.ExitCode;
    }
}
