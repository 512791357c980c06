/*
 * Builds the app's modal dialogs in code on a shared scrolling shell from Create, with buttons
 * from Button and caption text from Label. Each dialog fills a vertical panel and calls
 * ShowDialog, which blocks until a button sets DialogResult. A button that sets true accepts;
 * false or the shell's close callback cancels. Values are read from the controls only after
 * ShowDialog returns true, and cancelling yields null or false. Settings writes straight into the
 * Settings object it is given and saves it only on the save button.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Cydario.Core;
using Cydario.Core.Media;

namespace Cydario.Desktop;

internal static class Dialogs
{
    /// <summary>
    /// The panel goes back through body so callers can fill it before showing; SizeToContent.Height
    /// makes the window follow its content, and the ScrollViewer takes over when content grows too
    /// tall.
    /// </summary>
    public static FixedSurface Create(Window? owner, string title, out StackPanel body, int width = 480)
    {
        body = new StackPanel { Margin = new Thickness(28) };
        var scroll = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // A non-MainWindow owner, or none, falls back to the application's main window, which is
        // also null if that is not a MainWindow.
        var host = owner as MainWindow ?? Application.Current.MainWindow as MainWindow;
        FixedSurface? dialog = null;
        // The close callback captures dialog before the constructor returns; it only runs after
        // construction, by which time the variable is assigned.
        dialog = new FixedSurface(host, title, scroll, width, 560, () => dialog!.DialogResult = false)
        { SizeToContent = SizeToContent.Height };
        return dialog;
    }

    public static void Alert(string title, string message)
    {
        var window = Create(Application.Current.MainWindow, title, out var body);
        var label = UiKit.Text(message);
        label.Margin = new Thickness(0, 0, 0, 12);
        body.Children.Add(label);
        var button = Button(body, Localization.T("关闭"), () => window.DialogResult = true, true);
        // The single button is both Enter and Esc, so either key dismisses the alert.
        button.IsDefault = button.IsCancel = true;
        window.ShowDialog();
    }

    public static void Label(Panel panel, string text)
        => panel.Children.Add(new TextBlock
        {
            Text = text,
            Foreground = (Brush)Application.Current.Resources["MutedBrush"],
            FontSize = 12,
            Margin = new Thickness(0, 15, 0, 8),
            TextWrapping = TextWrapping.Wrap
        });

    public static Button Button(Panel panel, string text, Action click, bool primary = false)
    {
        var button = new Button { Content = text, Margin = new Thickness(0, 16, 0, 0), HorizontalAlignment = HorizontalAlignment.Stretch };
        if (primary) button.Style = (Style)Application.Current.Resources["PrimaryButton"];
        button.Click += (_, _) => click();
        panel.Children.Add(button);
        return button;
    }

    /// <summary>The × button of a dialog header; a click runs close.</summary>
    public static Button CloseButton(Action close)
    {
        var button = new Button
        {
            Content = "×", FontSize = 20, Padding = new Thickness(8, 0, 8, 0), ToolTip = Localization.T("关闭（Esc）"),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top
        };
        if (Application.Current.TryFindResource("QuietButton") is Style quiet) button.Style = quiet;
        button.Click += (_, _) => close();
        return button;
    }

    public static string? Prompt(Window? owner, string title, string label, string initial = "", int maxLength = 240)
    {
        var window = Create(owner, title, out var body);
        Label(body, label);
        var box = new TextBox { Text = initial, MaxLength = maxLength };
        body.Children.Add(box);
        // Enter accepts and Esc cancels; only an accepted dialog returns text, trimmed, while
        // cancelling returns null even if text was typed.
        Button(body, Localization.T("确定"), () => window.DialogResult = true, true).IsDefault = true;
        Button(body, Localization.T("取消"), () => window.DialogResult = false).IsCancel = true;
        // Selecting the initial text on load lets typing replace it straight away.
        window.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        return window.ShowDialog() == true ? box.Text.Trim() : null;
    }

    public static string? Password(Window? owner, string title, string label)
    {
        var window = Create(owner, title, out var body);
        Label(body, label);
        var box = new PasswordBox { MaxLength = 128 };
        body.Children.Add(box);
        Button(body, Localization.T("确定"), () => window.DialogResult = true, true).IsDefault = true;
        Button(body, Localization.T("取消"), () => window.DialogResult = false).IsCancel = true;
        window.Loaded += (_, _) => box.Focus();
        // The password is returned exactly as typed, without trimming, unlike Prompt.
        return window.ShowDialog() == true ? box.Password : null;
    }

    /// <summary>
    /// Returns ("create", name) or ("join", code), or null when closed without either button
    /// succeeding.
    /// </summary>
    public static (string Mode, string Value)? Community(Window owner)
    {
        var window = Create(owner, Localization.T("你的朋友，你的服务器"), out var body);
        Label(body, Localization.T("创建新的服务器"));
        var name = new TextBox { MaxLength = 40 };
        body.Children.Add(name);
        (string Mode, string Value)? result = null;
        Button(body, Localization.T("创建服务器"), () =>
        {
            // Names shorter than 2 characters after trimming keep the dialog open and refocus the
            // box; "  a " trims to "a" and is refused.
            if (name.Text.Trim().Length < 2) { name.Focus(); return; }
            result = ("create", name.Text.Trim()); window.DialogResult = true;
        }, true);
        Label(body, Localization.T("或使用邀请码加入已有服务器"));
        var code = new TextBox { MaxLength = 300 };
        body.Children.Add(code);
        Button(body, Localization.T("通过邀请加入"), () =>
        {
            // Only a blank code is refused; any other trimmed text is passed on as the join value.
            if (code.Text.Trim().Length == 0) { code.Focus(); return; }
            result = ("join", code.Text.Trim()); window.DialogResult = true;
        });
        window.ShowDialog();
        return result;
    }

    public static bool Settings(Window owner, Settings settings, out bool logout)
    {
        var window = Create(owner, Localization.T("语音与共享设置"), out var body, 540);
        Label(body, Localization.T("麦克风"));
        // Each device list is matched by its Id against the saved device; a saved Id that is not
        // in the list leaves nothing selected.
        var input = new ComboBox { ItemsSource = NativeAudio.Devices(true), SelectedValuePath = "Id", SelectedValue = settings.InputDevice ?? "" };
        body.Children.Add(input);
        Label(body, Localization.T("扬声器 / 耳机"));
        var output = new ComboBox { ItemsSource = NativeAudio.Devices(false), SelectedValuePath = "Id", SelectedValue = settings.OutputDevice ?? "" };
        body.Children.Add(output);
        Label(body, Localization.T("共享编码器"));
        var encoderOptions = new[]
        {
            new AudioDevice("auto", Localization.T("自动选择（推荐）")),
            new AudioDevice("h264_nvenc", "NVIDIA NVENC · H.264"),
            new AudioDevice("h264_nvenc_compat", Localization.T("NVIDIA NVENC（旧驱动兼容）")),
            new AudioDevice("h264_qsv", "Intel Quick Sync · H.264"),
            new AudioDevice("h264_amf", "AMD AMF · H.264")
        };
        var encoder = new ComboBox { ItemsSource = encoderOptions, SelectedValuePath = "Id", SelectedValue = settings.Encoder };
        body.Children.Add(encoder);
        var probeText = new TextBlock
        {
            Text = Localization.T("通过实际编码测试确认显卡可用。"), TextWrapping = TextWrapping.Wrap,
            FontSize = 11, Foreground = ThemePalette.TextColor("#949BA4"), Margin = new Thickness(0, 8, 0, 0)
        };
        body.Children.Add(probeText);
        var probe = new Button { Content = Localization.T("检测硬件编码"), Margin = new Thickness(0, 8, 0, 0) };
        body.Children.Add(probe);
        // The button stays disabled while the probe runs, so it cannot be started twice. The
        // encoder currently chosen in the list is probed, even if it has not been saved.
        probe.Click += async (_, _) =>
        {
            probe.IsEnabled = false;
            probeText.Text = Localization.T("正在用测试画面检测显卡…");
            var result = await NativeCapture.ProbeScreenAsync((string?)encoder.SelectedValue);
            probeText.Text = result.Available ? "✓ " + result.Detail : Localization.T("此编码器不可用：") + result.Detail;
            probeText.Foreground = result.Available ? UiKit.Brush("#23A55A") : UiKit.Brush("#F2A6A6");
            probe.IsEnabled = true;
        };
        Label(body, Localization.T("共享清晰度（保持画面比例）"));
        var quality = new ComboBox { ItemsSource = new[] { 720, 1080, 1440, 2160 }, SelectedItem = settings.ShareHeight };
        body.Children.Add(quality);
        Label(body, Localization.T("共享帧率"));
        var fps = new ComboBox { ItemsSource = new[] { 30, 60 }, SelectedItem = settings.ShareFps };
        body.Children.Add(fps);
        Label(body, Localization.T("共享码率（Mbps）"));
        // Bitrate is stored in kbps and shown in Mbps: 6000 selects 6. A stored 5000 maps to 5,
        // which is not offered, so nothing is selected and saving falls back to 6000.
        var bitrate = new ComboBox { ItemsSource = new[] { 2, 4, 6, 8, 12, 16, 24 }, SelectedItem = settings.ShareBitrateKbps / 1000 };
        body.Children.Add(bitrate);
        Label(body, Localization.T("总输出音量"));
        // The volume runs from 0 to 2 and snaps to tenths.
        var volume = new Slider { Minimum = 0, Maximum = 2, Value = settings.OutputVolume, TickFrequency = 0.1, IsSnapToTickEnabled = true };
        body.Children.Add(volume);
        var tray = new CheckBox { Content = Localization.T("关闭窗口时保留在系统托盘"), IsChecked = settings.MinimizeToTray };
        body.Children.Add(tray);
        Label(body, Localization.T("设备更改在下次加入语音时生效；共享设置在下次共享时生效。建议使用耳机以减少回声。\nCydario · Windows 客户端"));
        var signOut = false;
        // Any list left without a selection saves its fallback: 1080 for height, 60 for frame
        // rate, 6 Mbps for bitrate and "auto" for encoder. Device lists with no selection save
        // null.
        Button(body, Localization.T("保存设置"), () =>
        {
            settings.InputDevice = input.SelectedValue as string;
            settings.OutputDevice = output.SelectedValue as string;
            settings.Encoder = encoder.SelectedValue as string ?? "auto";
            settings.ShareHeight = quality.SelectedItem is int height ? height : 1080;
            settings.ShareFps = fps.SelectedItem is int frameRate ? frameRate : 60;
            settings.ShareBitrateKbps = (bitrate.SelectedItem is int mbps ? mbps : 6) * 1000;
            settings.MinimizeToTray = tray.IsChecked == true;
            settings.OutputVolume = volume.Value;
            settings.Save();
            window.DialogResult = true;
        }, true);
        // Signing out closes the dialog as a cancel, so the method returns false with logout true,
        // and nothing on the form is saved.
        Button(body, Localization.T("退出当前账号"), () => { signOut = true; window.DialogResult = false; });
        var ok = window.ShowDialog() == true;
        logout = signOut;
        return ok;
    }

    public static (CaptureSource Source, bool Audio)? Share(Window owner, Settings settings)
    {
        var window = Create(owner, Localization.T("选择你想分享的画面"), out var body, 600);
        // The summary strips "h264_" and upper-cases the rest, so "h264_qsv" shows as "QSV" and
        // "auto" as "AUTO".
        Label(body, Localization.F("{0}p · {1} 帧 · {2} Mbps · {3}", settings.ShareHeight, settings.ShareFps,
            settings.ShareBitrateKbps / 1000, settings.Encoder.Replace("h264_", "").ToUpperInvariant()));
        var sources = new ListBox { ItemsSource = CaptureSources.List(), Height = 280 };
        body.Children.Add(sources);
        var audio = new CheckBox { Content = Localization.T("同时分享声音（窗口：仅此应用；屏幕：系统声音，排除 Cydario）"), IsChecked = false };
        body.Children.Add(audio);
        Label(body, Localization.T("共享整个屏幕时，屏幕上出现的其他内容也会被看见。游戏建议使用无边框窗口；独占全屏切换需要在你的游戏中验证。选择最小化窗口后，开始共享会自动还原该窗口；共享期间请勿再次最小化。"));
        // Refreshing replaces the list, which also clears the current selection.
        Button(body, Localization.T("刷新窗口列表"), () => sources.ItemsSource = CaptureSources.List());
        Button(body, Localization.T("开始共享"), () =>
        {
            // Without a selection the button does nothing and the dialog stays open.
            if (sources.SelectedItem != null) window.DialogResult = true;
        }, true);
        return window.ShowDialog() == true && sources.SelectedItem is CaptureSource source
            ? (source, audio.IsChecked == true)
            : null;
    }

    /// <summary>
    /// 选择一个要分享其音频的应用/游戏。列表可刷新；仅分享所选应用的声音，
    /// 麦克风与朋友的声音不会被混入。
    /// </summary>
    public static async System.Threading.Tasks.Task<AudioApplication?> ApplicationAudioAsync(Window owner)
    {
        // The application list is fetched before the window is built, so the dialog only appears
        // after this first listing finishes.
        var applications = await ProcessAudio.ListAsync();
        var window = Create(owner, Localization.T("分享应用声音"), out var body, 500);
        Label(body, Localization.T("仅分享选中的应用及其子进程。麦克风与朋友的声音不会混入。请先让音乐或游戏播放声音，再刷新列表。"));
        var list = new ListBox { ItemsSource = applications, Height = 220 };
        body.Children.Add(list);
        var refresh = new Button { Content = Localization.T("刷新应用列表"), Margin = new Thickness(0, 12, 0, 0) };
        body.Children.Add(refresh);
        refresh.Click += async (_, _) =>
        {
            refresh.IsEnabled = false;
            // finally re-enables the button even when listing throws, so refresh stays usable
            // after a failure.
            try { list.ItemsSource = await ProcessAudio.ListAsync(); }
            finally { refresh.IsEnabled = true; }
        };
        Button(body, Localization.T("分享声音"), () =>
        {
            if (list.SelectedItem != null) window.DialogResult = true;
        }, true);
        return window.ShowDialog() == true ? list.SelectedItem as AudioApplication : null;
    }
}
