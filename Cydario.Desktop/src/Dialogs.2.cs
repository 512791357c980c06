/*
 * Builds the app's modal dialogs in code, all starting from Create, which returns a themed window
 * plus the StackPanel that callers fill through the Label and Button helpers. Each public method
 * adds its controls, shows the dialog modally, and turns the outcome into a return value. Buttons
 * close a dialog by setting DialogResult, and returns are read only after ShowDialog ends.
 * Settings saves its changes into the passed settings object before closing, and
 * ApplicationAudioAsync loads its list before the window is built.
 */
using Cydario.Core.Media;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace Cydario.Desktop;

static class Dialogs
{
    public static Window Create(Window owner, string title, out StackPanel body, int width = 480)
    {
        // SizeToContent lets the window grow with its content but never past MaxHeight; beyond
        // that the ScrollViewer scrolls. MaxHeight is the work area minus 80 with a floor of 260,
        // so a 1040 work area gives 960 and a 300 one gives 260.
        var dialog = new Window { Owner = owner, Title = title + " · Cydario", Width = width, SizeToContent = SizeToContent.Height, MaxHeight = Math.Max(260, SystemParameters.WorkArea.Height - 80), ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false };
        dialog.SourceInitialized += (_, _) =>
        {
            // The window handle only exists once SourceInitialized fires. Dark text (red channel
            // below 128, such as 30) yields 0, and light text (255) or a TextBrush that is not a
            // SolidColorBrush yields 1.
            int dark = Application.Current.Resources["TextBrush"] is SolidColorBrush text && text.Color.R < 128 ? 0 : 1; // native title bar follows the dialog theme
            // The returned status is discarded, so a failed call just leaves the default title
            // bar.
            _ = DwmSetWindowAttribute(new WindowInteropHelper(dialog).Handle, 20, ref dark, sizeof(int));
        };
        // The title TextBlock is always the first child, so anything callers add lands below it.
        body = new StackPanel { Margin = new Thickness(28) };
        body.Children.Add(new TextBlock { Text = title, FontSize = 23, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 20) });
        dialog.Content = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        return dialog;
    }
    public static void Label(Panel panel, string text) => panel.Children.Add(new TextBlock { Text = text, Foreground = (Brush)Application.Current.Resources["MutedBrush"], FontSize = 12, Margin = new Thickness(0, 15, 0, 8), TextWrapping = TextWrapping.Wrap });
    /// <summary>
    /// The button is returned so callers can mark it IsDefault or IsCancel; primary buttons take
    /// the PrimaryButton style from application resources.
    /// </summary>
    public static Button Button(Panel panel, string text, Action click, bool primary = false) { var b = new Button { Content = text, Margin = new Thickness(0, 16, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch }; if (primary) b.Style = (Style)Application.Current.Resources["PrimaryButton"]; b.Click += (_, _) => click(); panel.Children.Add(b); return b; }
    public static string? Prompt(Window owner, string title, string label, string initial = "", int maxLength = 240)
    {
        var dialog = Create(owner, title, out var body);
        Label(body, label); var input = new TextBox { Text = initial, MaxLength = maxLength }; body.Children.Add(input);
        // Setting DialogResult closes the modal window, and IsDefault lets Enter trigger this
        // button just as IsCancel lets Esc trigger the next one.
        Button(body, Cydario.Core.Localization.T("确定"), () => dialog.DialogResult = true, true).IsDefault = true;
        Button(body, Cydario.Core.Localization.T("取消"), () => dialog.DialogResult = false).IsCancel = true;
        // SelectAll on load means typing replaces the initial text instead of appending to it.
        dialog.Loaded += (_, _) => { input.Focus(); input.SelectAll(); };
        // Cancel or the window's close button returns null; otherwise the text comes back trimmed,
        // so "  abc " becomes "abc".
        return dialog.ShowDialog() == true ? input.Text.Trim() : null;
    }
    public static string? Password(Window owner, string title, string label)
    {
        var dialog = Create(owner, title, out var body);
        Label(body, label); var input = new PasswordBox { MaxLength = 128 }; body.Children.Add(input);
        Button(body, Cydario.Core.Localization.T("确定"), () => dialog.DialogResult = true, true).IsDefault = true;
        Button(body, Cydario.Core.Localization.T("取消"), () => dialog.DialogResult = false).IsCancel = true;
        dialog.Loaded += (_, _) => input.Focus();
        // Unlike Prompt, the password is returned untrimmed.
        return dialog.ShowDialog() == true ? input.Password : null;
    }
    public static (string Mode, string Value)? Community(Window owner)
    {
        // result stays null unless one of the two buttons passes its check, so closing the window
        // returns null.
        var dialog = Create(owner, Cydario.Core.Localization.T("你的朋友，你的服务器"), out var body); (string Mode, string Value)? result = null;
        Label(body, Cydario.Core.Localization.T("创建新的服务器")); var name = new TextBox { MaxLength = 40 }; body.Children.Add(name);
        // A name shorter than two characters after trimming keeps the dialog open and refocuses
        // the box; "A" is refused and "AB" is accepted.
        Button(body, Cydario.Core.Localization.T("创建服务器"), () => { if (name.Text.Trim().Length < 2) { name.Focus(); return; } result = ("create", name.Text.Trim()); dialog.DialogResult = true; }, true);
        Label(body, Cydario.Core.Localization.T("或使用邀请码加入已有服务器")); var code = new TextBox { MaxLength = 300 }; body.Children.Add(code);
        Button(body, Cydario.Core.Localization.T("通过邀请加入"), () => { if (code.Text.Trim().Length == 0) { code.Focus(); return; } result = ("join", code.Text.Trim()); dialog.DialogResult = true; });
        dialog.ShowDialog(); return result;
    }
    public static bool Settings(Window owner, Cydario.Core.Settings settings, out bool logout)
    {
        var dialog = Create(owner, Cydario.Core.Localization.T("语音与共享设置"), out var body, 540);
        // Both device lists select by AudioDevice.Id, and a null saved device is looked up as an
        // empty Id.
        Label(body, Cydario.Core.Localization.T("麦克风")); var input = new ComboBox { ItemsSource = NativeAudio.Devices(true), SelectedValuePath = nameof(AudioDevice.Id), SelectedValue = settings.InputDevice ?? "" }; body.Children.Add(input);
        Label(body, Cydario.Core.Localization.T("扬声器 / 耳机")); var output = new ComboBox { ItemsSource = NativeAudio.Devices(false), SelectedValuePath = nameof(AudioDevice.Id), SelectedValue = settings.OutputDevice ?? "" }; body.Children.Add(output);
        Label(body, Cydario.Core.Localization.T("共享编码器"));
        // AudioDevice is reused here only as an Id and label pair, so the encoder Id is what gets
        // saved.
        var encoders = new[] { new AudioDevice("auto", Cydario.Core.Localization.T("自动选择（推荐）")), new AudioDevice("h264_nvenc", "NVIDIA NVENC · H.264"), new AudioDevice("h264_nvenc_compat", Cydario.Core.Localization.T("NVIDIA NVENC（旧驱动兼容）")), new AudioDevice("h264_qsv", "Intel Quick Sync · H.264"), new AudioDevice("h264_amf", "AMD AMF · H.264") };
        var encoder = new ComboBox { ItemsSource = encoders, SelectedValuePath = nameof(AudioDevice.Id), SelectedValue = settings.Encoder }; body.Children.Add(encoder);
        var probeText = new TextBlock { Text = Cydario.Core.Localization.T("通过实际编码测试确认显卡可用。"), TextWrapping = TextWrapping.Wrap, FontSize = 11, Foreground = ThemePalette.TextColor("#949BA4"), Margin = new Thickness(0, 8, 0, 0) };
        body.Children.Add(probeText);
        var probe = new Button { Content = Cydario.Core.Localization.T("检测硬件编码"), Margin = new Thickness(0, 8, 0, 0) };
        body.Children.Add(probe);
        // The button stays disabled during the asynchronous probe, which stops overlapping probes.
        // It tests whatever encoder is currently selected, even if that choice is not saved yet.
        probe.Click += async (_, _) =>
        {
            probe.IsEnabled = false;
            probeText.Text = Cydario.Core.Localization.T("正在用测试画面检测显卡…");
            var result = await Cydario.Core.Media.NativeCapture.ProbeScreenAsync((string)encoder.SelectedValue);
            probeText.Text = result.Available ? "✓ " + result.Detail : Cydario.Core.Localization.T("此编码器不可用：") + result.Detail; probeText.Foreground = result.Available ? UiKit.Brush("#23A55A") : UiKit.Brush("#F2A6A6");
            probe.IsEnabled = true;
        };
        Label(body, Cydario.Core.Localization.T("共享清晰度（保持画面比例）")); var quality = new ComboBox { ItemsSource = new[] { 720, 1080, 1440, 2160 }, SelectedItem = settings.ShareHeight }; body.Children.Add(quality);
        Label(body, Cydario.Core.Localization.T("共享帧率")); var fps = new ComboBox { ItemsSource = new[] { 30, 60 }, SelectedItem = settings.ShareFps }; body.Children.Add(fps);
        // Bitrate is stored in kbps but shown in Mbps, so 6000 shows as 6. A stored value that is
        // not in the list, such as 5000, selects nothing.
        Label(body, Cydario.Core.Localization.T("共享码率（Mbps）")); var bitrate = new ComboBox { ItemsSource = new[] { 2, 4, 6, 8, 12, 16, 24 }, SelectedItem = settings.ShareBitrateKbps / 1000 }; body.Children.Add(bitrate);
        Label(body, Cydario.Core.Localization.T("总输出音量")); var volume = new Slider { Minimum = 0, Maximum = 2, Value = settings.OutputVolume, TickFrequency = .1, IsSnapToTickEnabled = true }; body.Children.Add(volume);
        var tray = new CheckBox { Content = Cydario.Core.Localization.T("关闭窗口时保留在系统托盘"), IsChecked = settings.MinimizeToTray }; body.Children.Add(tray);
        Label(body, Cydario.Core.Localization.T("设备更改在下次加入语音时生效；共享设置在下次共享时生效。当前版本建议使用耳机，尚未加入回声消除。\nCydario Native 0.2.0 alpha · 独立 Windows 应用"));
        bool signOut = false;
        // Every unselected combo falls back on save: encoder to auto, height to 1080, fps to 60,
        // bitrate to 6 Mbps, which is 6000 kbps. All fields are written before settings.Save(),
        // and the dialog closes only after that.
        Button(body, Cydario.Core.Localization.T("保存设置"), () => { settings.InputDevice = input.SelectedValue as string; settings.OutputDevice = output.SelectedValue as string; settings.Encoder = encoder.SelectedValue as string ?? "auto"; settings.ShareHeight = quality.SelectedItem as int? ?? 1080; settings.ShareFps = fps.SelectedItem as int? ?? 60; settings.ShareBitrateKbps = (bitrate.SelectedItem as int? ?? 6) * 1000; settings.MinimizeToTray = tray.IsChecked == true; settings.OutputVolume = volume.Value; settings.Save(); dialog.DialogResult = true; }, true);
        // Sign-out closes the dialog with a false result and raises the flag, so the caller sees
        // false with logout true. Closing the window instead gives false with logout false.
        Button(body, Cydario.Core.Localization.T("退出当前账号"), () => { signOut = true; dialog.DialogResult = false; });
        var result = dialog.ShowDialog() == true; logout = signOut; return result;
    }
    public static (CaptureSource Source, bool Audio)? Share(Window owner, Cydario.Core.Settings settings)
    {
        var dialog = Create(owner, Cydario.Core.Localization.T("选择你想分享的画面"), out var body, 600);
        // The encoder Id loses its h264_ prefix and is uppercased, so h264_nvenc shows as NVENC
        // and auto as AUTO.
        Label(body, Cydario.Core.Localization.F("{0}p · {1} 帧 · {2} Mbps · {3}", settings.ShareHeight, settings.ShareFps, settings.ShareBitrateKbps / 1000, settings.Encoder.Replace("h264_", "").ToUpperInvariant()));
        var sources = new ListBox { ItemsSource = CaptureSources.List(), Height = 280 }; body.Children.Add(sources);
        var audio = new CheckBox { Content = Cydario.Core.Localization.T("同时分享声音（窗口：仅此应用；屏幕：系统声音，排除 Cydario）"), IsChecked = false }; body.Children.Add(audio);
        Label(body, Cydario.Core.Localization.T("共享整个屏幕时，屏幕上出现的其他内容也会被看见。游戏建议使用无边框窗口；独占全屏切换需要在你的游戏中验证。选择最小化窗口后，开始共享会自动还原该窗口；共享期间请勿再次最小化。"));
        Button(body, Cydario.Core.Localization.T("刷新窗口列表"), () => sources.ItemsSource = CaptureSources.List());
        // With nothing selected, the click is ignored and the dialog stays open.
        Button(body, Cydario.Core.Localization.T("开始共享"), () => { if (sources.SelectedItem is not null) dialog.DialogResult = true; }, true);
        return dialog.ShowDialog() == true && sources.SelectedItem is CaptureSource source ? (source, audio.IsChecked == true) : null;
    }
    public static async Task<AudioApplication?> ApplicationAudioAsync(Window owner)
    {
        // The list is awaited before the window exists, so the dialog opens already filled.
        var applications = await Cydario.Core.Media.ProcessAudio.ListAsync();
        var dialog = Create(owner, Cydario.Core.Localization.T("分享应用声音"), out var body, 500);
        Label(body, Cydario.Core.Localization.T("仅分享选中的应用及其子进程。麦克风与朋友的声音不会混入。请先让音乐或游戏播放声音，再刷新列表。"));
        var list = new ListBox { ItemsSource = applications, Height = 220 }; body.Children.Add(list);
        var refresh = new Button { Content = Cydario.Core.Localization.T("刷新应用列表"), Margin = new Thickness(0, 12, 0, 0) }; body.Children.Add(refresh);
        // The finally block re-enables refresh even when listing throws.
        refresh.Click += async (_, _) => { refresh.IsEnabled = false; try { list.ItemsSource = await Cydario.Core.Media.ProcessAudio.ListAsync(); } finally { refresh.IsEnabled = true; } };
        Button(body, Cydario.Core.Localization.T("分享声音"), () => { if (list.SelectedItem is not null) dialog.DialogResult = true; }, true);
        return dialog.ShowDialog() == true ? list.SelectedItem as AudioApplication : null;
    }
    /// <summary>
    /// Native DWM call used only by the title-bar handler in Create.
    /// </summary>
    [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);
}
