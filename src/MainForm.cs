/*
 * Builds the window that picks a microphone, an output for the game and a headphone endpoint, and
 * forwards its buttons and sliders to two audio objects. The engine object holds the running
 * route, and a null Mix is treated as no route. The monitor object plays the same sound file
 * separately to the chosen headphones. A 100 ms timer polls the mix for the level bar and the play
 * time. The trial check on load may close the window before it is used.
 */
using NAudio.CoreAudioApi;

namespace GameMicMixer;

/// <summary>
/// Main window: picks the endpoints, runs the route from the microphone to the game, and plays the
/// bundled sounds into the mix and to the user's own headphones.
/// </summary>
public sealed class MainForm : Form
{
    /// <summary>
    /// Started by StartRoute and disposed by StopRoute, and the same object is started again after
    /// that Dispose.
    /// </summary>
    private readonly AudioEngine engine = new();
    private readonly AudioMonitor monitor = new();
    private readonly ComboBox micBox = new() { Name = "micBox" }, outputBox = new() { Name = "outputBox" }, monitorBox = new() { Name = "monitorBox" };
    private readonly Label statusLabel = new() { Name = "statusLabel", AutoSize = true, ForeColor = ProductTheme.Muted };
    private readonly ListBox soundList = new() { Name = "soundList", Dock = DockStyle.Fill };
    /// <summary>
    /// Goes up to 150, so ApplyLevels can raise the microphone to a gain of 1.5; music stops at
    /// 1.0.
    /// </summary>
    private readonly TrackBar micVolume = new() { Name = "micVolume", Maximum = 150, Value = 100, TickFrequency = 10 };
    private readonly TrackBar musicVolume = new() { Name = "musicVolume", Maximum = 100, Value = 35, TickFrequency = 10 };
    private readonly CheckBox muteBox = new() { Name = "muteBox", Text = "麦克风静音", AutoSize = true };
    private readonly ProgressBar levelBar = new() { Name = "levelBar", Maximum = 100 };
    private readonly Label timeLabel = new() { Name = "timeLabel", AutoSize = true, ForeColor = ProductTheme.Muted };
    private readonly System.Windows.Forms.Timer meter = new() { Interval = 100 };
    private readonly string soundDir = Path.Combine(AppContext.BaseDirectory, "Sounds");
    /// <summary>
    /// Set once a sound starts; keeps ShowMeter from writing its end text before anything has
    /// played, and is cleared after that text is shown once.
    /// </summary>
    private bool musicShown;

