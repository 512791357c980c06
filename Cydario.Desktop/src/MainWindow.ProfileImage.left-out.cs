// Left out of the build (see the README): copies of MainWindow members from MainWindow.ProfileImage.cs
// that another file builds. Kept here unchanged so that no line of the first commit is lost.

namespace Cydario.Desktop;

public partial class MainWindow
{
    private void RenderAudioSettings(Panel panel)
    {
        UiKit.Heading(panel, Localization.T("语音"),
            Localization.T("选择麦克风和扬声器，在加入通话前测试自己的声音。"));
        _settingsAnchors[Localization.T("语音")] = panel;
        var inputs = SafeAudioDevices(true, _settings.InputDevice);
        var outputs = SafeAudioDevices(false, _settings.OutputDevice);
        var (deviceLeft, deviceRight) = SettingsColumns(panel);
        var input = UiKit.Select(deviceLeft, Localization.T("输入设备"), inputs, inputs.FirstOrDefault(x => x.Selected));
        var output = UiKit.Select(deviceRight, Localization.T("输出设备"), outputs, outputs.FirstOrDefault(x => x.Selected));
        var (levelLeft, levelRight) = SettingsColumns(panel);
        var gain = AudioVolume(levelLeft, Localization.T("麦克风音量"), _settings.MicrophoneGain);
        var volume = AudioVolume(levelRight, Localization.T("扬声器音量"), _settings.OutputVolume);
        UiKit.Button(panel, Localization.T("刷新设备列表"), async () =>
        {
            AudioDevice.Refresh();
            await Task.CompletedTask;
        }, false).HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        panel = AddSettingsSection(Localization.T("麦克风处理"),
            Localization.T("调整降噪、回声消除与说话方式。"));
        var voiceQuality = UiKit.Select(panel, Localization.T("语音音质（kbps）"), [64, 96, 128],
            AudioQuality.Voice(_settings.VoiceBitrateKbps));
        var applicationQuality = UiKit.Select(panel, Localization.T("共享声音音质（kbps）"), [160, 192, 256, 320],
            AudioQuality.Application(_settings.ApplicationBitrateKbps));
        UiKit.Label(panel, Localization.T("默认语音 64、共享声音 160。更高档位占用更多带宽，重新加入语音后生效。"));
        var noise = UiKit.Toggle(panel, Localization.T("背景降噪"), _settings.NoiseSuppression);
        var echo = UiKit.Toggle(panel, Localization.T("回声消除"), _settings.EchoCancellation);
        var noiseStrength = new Slider
        {
            Minimum = 10,
            Maximum = 40,
            TickFrequency = 5,
            IsSnapToTickEnabled = true,
            Value = _settings.NoiseSuppressionDb,
            IsEnabled = noise.IsChecked == true
        };
        UiKit.Label(panel, Localization.T("降噪强度（右侧更强）"));
        panel.Children.Add(noiseStrength);
        UiKit.Label(panel, Localization.T("用于风扇、空调等持续底噪；过强可能影响轻声说话。"));
        noise.Checked += (_, _) => noiseStrength.IsEnabled = true;
        noise.Unchecked += (_, _) => noiseStrength.IsEnabled = false;
        AddMicrophoneCheck(panel, input, output, gain, volume, noise, noiseStrength);
        var threshold = new Slider { Minimum = -80, Maximum = -20, Value = _settings.VoiceThreshold, IsMoveToPointEnabled = true };
        UiKit.Label(panel, Localization.T("语音激活灵敏度（左侧更灵敏）"));
        panel.Children.Add(threshold);
        var ptt = UiKit.Toggle(panel, Localization.T("按键说话"), _settings.PushToTalk);
        var keys = new[]
        {
            new Choice(86, "V"), new Choice(119, "F8"), new Choice(164, Localization.T("左 Alt")),
            new Choice(5, Localization.T("鼠标侧键 1")), new Choice(6, Localization.T("鼠标侧键 2"))
        };
        var pttKey = UiKit.Select(panel, Localization.T("说话按键"), keys,
            keys.FirstOrDefault(x => x.Id == _settings.PttVirtualKeyCode));
        panel = AddSettingsSection(Localization.T("摄像头"), Localization.T("选择在视频通话中使用的摄像头。"));
        var camera = AddCameraSelector(panel);
        panel = AddSettingsSection(Localization.T("屏幕共享"), Localization.T("使用显卡编码，共享清晰度与帧率独立设置。"));
        var encoders = new[]
        {
            new AudioDevice("auto", Localization.T("自动选择（推荐）")),
            new AudioDevice("h264_nvenc", "NVIDIA NVENC"),
            new AudioDevice("h264_nvenc_compat", Localization.T("NVIDIA NVENC（旧驱动兼容）")),
            new AudioDevice("h264_qsv", "Intel Quick Sync"), new AudioDevice("h264_amf", "AMD AMF")
        };
        var encoder = UiKit.Select(panel, Localization.T("共享编码器"), encoders,
            encoders.FirstOrDefault(x => x.Id == _settings.ShareEncoder));
        var (shareLeft, shareRight) = SettingsColumns(panel);
        var height = UiKit.Select(shareLeft, Localization.T("共享清晰度"), [720, 1080, 1440, 2160], _settings.ShareHeight);
        var fps = UiKit.Select(shareRight, Localization.T("共享帧率"), [30, 60], _settings.ShareFps);
        // Bitrate is stored in kbps and shown in Mbps; saving multiplies by 1000, so 8 on screen
        // is saved as 8000.
        var bitrate = UiKit.Select(panel, Localization.T("共享码率（Mbps）"), [4, 6, 8, 12, 16, 24], _settings.ShareBitrateKbps / 1000);
        var delays = new[]
        {
            new Choice(0, Localization.T("关闭（最低延迟）")), new Choice(33, Localization.T("轻度 · 33 毫秒")),
            new Choice(67, Localization.T("平滑 · 67 毫秒（默认）"))
        };
        var smoothing = UiKit.Select(panel, Localization.T("观看平滑缓冲"), delays,
            delays.FirstOrDefault(x => x.Id == _settings.ShareSmoothingDelayMs) ?? delays[2]);
        UiKit.Label(panel, Localization.T("默认使用 67 毫秒平滑缓冲；共享带声音时预留最多 100 毫秒以校准音画。频道语音和共享者码率不变，下次开始观看生效。"));
        var report = UiKit.Text("", 12, "#A7D9BA", false);
        UiKit.Button(panel, Localization.T("检测硬件编码"), async () =>
        {
            report.Text = await Cydario.Core.Media.ScreenCodecProbe.ReportAsync();
        }, false);
        panel.Children.Add(report);
        UiKit.Label(panel, Localization.T("麦克风与输出设备切换自动生效；音质等设置重新加入语音后生效，共享设置下次开始共享后生效。"));
        UiKit.Button(panel, Localization.T("保存语音与视频设置"), async () =>
        {
            _settings.InputDevice = (input.SelectedItem as AudioDevice)?.Id;
            _settings.OutputDevice = (output.SelectedItem as AudioDevice)?.Id;
            _settings.MicrophoneGain = (double)gain.Value;
            _settings.OutputVolume = (double)volume.Value;
            // When nothing is selected, the stored value is kept rather than reset.
            _settings.VoiceBitrateKbps = voiceQuality.SelectedItem as int? ?? _settings.VoiceBitrateKbps;
            _settings.ApplicationBitrateKbps = applicationQuality.SelectedItem as int? ?? _settings.ApplicationBitrateKbps;
            _settings.NoiseSuppression = noise.IsChecked == true;
            _settings.EchoCancellation = echo.IsChecked == true;
            _settings.NoiseSuppressionDb = (int)noiseStrength.Value;
            _settings.VoiceThreshold = (int)threshold.Value;
            _settings.PushToTalk = ptt.IsChecked == true;
            _settings.PttVirtualKeyCode = (pttKey.SelectedItem as Choice)?.Id ?? _settings.PttVirtualKeyCode;
            _settings.CameraId = (camera.SelectedItem as VideoCapabilities)?.Id ?? "";
            _settings.ShareEncoder = (encoder.SelectedItem as AudioDevice)?.Id ?? "auto";
            _settings.ShareHeight = (int)(height.SelectedItem ?? _settings.ShareHeight);
            _settings.ShareFps = (int)(fps.SelectedItem ?? _settings.ShareFps);
            _settings.ShareBitrateKbps = ((int)(bitrate.SelectedItem ?? (_settings.ShareBitrateKbps / 1000))) * 1000;
            _settings.ShareSmoothingDelayMs = (smoothing.SelectedItem as Choice)?.Id ?? 67;
            // Voice preferences go to the active voice session at once; the file is written last.
            _voice?.UpdatePreferences(_settings);
            ApplyMicrophoneGain();
            ApplyOutputVolume();
            await _settings.SaveAsync();
            Notice(Localization.T("设置已保存"));
        });
    }
    /// <summary>
    /// The order matters: local state is cleared and voice left before the connection is disposed,
    /// then the token and drafts are wiped and saved before the login screen returns.
    /// </summary>
    private async Task LogoutAsync()
    {
        ForgetMessageRetention();
        StopMicrophoneCheck();
        CloseModal();
        _relationships.Clear();
        _conversations.Clear();
        _directRows.Clear();
        _socialAvailable = false;
        _callRingTimer.Stop();
        _privateCall = null;
        _joiningPrivateCall = "";
        _privateCallsAvailable = false;
        _token = null;
        // Voice is left while _server is still set, and the connection is disposed after that.
        await LeaveVoiceAsync(false);
        var server = _server;
        _server = null;
        if (server != null) await server.DisposeAsync();
        _settings.SetToken(null);
        _draftSaveTimer.Stop();
        _settings.Drafts.Clear();
        _settings.ChannelDrafts.Clear();
        _messageEdits.Clear();
        _channelHistory.Clear();
        _settings.Save();
        // Media fetching is reset to the server address with no credentials.
        MediaStore.Configure(_settings.Server, null, 0);
        SettingsOverlay.Visibility = Visibility.Collapsed;
        CloseDrawer();
        Workspace.Visibility = Visibility.Collapsed;
        LoginPanel.Visibility = Visibility.Visible;
        LoginError.Text = "";
        _vm.Messages.Clear(); _vm.Channels.Clear(); _vm.Members.Clear();
        _communityId = _channelId = 0;
        PasswordBox.Focus();
        UpdateRememberedLogin();
    }

