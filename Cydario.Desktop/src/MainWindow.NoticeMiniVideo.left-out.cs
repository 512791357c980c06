// Left out of the build (see the README): copies of MainWindow members from MainWindow.NoticeMiniVideo.cs
// that another file builds. Kept here unchanged so that no line of the first commit is lost.

namespace Cydario.Desktop;

public partial class MainWindow
{
    private void AddThemeSelector(Panel panel)
    {
        UiKit.Label(panel, T("主题 · 选择后立即应用"));
        var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 3, Margin = new Thickness(0, 4, 0, 16) };
        var cards = new Dictionary<string, Border>();
        var themes = new[]
        {
            ("nebula", T("祈 · 星雾"), T("深紫与淡粉")),
            ("midnight", T("午夜潮汐"), T("深蓝与青绿")),
            ("classic", T("经典深色"), T("中性深灰")),
            ("forest", T("静谧森林"), T("墨绿与苔色")),
            ("rose", T("暮色玫瑰"), T("低饱和暖粉")),
            ("graphite", T("石墨黑"), T("沉静黑灰")),
            ("pearl", T("珍珠浅白"), T("柔白与浅灰"))
        };
        void Refresh()
        {
            foreach (var (key, card) in cards)
            {
                // Cards are recoloured by comparing against ThemePalette.CurrentKey. Refresh runs
                // after each Apply so that exactly the active card stands out.
                card.BorderBrush = UiKit.Brush(key == ThemePalette.CurrentKey ? "#949BA4" : "#3A3C43");
                card.Background = UiKit.Brush(key == ThemePalette.CurrentKey ? "#34363D" : "#1E1F22");
            }
        }
        foreach (var (key, name, description) in themes)
        {
            var preview = new StackPanel();
            preview.Children.Add(new Border { Height = 64, CornerRadius = new CornerRadius(5), Background = ThemePalette.Backdrop(key), Margin = new Thickness(0, 0, 0, 9) });
            preview.Children.Add(UiKit.Text(name, 14, "#F2F3F5", true));
            preview.Children.Add(UiKit.Text(description, 11, "#949BA4"));
            var card = new Border { Child = preview, Padding = new Thickness(9), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(2) };
            cards[key] = card;
            var button = new Button
            {
                Content = card,
                Padding = new Thickness(0),
                Margin = new Thickness(0, 0, 8, 10),
                Background = Brushes.Transparent,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
                ToolTip = name
            };
            System.Windows.Automation.AutomationProperties.SetName(button, name);
            button.Click += (_, _) =>
            {
                ThemePalette.Apply(key);
                Refresh();
            };
            grid.Children.Add(button);
        }
        Refresh();
        panel.Children.Add(grid);
    }

    void TickNotices()
    {
        if (_notices.Expire(Environment.TickCount64)) RenderNotices();
    }

    void RenderNotices()
    {
        NoticeItems.Children.Clear();
        foreach (var item in _notices.Items)
        {
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            var close = new Button { Content = "×", Style = (Style)FindResource("QuietButton"), Padding = new Thickness(6, 0, 6, 0), ToolTip = T("关闭") };
            close.Click += (_, _) => { _notices.Dismiss(item.Id); RenderNotices(); };
            DockPanel.SetDock(close, Dock.Right);
            row.Children.Add(close);
            row.Children.Add(new TextBlock { Text = item.Message + (item.Count > 1 ? $" (×{item.Count})" : ""), TextWrapping = TextWrapping.Wrap, FontSize = 12 });
            NoticeItems.Children.Add(row);
        }
        // The panel is collapsed when no notices remain, including after the last one is
        // dismissed.
        NoticePanel.Visibility = _notices.Items.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }
    private void InitializeUpdates()
    {
        if (ControlLabProfile.Enabled)
        {
            SetUpdateStatus(ControlLabProfile.UpdatesDisabledMessage);
            return;
        }
        // The timer keeps running when automatic updates are off. Each tick re-reads the setting,
        // so turning it back on takes effect without a restart.
        _updateTimer.Tick += (_, _) => { if (_settings.AutomaticUpdates) _ = CheckForUpdatesAsync(false); };
        _updateTimer.Start();
        if (_settings.AutomaticUpdates) _ = CheckForUpdatesAsync(false);
    }

    void SetUpdateStatus(string status)
    {
        _updateStatus = status;
        if (_updateStatusText != null) _updateStatusText.Text = status;
    }

    async Task CheckForUpdatesAsync(bool manual = true)
    {
        if (ControlLabProfile.Enabled)
        {
            SetUpdateStatus(ControlLabProfile.UpdatesDisabledMessage);
            if (manual) Notice(_updateStatus);
            return;
        }
        // A check already in flight is not restarted. A manual request only repeats the current
        // status as a notice.
        if (_checkingUpdate)
        {
            if (manual) Notice(_updateStatus);
            return;
        }
        // The flag is cleared in finally on every path. A failed or cancelled check therefore
        // never blocks later checks.
        _checkingUpdate = true;
        // Each run gets a fresh source, and the previous one is disposed, so a cancellation from
        // an earlier run cannot reach this one.
        _updateCancellation?.Dispose();
        _updateCancellation = new CancellationTokenSource();
        var cancellation = _updateCancellation.Token;
        try
        {
            SetUpdateStatus(T("正在检查更新…"));
            // Redirects are refused. The response body is buffered up to 64000 bytes. The
            // 15-minute timeout leaves room for the installer download.
            var handler = new HttpClientHandler { AllowAutoRedirect = false };
            using var http = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromMinutes(15),
                MaxResponseContentBufferSize = 64000
            };
            var current = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version!;
            // The 20-second limit applies only to the check. The download uses the outer token, so
            // a slow download is not cut off at 20 s.
            using var checkTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            checkTimeout.CancelAfter(TimeSpan.FromSeconds(20));
            // A hyphen in the informational version marks the running build as a preview. It is
            // passed on so the check and the displayed version take this into account.
            var currentIsPreview = System.Reflection.CustomAttributeExtensions.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>(
                System.Reflection.Assembly.GetExecutingAssembly())?.InformationalVersion.Contains('-') == true;
            var release = await DesktopUpdate.CheckAsync(http, new Uri("https://updates.example"),
                current, checkTimeout.Token, currentIsPreview);
            if (release is null)
            {
                SetUpdateStatus(DesktopUpdate.DisplayVersion(current, currentIsPreview) + " · " + T("当前已是最新版本。"));
                if (manual) Notice(_updateStatus);
                return;
            }
            SetUpdateStatus(F("正在下载 {0}，你可以继续聊天和通话…", release.DisplayVersion));
            var installer = await DesktopUpdate.DownloadAsync(http, release,
                Path.Combine(Settings.DataDirectory, "Updates"), cancellation);
            _availableUpdate = release;
            _updateInstaller = installer;
            SetUpdateStatus(F("{0} 已下载并校验完成，重启后即可使用。", release.DisplayVersion));
            UpdateReadyButton.Content = F("新版本 {0} · 重启并更新", release.DisplayVersion);
            UpdateReadyButton.Visibility = Visibility.Visible;
            if (manual) Notice(_updateStatus);
        }
        catch (OperationCanceledException)
        {
            SetUpdateStatus(T("更新检查或下载已暂停，可以稍后重试。"));
        }
        catch (IOException ex)
        {
            SetUpdateStatus(ex.Message);
            AppLog.Write("update", ex.Message);
            if (manual) Notice(_updateStatus);
        }
        catch (Exception ex)
        {
            SetUpdateStatus(T("暂时无法完成更新，请稍后重试。"));
            AppLog.Write("update", ex.Message);
            if (manual) Notice(_updateStatus);
        }
        finally
        {
            _checkingUpdate = false;
        }
    }

    async void UpdateReady_Click(object sender, RoutedEventArgs e) => await Safe(async () =>
    {
        if (ControlLabProfile.Enabled)
        {
            Notice(ControlLabProfile.UpdatesDisabledMessage);
            return;
        }
        // Nothing happens while navigation is open or settings refuse to be left. This keeps
        // unsaved settings from being lost by the restart.
        if (_availableUpdate is null || _updateInstaller is null || _navigationOpen || !MayLeaveSettings()) return;
        // Only an active or joining voice session needs confirmation. Without one, the update
        // starts at once.
        if (_voice != null || _joiningVoice)
        {
            var dialog = Dialogs.Create(this, T("重启并更新 Cydario？"), out var body, 430);
            body.Children.Add(UiKit.Text(T("当前语音和共享会断开。更新完成后将重新打开 Cydario。"), 14, "#F2F3F5"));
            Dialogs.Button(body, T("稍后更新"), () => dialog.DialogResult = false);
            Dialogs.Button(body, T("结束通话并更新"), () => dialog.DialogResult = true, true);
            if (dialog.ShowDialog() != true) return;
        }
        // The downloaded file is checked again right before launch because it sat on disk since
        // download. On a mismatch the ready state is cleared, so the user has to run a fresh
        // check.
        if (!await DesktopUpdate.VerifyAsync(_updateInstaller, _availableUpdate, CancellationToken.None))
        {
            _updateInstaller = null;
            UpdateReadyButton.Visibility = Visibility.Collapsed;
            throw new IOException(T("更新安装包已变化，请重新检查更新。"));
        }
        var startInfo = new System.Diagnostics.ProcessStartInfo(_updateInstaller)
        {
            UseShellExecute = false,
            Arguments = $"/S /UPDATEPID={Environment.ProcessId} /RESTART /D={AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)}"
        };
        if (System.Diagnostics.Process.Start(startInfo) is null)
            throw new IOException(T("无法启动更新安装程序。"));
        // This flag is set before closing so the close path treats it as a real exit.
        _exit = true;
        base.Close();
    });
    bool _videoFullscreen
    {
        get => _videoLevel > 0;
    }

    void UpdateVideoPresentation()
    {
        // The guard stops re-entry. Changing WindowState, reparenting VideoPanel or resizing the
        // overlay raises SizeChanged, which calls back into this method.
        if (VideoOverlay == null || _updatingVideoPresentation) return;
        _updatingVideoPresentation = true;
        try
        {
        RefreshRemoteUi();
        var available = _voice != null && _watchUser != 0;
        var drawerOpen = SettingsOverlay.Visibility == Visibility.Visible || LoginPanel.Visibility == Visibility.Visible;
        // Video that cannot be shown, or a covering drawer, drops the level to 0. The window state
        // saved on entering level 2 is restored.
        if (!available || drawerOpen)
        {
            if (_videoLevel > 0)
            {
                var wasFillingMainWindow = _videoLevel == 2;
                _videoLevel = 0;
                if (wasFillingMainWindow) WindowState = _videoWindowState;
            }
        }
        var inStage = available && Stage.Visibility == Visibility.Visible &&
                      _channelId == _voice?.ChannelId && ChannelContent.IsVisible;
        // _videoLevel maps 2 to fullscreen, 1 to focus, and 0 to stage or mini. Hidden overrides
        // all of these.
        var desired = !available || drawerOpen ? "hidden" :
            _videoLevel == 2 ? "fullscreen" :
            _videoLevel == 1 ? "focus" :
            inStage ? "stage" : "mini";
        VideoFullscreenButton.Content = _videoLevel == 0 ? T("铺满右侧") : T("全屏");
        VideoFullscreenButton.Visibility = _videoLevel == 2 ? Visibility.Collapsed : Visibility.Visible;
        VideoRestoreButton.Content = _videoLevel == 2 ? T("返回右侧视图") : T("还原画面");
        VideoRestoreButton.Visibility = _videoLevel > 0 ? Visibility.Visible : Visibility.Collapsed;
        ReturnVoiceButton.Content = T("返回语音");
        ReturnVoiceButton.Visibility = desired == "mini" ? Visibility.Visible : Visibility.Collapsed;
        MiniDragHandle.IsEnabled = desired == "mini";
        MiniDragHandle.ToolTip = _watchUser == 0 ? "" : UserName(_watchUser) + T(" 的共享");
        Panel host = desired == "stage" ? InlineVideoHost : VideoOverlay;
        // VideoPanel is reparented only when its host changes. Mouse capture is released first so
        // a drag in progress does not stay bound to the old host.
        if (!ReferenceEquals(VideoPanel.Parent, host))
        {
            if (VideoPanel.IsMouseCaptureWithin) Mouse.Capture(null);
            (VideoPanel.Parent as Panel)?.Children.Remove(VideoPanel);
            host.Children.Add(VideoPanel);
        }
        _videoPresentation = desired;
        UpdateFocusFilmstrip(desired == "focus" || desired == "fullscreen");
        VideoPanel.Visibility = desired == "hidden" ? Visibility.Collapsed : Visibility.Visible;
        VideoOverlay.Visibility = desired is "hidden" or "stage" ? Visibility.Collapsed : Visibility.Visible;
        VideoOverlay.Background = null;
        // Fullscreen spans both overlay rows. Other modes stay in row 1.
        Grid.SetRow(VideoOverlay, desired == "fullscreen" ? 0 : 1);
        Grid.SetRowSpan(VideoOverlay, desired == "fullscreen" ? 2 : 1);
        // On stage the panel sizes itself from the inline host, so the fixed sizes and canvas
        // position below are skipped.
        if (desired == "stage") { VideoPanel.Width = VideoPanel.Height = double.NaN; return; }
        if (desired is "fullscreen" or "focus")
        {
            // Focus starts after the first three workspace columns. For example, columns of 72,
            // 240 and 300 put the panel at x = 612, with width equal to the overlay width minus
            // 612.
            var leftOffset = desired == "focus" ? Workspace.ColumnDefinitions.Take(3).Sum(c => c.ActualWidth) : 0;
            Canvas.SetLeft(VideoPanel, leftOffset);
            Canvas.SetTop(VideoPanel, 0);
            VideoPanel.Width = Math.Max(0, VideoOverlay.ActualWidth - leftOffset);
            VideoPanel.Height = Math.Max(0, VideoOverlay.ActualHeight);
        }
        else if (desired == "mini")
        {
            // Mini width is at most 440 and keeps 24 px of margin. For example, at width 440 the
            // height is 440*9/16 = 247.5 plus at least 54 for the toolbar, giving 301.5. The
            // height is capped by the overlay height minus 24.
            VideoPanel.Width = Math.Min(440, Math.Max(0, VideoOverlay.ActualWidth - 24));
            VideoPanel.Height = Math.Min(VideoPanel.Width * 9 / 16 + Math.Max(54, VideoToolbar.ActualHeight), Math.Max(0, VideoOverlay.ActualHeight - 24));
            // With no dragged position, mini sits 20 px from the bottom-right corner. Any position
            // is clamped so the panel stays inside the overlay after a resize.
            var position = _miniPosition ?? new Point(VideoOverlay.ActualWidth - VideoPanel.Width - 20, VideoOverlay.ActualHeight - VideoPanel.Height - 20);
            var clamped = new Point(Math.Clamp(position.X, 0, Math.Max(0, VideoOverlay.ActualWidth - VideoPanel.Width)),
                Math.Clamp(position.Y, 0, Math.Max(0, VideoOverlay.ActualHeight - VideoPanel.Height)));
            Canvas.SetLeft(VideoPanel, clamped.X);
            Canvas.SetTop(VideoPanel, clamped.Y);
        }
        }
        finally { _updatingVideoPresentation = false; }
    }

    void VideoFullscreen_Click(object sender, RoutedEventArgs e)
    {
        if (_watchUser == 0 || _voice == null) return;
        if (_videoLevel == 2)
        {
            StepBackVideoPresentation();
            return;
        }
        if (VideoPanel.IsMouseCaptureWithin) Mouse.Capture(null);
        // Each click raises the level one step, from 0 to 1 to 2. Only the step to 2 saves and
        // maximizes the window state. At level 2 the same button steps back down.
        if (_videoLevel == 0)
        {
            // Exactly one touch expands from protected chat/voice space into
            // the right workspace. The second touch alone changes the window.
            _videoLevel = 1;
        }
        else
        {
            _videoWindowState = WindowState;
            _videoLevel = 2;
            WindowState = WindowState.Maximized;
        }
        UpdateVideoPresentation();
    }

    void VideoRestore_Click(object sender, RoutedEventArgs e) => StepBackVideoPresentation();

    void StepBackVideoPresentation()
    {
        if (_videoLevel == 0) return;
        if (VideoPanel.IsMouseCaptureWithin) Mouse.Capture(null);
        // Only leaving level 2 restores the window state saved when it was entered.
        var wasFillingMainWindow = _videoLevel == 2;
        _videoLevel--;
        if (wasFillingMainWindow) WindowState = _videoWindowState;
        UpdateVideoPresentation();
    }

    void ExitVideoFullscreen()
    {
        if (_videoLevel == 0) return;
        var wasFillingMainWindow = _videoLevel == 2;
        _videoLevel = 0;
        if (VideoPanel.IsMouseCaptureWithin) Mouse.Capture(null);
        if (wasFillingMainWindow) WindowState = _videoWindowState;
        UpdateVideoPresentation();
    }
    void VideoImage_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // The handler ignores anything but a double click. It marks the event handled so the click
        // does not also reach controls below.
        if (e.ClickCount != 2) return;
        VideoFullscreen_Click(sender, e);
        e.Handled = true;
    }

    void VideoOverlay_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateVideoPresentation();
    }

    void VoiceStatusPanel_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        DisconnectLabel.Visibility = Visibility.Visible;
        ShareButtonLabel.Visibility = e.NewSize.Width < 300 ? Visibility.Collapsed : Visibility.Visible;
        ShareButton.MinWidth = e.NewSize.Width < 300 ? 36 : 90;
    }

    void InitializeHotkeys()
    {
        _inputTimer.Tick += (_, _) =>
        {
            if (_voice != null && _settings.PushToTalk)
                _voice.SetPushToTalk((GetAsyncKeyState(_settings.PushToTalkKey) & 0x8000) != 0);
            TickSpeaking();
        };
        _inputTimer.Start();
        _windowSource = HwndSource.FromHwnd(new System.Windows.Interop.WindowInteropHelper(this).Handle);
        _windowSource?.AddHook(WindowMessage);
        var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // Both hotkeys are registered for this window handle. A failure is only logged, and the
        // app keeps running without that shortcut.
        if (!RegisterHotKey(handle, 5101, 0x0002 | 0x0004 | 0x4000, 0x4D))
            AppLog.Write("hotkey", "Ctrl+Shift+M is already in use");
        if (!RegisterHotKey(handle, 5102, 0x0002 | 0x0004 | 0x4000, 0x44))
            AppLog.Write("hotkey", "Ctrl+Shift+D is already in use");
    }

    IntPtr WindowMessage(IntPtr handle, int message, IntPtr param, IntPtr data, ref bool handled)
    {
        const int wmMouseHWheel = 0x20E, wmHotKey = 0x0312;
        if (message == wmMouseHWheel)
        {
            // Horizontal wheel messages are only marked handled when the remote view used them.
            // Otherwise they fall through to default handling.
            handled = ForwardRemoteHorizontalWheel(param, data);
            return 0;
        }
        if (message != wmHotKey) return 0;
        // The ids 5101 and 5102 must match the ids used in RegisterHotKey above.
        if (param == 5101) { handled = true; _ = ToggleMuteAsync(); }
        else if (param == 5102) { handled = true; _ = ToggleDeafenAsync(); }
        else if (param == ReclaimHotkeyId) { handled = true; ReclaimFromHotkey(); }
        return 0;
    }

    void TickVoicePanel()
    {
        UpdateAudioSessionCard();
        UpdateVideoPresentation();
        TickStreamStatistics();
        if (_voice == null)
        {
            _voiceStatistics = null;
            _latencyHistory.Clear();
            return;
        }
        _voiceStatistics = _voice.GetStatistics();
        _latencyHistory.Enqueue(_voiceStatistics.RoundTripMilliseconds);
        // Only the latest 45 round-trip samples are kept. The history is cleared when voice ends.
        while (_latencyHistory.Count > 45)
            _latencyHistory.Dequeue();
        _vm.ConnectionDetail = _voiceStatistics.RoundTripMilliseconds is { } rtt
            ? $"{rtt:F0} ms · ↑ {_voiceStatistics.SendKbps:F0}  ↓ {_voiceStatistics.ReceiveKbps:F0} kbps"
            : F("↑ {0:F0}  ↓ {1:F0} kbps · 正在测量延迟", _voiceStatistics.SendKbps, _voiceStatistics.ReceiveKbps);
        if (_voice.IsConnected) _vm.VoiceStatus = T("语音已连接");
        // The level is scaled by 15 and clamped to 8 bars. For example, a level of 0.3 gives 4
        // filled and 4 empty bars, and any level of about 0.54 or above fills all 8.
        _vm.MicLevelText = _muted || _deafened ? T("麦克风已静音") : T("麦克风 ") + new string('▰', Math.Clamp((int)(_microphoneLevel * 15), 0, 8)) + new string('▱', 8 - Math.Clamp((int)(_microphoneLevel * 15), 0, 8));
        if ((_voiceDetailsPopup?.IsOpen ?? false) && _voiceDetailsBody is not null)
            RenderVoiceStatistics();
        CameraButton.Content = _voice.IsCameraOn ? T("关闭摄像头") : T("摄像头");
        // A watched share by another user reports that share's viewers. Otherwise the user's own
        // share viewers are used when available. A null result shows the unavailable text.
        var audience = _watchUser > 0 && _watchUser != _ownId
            ? _voice.GetScreenViewers(_watchUser)
            : _voice.ScreenViewersAvailable ? _voice.ScreenViewers : null;
        ScreenViewersButton.Visibility = _voice.IsSharing || _watchUser > 0
            ? Visibility.Visible : Visibility.Collapsed;
        ScreenViewersButton.Content = audience is null
            ? T("观看名单暂不可用")
            : F("正在观看：{0} 人", audience.Count);
        ScreenViewersButton.ToolTip = audience is null
            ? null
            : string.Join("\n", audience.Select(UserName));
        if (_drawerMode == "screen-viewers" && _statsBody is not null)
            RenderScreenViewers();
        UpdateSharingButtons();
    }

    void UpdateSharingButtons()
    {
        UpdateTacticsVisibility();
        var sharing = _voice?.IsSharing == true;
        var camera = _voice?.IsCameraOn == true;
        var audio = _voice?.IsSharingAudio == true;
        ShareIcon.IsOff = !sharing;
        SidebarCameraIcon.IsOff = !camera;
        ShareButtonLabel.Text = sharing ? T("停止共享") : T("共享屏幕");
        ShareButton.Background = (Brush)FindResource(sharing ? "SelectedBrush" : "HoverBrush");
        foreach (var tuple in new[]
        {
            (button: ShareButton, active: sharing, start: T("共享屏幕"), stop: T("停止共享屏幕")),
            (button: SidebarCameraButton, active: camera, start: T("开启摄像头"), stop: T("关闭摄像头")),
            (button: AudioShareButton, active: audio, start: T("共享应用声音"), stop: T("停止共享应用声音"))
        })
        {
            tuple.button.Foreground = tuple.active ? UiKit.Brush("#23A55A")
                : (Brush)FindResource("MutedBrush");
            tuple.button.ToolTip = tuple.active ? tuple.stop : tuple.start;
            // The tooltip, always one of the start or stop strings set just above, doubles as the
            // accessible name. Screen readers therefore hear the action the button will perform.
            System.Windows.Automation.AutomationProperties.SetName(tuple.button, tuple.button.ToolTip.ToString()!);
        }
    }

    void ScreenViewers_Click(object sender, RoutedEventArgs e)
    {
        _statsBody = OpenDrawer(T("正在观看"), "screen-viewers");
        RenderScreenViewers();
    }
}