    public MainForm()
    {
        Text = "GameMicMixer";
        ClientSize = new Size(560, 700);
        StartPosition = FormStartPosition.CenterScreen;
        ProductTheme.ApplyForm(this);

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 2, BackColor = ProductTheme.Background };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        Controls.Add(layout);
        // Each call adds one row: a lone control spans both columns, a filled row takes all spare
        // height, and an undocked left control is aligned to the left edge of its cell.
        void row(Control left, Control? right = null, bool fill = false)
        {
            layout.RowStyles.Add(fill ? new RowStyle(SizeType.Percent, 100) : new RowStyle(SizeType.AutoSize));
            if (left.Dock == DockStyle.None) left.Anchor = AnchorStyles.Left;
            if (right == null) { layout.Controls.Add(left); layout.SetColumnSpan(left, 2); }
            else { layout.Controls.Add(left); layout.Controls.Add(right); right.Dock = DockStyle.Fill; }
        }
        FlowLayoutPanel buttons(params Button[] items)
        {
            var panel = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 6, 0, 6) };
            panel.Controls.AddRange(items);
            return panel;
        }
        Button button(string name, string text, EventHandler click, bool primary = false)
        {
            var item = new Button { Name = name, Text = text };
            ProductTheme.StyleButton(item, primary);
            item.Click += click;
            return item;
        }

        using (var enumerator = new MMDeviceEnumerator())
        {
            // The microphone box lists capture endpoints; the game output and the monitor both
            // list render endpoints.
            foreach (var (box, flow) in new[] { (micBox, DataFlow.Capture), (outputBox, DataFlow.Render), (monitorBox, DataFlow.Render) })
            {
                ProductTheme.StyleField(box);
                box.DropDownStyle = ComboBoxStyle.DropDownList;
                box.DisplayMember = nameof(MMDevice.FriendlyName);
                box.Items.AddRange(enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active).ToArray());
                // The output defaults to the first render endpoint and the monitor to the last, so
                // with two render endpoints each gets a different one; with one, both get the
                // same.
                if (box.Items.Count > 0) box.SelectedIndex = box == monitorBox ? box.Items.Count - 1 : 0;
            }
        }
        ProductTheme.StyleList(soundList);
        // Only file names are kept, sorted; PlaySound joins the chosen name back onto soundDir.
        if (Directory.Exists(soundDir)) soundList.Items.AddRange(Directory.GetFiles(soundDir).Select(Path.GetFileName).OrderBy(f => f).ToArray());

        row(new Label { Text = "麦克风", AutoSize = true }, micBox);
        row(new Label { Text = "输出到游戏", AutoSize = true }, outputBox);
        row(new Label { Text = "监听耳机", AutoSize = true }, monitorBox);
        row(buttons(button("quickRouteButton", "一键路由", (_, _) => FindRoute()), button("startButton", "启动", (_, _) => StartRoute(), true), button("stopButton", "停止", (_, _) => StopRoute())));
        row(statusLabel);
        row(soundList, fill: true);
        // Fade and stop act on both the mix and the headphone copy, and on the monitor alone when
        // no route runs.
        row(buttons(button("playButton", "播放", (_, _) => PlaySound()), button("fadeButton", "淡出", (_, _) => { engine.Mix?.FadeOut(); monitor.FadeOut(); }),
            button("stopMusicButton", "停止音乐", (_, _) => { engine.Mix?.Stop(); monitor.Stop(); })));
        row(new Label { Text = "麦克风音量", AutoSize = true }, micVolume);
        row(new Label { Text = "音乐音量", AutoSize = true }, musicVolume);
        row(muteBox, levelBar);
        row(timeLabel);
        row(ProductTheme.WebsiteLink());

        micVolume.ValueChanged += (_, _) => ApplyLevels();
        // The monitor plays outside the mix, so the music slider sets its volume directly as well.
        musicVolume.ValueChanged += (_, _) => { ApplyLevels(); monitor.SetVolume(musicVolume.Value / 100f); };
        muteBox.CheckedChanged += (_, _) => ApplyLevels();
        // Raised on an audio thread, so the window handles it on its own.
        engine.Failed += message => BeginInvoke(new Action(() => { StopRoute(); statusLabel.Text = message; }));
        meter.Tick += (_, _) => ShowMeter();
        meter.Start();
        FormClosed += (_, _) => { meter.Dispose(); engine.Dispose(); monitor.Dispose(); };
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Only the trial edition checks the remaining time.
        if (!Edition.IsTrial) return;
        var remaining = TrialLicense.GetRemaining();
        // An expired trial shows the modal payment dialog and then closes the window whatever the
        // dialog returns.
        if (remaining == TimeSpan.Zero)
        {
            using (var dialog = new PaymentDialog()) dialog.ShowDialog(this);
            Close();
            return;
        }
        // Total hours plus leftover minutes, e.g. 1 day 2 h 5 min shows 26 hours and 5 minutes.
        Text = $"GameMicMixer {Edition.Name} - 剩余 {(int)remaining.TotalHours} 小时 {remaining.Minutes} 分";
    }

    // Mono's DrawToBitmap paints the form's background alone, without its controls, so --render
    // takes the window from the screen.
    public new void DrawToBitmap(Bitmap bitmap, Rectangle targetBounds)
    {
        using var graphics = Graphics.FromImage(bitmap);
        // Declared with new rather than override, so only calls through a MainForm reference reach
        // this screen copy.
        graphics.CopyFromScreen(Location, targetBounds.Location, targetBounds.Size);
    }

    private void FindRoute()
    {
        // Passes only the friendly names, and the chosen names are matched back to list entries
        // below.
        var route = QuickRoute.Find(micBox.Items.Cast<MMDevice>().Select(d => d.FriendlyName), outputBox.Items.Cast<MMDevice>().Select(d => d.FriendlyName));
        if (route == null)
        {
            statusLabel.Text = "未找到物理麦克风或完整的虚拟声卡对。";
            return;
        }
        micBox.SelectedIndex = micBox.FindStringExact(route.Microphone);
        outputBox.SelectedIndex = outputBox.FindStringExact(route.Speaker);
        // The game must pick the microphone named in the route, which can differ from the output
        // endpoint selected here.
        statusLabel.Text = $"请在游戏中选择麦克风：{route.GameMicrophone}（{route.Driver}）";
    }

    private void StartRoute()
    {
        if (micBox.SelectedItem is not MMDevice mic || outputBox.SelectedItem is not MMDevice output)
        {
            statusLabel.Text = "请选择麦克风和输出设备。";
            return;
        }
        try
        {
            // Any exception leaves the status showing its message instead of the running text.
            engine.Start(mic, output);
            // Runs right after Start so that mute or slider values set before the route existed
            // reach the new mix.
            ApplyLevels();
            statusLabel.Text = "路由运行中：" + mic.FriendlyName + " → " + output.FriendlyName;
        }
        catch (Exception ex) { statusLabel.Text = ex.Message; }
    }

    private void StopRoute()
    {
        // Disposing the engine is the only stop.
        engine.Dispose();
        statusLabel.Text = "已停止。";
    }

    private void ApplyLevels()
    {
        if (engine.Mix is not { } mix) return;
        // Slider values become gains, e.g. 150 gives 1.5 and 35 gives 0.35.
        mix.MicGain = micVolume.Value / 100f;
        mix.MusicGain = musicVolume.Value / 100f;
        mix.Muted = muteBox.Checked;
    }

    private void PlaySound()
    {
        // A sound needs a running route, and then a selected file.
        if (engine.Mix is not { } mix) { statusLabel.Text = "请先启动路由。"; return; }
        if (soundList.SelectedItem is not string sound) { statusLabel.Text = "请选择一个音效。"; return; }
        var path = Path.Combine(soundDir, sound);
        try
        {
            mix.Play(path);
            // The headphone copy plays only when a monitor endpoint is selected; the mix plays
            // regardless.
            if (monitorBox.SelectedItem is MMDevice headphones) monitor.Play(path, headphones, musicVolume.Value / 100f);
            // Set only after both plays succeed, so a failed play leaves the time label alone.
            musicShown = true;
        }
        catch (Exception ex) { statusLabel.Text = ex.Message; }
    }

    private void ShowMeter()
    {
        var mix = engine.Mix;
        // Peak is scaled to percent for the 0–100 bar, e.g. 0.42 shows 42; without a route the bar
        // reads 0.
        levelBar.Value = (int)((mix?.Peak ?? 0) * 100);
        if (!musicShown) return;
        // Positions are shown as minutes and seconds, e.g. 65.3 s gives 01:05.
        if (mix is { Playing: true }) timeLabel.Text = $"{TimeSpan.FromSeconds(mix.Position):mm\\:ss} / {TimeSpan.FromSeconds(mix.Duration):mm\\:ss}";
        else { timeLabel.Text = "播放结束"; musicShown = false; }
    }
}