    private async void PrivateCall_Click(object sender, RoutedEventArgs e)
    {
        await Safe(async () =>
        {
            if (_server is not { } connection) return;
            var channelId = _channelId;
            var group = GroupConversation(channelId);
            // When a private call is already known, this click re-enters it, passing a copy so the
            // stored call is left unchanged.
            if (_privateCall is { } call) { await ReceivePrivateCallAsync(call.DeepClone()); return; }
            if (!_privateCallsAvailable) { Notice(Localization.T("服务端尚未启用好友通话")); return; }
            if (_voice != null) await LeaveVoiceAsync(false);
            // Leaving voice is awaited, and the session may change meanwhile. Only the connection
            // captured at the start may start the call.
            if (_server != connection) return;
            // A one-to-one conversation uses calls.start. A group conversation uses
            // calls.startGroup with video on.
            var value = await connection.MutateAsync(group == null ? "calls.start" : "calls.startGroup",
                group == null ? (object)new { channelId } :
                new { channelId, video = true });
            if (_server == connection) await ReceivePrivateCallAsync(value);
        }, false);
    }
    private async Task<BitmapSource> ReadProfileImageAsync(string path)
    {
        // Decode only the first frame, shrunk to fit 2048x2048 with aspect kept, and stream it out
        // as PNG on stdout so the picture never touches disk.
        using var process = Process.Start(NativeRuntime.ProcessInfo(NativeRuntime.FFmpeg, ["-hide_banner", "-loglevel", "error", "-i", path, "-frames:v", "1",
            "-vf", "scale=2048:2048:force_original_aspect_ratio=decrease", "-f", "image2pipe", "-c:v", "png", "pipe:1"]))!;
        // FFmpeg takes nothing on stdin; closing it up front means the process can never block
        // waiting for input.
        process.StandardInput.Close();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        using var memory = new MemoryStream();
        // Stderr is drained alongside stdout so neither pipe fills up and stalls FFmpeg; both
        // reads share the 20 second timeout.
        var errors = process.StandardError.ReadToEndAsync(timeout.Token);
        var read = Task.Run(async () =>
        {
            var buffer = new byte[32768]; int count;
            while ((count = await process.StandardOutput.BaseStream.ReadAsync(buffer, timeout.Token)) > 0)
            {
                // Caps decoded output at 32 MiB. Going past it throws inside the read task, which
                // surfaces through WhenAll and ends up in the kill path below.
                if (memory.Length + count > 32L * 1024 * 1024) throw new IOException(Localization.T("图片尺寸过大。"));
                await memory.WriteAsync(buffer.AsMemory(0, count), timeout.Token);
            }
        });
        try
        {
            await Task.WhenAll(read, process.WaitForExitAsync(timeout.Token)); await errors;
            if (process.ExitCode != 0) throw new IOException(Localization.T("无法读取图片，请选择其他文件。"));
            // OnLoad copies the pixels while EndInit runs, so the image no longer needs the
            // stream, which is disposed on return. Freeze lets other threads use the bitmap.
            memory.Position = 0; var image = new BitmapImage(); image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad;
            image.StreamSource = memory; image.EndInit(); image.Freeze(); return image;
        }
        catch
        {
            // On a timeout, oversize or bad exit the process tree is killed first. Then the
            // pending reads are awaited and their errors dropped, so no task is left running over
            // disposed streams.
            if (!process.HasExited) process.Kill(true);
            try { await read; await errors; } catch { }
            throw;
        }
    }
    /// <summary>
    /// The event is dropped unless it comes from the current connection, so a late notice from an
    /// older session cannot log out a newer one.
    /// </summary>
    private async Task SessionReplacedAsync(ServerConnection connection, string message)
    {
        if (_server != connection) return;
        // The fields are cleared before any await so that other handlers find no live session
        // while the teardown runs.
        _server = null;
        _token = null;
        await LeaveVoiceAsync(false);
        await connection.DisposeAsync();
        CloseDrawer();
        CloseModal();
        SettingsOverlay.Visibility = Visibility.Collapsed;
        Workspace.Visibility = Visibility.Collapsed;
        LoginPanel.Visibility = Visibility.Visible;
        // When a remembered token exists for the typed identity, a resume hint is shown in place
        // of the server message.
        LoginError.Text = _settings.GetRememberedToken(IdentityBox.Text) != null
            ? Localization.T("账号正在其他网页或客户端使用。点击“继续登录”可回到此设备，无需重新输入密码。")
            : message;
        UpdateRememberedLogin();
    }
    private void UpdateRememberedLogin()
    {
        RememberedLoginButton.Content = Localization.F("继续以 {0} 登录", _settings.Identity);
        RememberedLoginButton.Visibility = _settings.GetRememberedToken(IdentityBox.Text) != null ? Visibility.Visible : Visibility.Collapsed;
    }
    private async void RememberedLogin_Click(object sender, RoutedEventArgs e) => await ResumeRememberedLoginAsync();
    private async Task ResumeRememberedLoginAsync()
    {
        // _connecting guards against a second login starting while one is in progress; both login
        // buttons are disabled for the whole attempt.
        if (_connecting || _settings.GetRememberedToken(IdentityBox.Text) is not { } token) return;
        _connecting = true;
        LoginButton.IsEnabled = RememberedLoginButton.IsEnabled = false;
        await Safe(async () =>
        {
            var connected = false;
            try
            {
                await ConnectAsync(token);
                connected = true;
                // After a resumed login the stored token is kept only if "remember me" is still
                // checked.
                _settings.RememberLogin = RememberBox.IsChecked == true;
                if (!_settings.RememberLogin)
                    _settings.SetToken(null);
                _settings.Save();
            }
            catch (RpcException exception) when (exception.Code == "UNAUTHORIZED")
            {
                _settings.SetToken(null);
                _settings.Save();
                throw;
            }
            finally
            {
                // A failed attempt tears down any half-open connection so the window never keeps a
                // session it did not finish opening.
                if (!connected)
                {
                    _token = null;
                    var server = _server;
                    _server = null;
                    if (server != null) await server.DisposeAsync();
                }
                _connecting = false;
                LoginButton.IsEnabled = RememberedLoginButton.IsEnabled = true;
                UpdateRememberedLogin();
            }
        }, true);
    }
}
