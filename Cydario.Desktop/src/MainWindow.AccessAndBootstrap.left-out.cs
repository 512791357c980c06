// Left out of the build (see the README): copies of MainWindow members from MainWindow.AccessAndBootstrap.cs
// that another file builds. Kept here unchanged so that no line of the first commit is lost.

namespace Cydario.Desktop;

public partial class MainWindow
{
    private void RenderScreenViewers()
    {
        var panel = _statsBody;
        if (panel is null) return;
        panel.Children.Clear();
        // When watching another user's stream, the viewers come from that user's share. Otherwise
        // they come from our own share, and only when that list is available. Null means the list
        // is unknown, which is shown differently from an empty list.
        var list = _watchUser > 0 && _watchUser != _ownId ? _voice?.GetScreenViewers(_watchUser)
            : (_voice?.ScreenViewersAvailable ?? false ? _voice.ScreenViewers : null);
        if (list is null) { panel.Children.Add(UiKit.Text(Localization.T("观看名单暂不可用"), 14, "#F2F3F5", false)); return; }
        if (list.Count == 0) panel.Children.Add(UiKit.Text(Localization.T("暂无观看者"), 14, "#F2F3F5", false));
        foreach (var id in list)
            panel.Children.Add(UiKit.Card(UiKit.Text(UserName(id), 14, "#F2F3F5", false)));
    }

    private void VoiceStatistics_Click(object sender, RoutedEventArgs e)
    {
        // A second click on the statistics button closes the open popup instead of building
        // another one.
        if (_voiceDetailsPopup?.IsOpen == true) { _voiceDetailsPopup.IsOpen = false; return; }
        _voiceDetailsBody = new StackPanel { Margin = new Thickness(14) };
        var content = new DockPanel();
        var close = new Button { Content = "×", HorizontalAlignment = HorizontalAlignment.Right,
            Style = (Style)FindResource("QuietButton"), ToolTip = Localization.T("关闭") };
        DockPanel.SetDock(close, Dock.Top);
        content.Children.Add(close);
        content.Children.Add(new ScrollViewer
        {
            Content = _voiceDetailsBody,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = Math.Max(180, Math.Min(520, ActualHeight - 160))
        });
        var border = new Border
        {
            Width = 340, CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1),
            Background = (Brush)FindResource("PanelBrush"), BorderBrush = (Brush)FindResource("LineBrush"),
            Child = content
        };
        _voiceDetailsPopup = new Popup
        {
            Child = border,
            PlacementTarget = DisconnectButton,
            Placement = PlacementMode.Top,
            StaysOpen = false,
            AllowsTransparency = true,
            IsOpen = true
        };
        // These handlers read the field rather than a local. They close whichever popup is current
        // when they fire.
        close.Click += (_, _) => { _voiceDetailsPopup.IsOpen = false; };
        border.PreviewKeyDown += (_, args) =>
        {
            if (args.Key != System.Windows.Input.Key.Escape) return;
            _voiceDetailsPopup.IsOpen = false;
            args.Handled = true;
        };
        RenderVoiceStatistics();
    }

    private void RenderVoiceStatistics()
    {
        var panel = _voiceDetailsBody;
        if (panel is null) return;
        panel.Children.Clear();
        var s = _voiceStatistics;
        if (s is null) { panel.Children.Add(UiKit.Text(Localization.T("尚未连接语音。"), 14, "#F2F3F5", false)); return; }
        // Attention is raised when the send path is not connected, the round trip exceeds 250 ms,
        // or send loss exceeds 5%. A null measurement never triggers the latency or loss checks.
        var attention = s.SendState != "connected" || (s.RoundTripMilliseconds > 250) || (s.SendLossPercent > 5);
        var business = _server?.BusinessReadNode;
        UiKit.Label(panel, Localization.T("业务读取节点：") + (string.IsNullOrEmpty(business) ? Localization.T("东京主服务") : business));
        UiKit.Heading(panel, attention ? Localization.T("连接需要关注") : Localization.T("语音已连接"),
            _vm.VoiceChannelName + " · " + s.Duration.ToString(@"hh\:mm\:ss"));
        var latency = new StackPanel();
        latency.Children.Add(UiKit.Text(s.RoundTripMilliseconds is { } rtt ? $"{rtt:F0} ms" : Localization.T("测量中"),
            35, attention ? "#F2A6A6" : "#23A55A", true));
        latency.Children.Add(UiKit.Text(Localization.T("语音连接往返延迟（ICE / STUN）"), 12, "#949BA4", false));
        var graph = new Canvas { Width = 280, Height = 76, Margin = new Thickness(0, 18, 0, 5), ClipToBounds = true };
        var values = _latencyHistory.ToArray();
        // The scale has a floor of 100 ms and 20% headroom above the highest sample; a 300 ms peak
        // gives a 360 ms top, so that peak plots at 70 - 300/360*65 ≈ 15.8, inside the 76-high
        // canvas.
        var maximum = Math.Max(100, values.Where(v => v is not null).Select(v => v!.Value).DefaultIfEmpty(100).Max() * 1.2);
        Polyline? current = null;
        for (var i = 0; i < values.Length; i++)
        {
            // A missing sample ends the current line, so gaps in the history appear as breaks in
            // the graph rather than as a line dropping to zero.
            if (values[i] is not { } value) { current = null; continue; }
            if (current is null)
            {
                current = new Polyline { Stroke = UiKit.Brush("#23A55A"), StrokeThickness = 2 };
                graph.Children.Add(current);
            }
            // The x step of 280/44 spreads 45 samples (indices 0 to 44) across the full 280 px
            // width. The y value runs from 70 at zero latency up toward 5 at the scale maximum.
            current.Points.Add(new Point(i * 280.0 / 44, 70 - value / maximum * 65));
        }
        latency.Children.Add(graph);
        latency.Children.Add(UiKit.Text(Localization.T("最近 45 秒 · 空白表示尚未收到测量报告"), 10, "#949BA4", false));
        panel.Children.Add(UiKit.Card(latency));
        foreach (var (key, value) in
            new[]
            {
                (Localization.T("当前语音服务器"), _voice?.MediaNodeName ?? Localization.T("默认服务器")),
                (Localization.T("节点选择"), _voice?.UsedNodeFallback ?? false ? Localization.T("已自动回退东京") : Localization.T("自动选择")),
                (Localization.T("账号与聊天服务器"), Localization.T("东京服务器")),
                (Localization.T("发送连接"), StateLabel(s.SendState)),
                (Localization.T("接收连接"), StateLabel(s.ReceiveState)),
                (Localization.T("上行 / 下行速率"), $"{s.SendKbps:F1} / {s.ReceiveKbps:F1} kbps"),
                (Localization.T("发送丢包率"), s.SendLossPercent is { } loss ? $"{loss:F2}%" : Localization.T("等待服务器报告")),
                (Localization.T("接收丢包数"), s.PacketsReceived == 0 ? Localization.T("暂无接收数据") : s.ReceivePacketsLost.ToString()),
                (Localization.T("接收抖动"), s.JitterMilliseconds is { } jitter ? $"{jitter:F1} ms" : Localization.T("暂无接收报告")),
                (Localization.T("已发送 / 已接收"), $"{s.BytesSent / 1_048_576.0:F2} / {s.BytesReceived / 1_048_576.0:F2} MB"),
                (Localization.T("数据包"), $"↑ {s.PacketsSent:N0} / ↓ {s.PacketsReceived:N0}"),
                (Localization.T("语音编码"), "Opus · 48 kHz · 20 ms"),
                (Localization.T("传输安全"), "DTLS / SRTP")
            })
        {
            var row = new DockPanel { Margin = new Thickness(0, 7, 0, 7) };
            var v = UiKit.Text(value, 12, "#F2F3F5", false);
            v.HorizontalAlignment = HorizontalAlignment.Right;
            DockPanel.SetDock(v, Dock.Right);
            row.Children.Add(v);
            row.Children.Add(UiKit.Text(key, 12, "#949BA4", false));
            panel.Children.Add(row);
        }
        if (_voice?.CaptureStatistics is { } capture)
        {
            UiKit.Label(panel, Localization.T("屏幕共享"));
            panel.Children.Add(UiKit.Text(Localization.F("{0} · 显卡编码\n{1:F1} 帧/秒 · {2:F2} Mbps\n{3}p 上限 · 已编码 {4:N0} 帧",
                capture.Encoder.Replace("h264_", "").ToUpperInvariant(), capture.FramesPerSecond, capture.MegabitsPerSecond,
                _voice.CurrentShareHeight, capture.Frames), 13, "#5865F2", false));
            panel.Children.Add(UiKit.Text(Localization.F("当前目标 {0:F1} Mbps / 上限 {1:F1} Mbps",
                _voice.CurrentShareBitrateKbps / 1000.0, _voice.MaximumShareBitrateKbps / 1000.0), 12, "#F2F3F5", false));
            if (_voice.ShareSendStatistics is { } sendStats)
                panel.Children.Add(UiKit.Text(Localization.F("实际发送 {0} 帧/秒 · 排队 {1} ms\n累计丢弃 {2} 帧 · 补发 {3} 包",
                    sendStats.FramesPerSecond, sendStats.QueueDelayMs, sendStats.DroppedFrames, sendStats.RetransmittedPackets), 12, "#F2F3F5", false));
            panel.Children.Add(UiKit.Text(_voice.ShareAdaptationState switch
            {
                "fixed" => Localization.T("固定码率"),
                "congested" => Localization.T("检测到网络拥塞，正在降低共享带宽"),
                "recovering" => Localization.T("网络正在恢复，稳定后逐步提升画质"),
                "stable" => Localization.T("网络稳定，使用设定画质"),
                "degraded" => Localization.T("当前已降低画质，等待发送积压和网络波动缓解"),
                _ => Localization.T("正在收集网络报告，保持当前画质")
            }, 12, "#F2F3F5", false));
        }
        UiKit.Label(panel, Localization.T("速率为音视频有效载荷；抖动及丢包来自最近的 RTCP 报告。暂时没有报告时显示等待。"));
    }

    private static string StateLabel(string state) => state switch
    {
        "connected" => Localization.T("已连接"),
        "connecting" => Localization.T("连接中"),
        "disconnected" => Localization.T("连接中断"),
        "failed" => Localization.T("连接失败"),
        "closed" => Localization.T("已断开"),
        "idle" => Localization.T("等待其他成员"),
        _ => Localization.T("准备连接")
    };

    private async void Camera_Click(object sender, RoutedEventArgs e)
    {
        if (_voice is null) { Notice(Localization.T("请先加入语音房间。")); return; }
        await Safe(async () =>
        {
            // When the camera is on, this click turns it off. The device picker is shown only when
            // turning it on.
            if (_voice.IsCameraOn) { await _voice.StopCameraAsync(); PlaySound(Cydario.Core.Media.NotificationTone.Disconnect); CameraButton.Content = Localization.T("摄像头"); return; }
            var panel = OpenModal(Localization.T("开启摄像头"), 520);
            var devices = await Cydario.Core.Media.CameraDevices.ListAsync();
            if (devices.Count == 0) { panel.Children.Add(UiKit.Text(Localization.T("没有检测到摄像头。连接设备后重新打开此面板即可。"), 14, "#F2F3F5", false)); return; }
            var selected = UiKit.Select(panel, Localization.T("摄像头"), devices, devices.FirstOrDefault(d => d == _settings.CameraDevice));
            UiKit.Button(panel, Localization.T("开启摄像头"), async () =>
            {
                // The user may leave voice while the modal is open. The voice session is read
                // again here instead of using the one checked at the start.
                var voice = _voice ?? throw new InvalidOperationException(Localization.T("你已离开语音房间。"));
                _settings.CameraDevice = (string)selected.SelectedItem;
                await voice.StartCameraAsync(_settings.CameraDevice);
                PlaySound(Cydario.Core.Media.NotificationTone.Connect);
                // The chosen device is saved only after the camera has started successfully.
                _settings.Save();
                CameraButton.Content = Localization.T("关闭摄像头");
                CloseModal();
            }, true);
        });
    }

    private async void StopWatching_Click(object sender, RoutedEventArgs e)
    {
        var id = _watchUser; var kind = _watchKind;
        // The watch state is cleared before the await, so the UI hides the video right away even
        // if stopping on the server is slow or fails.
        _watchUser = 0; _videoFrames.Clear(); VideoPanel.Visibility = Visibility.Collapsed; VideoImage.Source = null; _popout?.Close();
        if (_voice is not null && id != 0) await Safe(() => _voice.StopWatchingAsync(id, kind));
    }

    private async Task MarkVisibleReadAsync()
    {
        // Only one delayed mark-read runs at a time. It is skipped unless the window is active,
        // scrolled to the latest message, in a real channel, and not on the home view.
        if (_markReadPending || !IsActive || !_atLatest || _channelId == 0 || HomePanel.Visibility == Visibility.Visible) return;
        _markReadPending = true;
        var channel = _channelId;
        try
        {
            // The short delay lets quick channel switches or scrolling away cancel the mark. The
            // conditions are checked again afterward against the channel captured before the wait.
            await Task.Delay(600);
            if (!IsActive || !_atLatest || channel != _channelId) return;
            if (_server?.Connected is true)
            {
                await _server.MutateAsync("channels.markAsRead", new { channelId = channel });
                // Local counts are cleared only after the server call returns. If the call throws,
                // the catch logs the error and the badges stay as they were.
                _unread[channel] = 0;
                _mentions.Remove(channel);
                var item = _vm.Channels.FirstOrDefault(c => c.Id == channel);
                if (item is not null) item.Unread = "";
                RefreshNavigationBadges();
            }
        }
        catch (Exception exception)
        {
            AppLog.Write("read-state", exception.GetType().Name);
        }
        finally { _markReadPending = false; }
    }

    private bool CanPlatform(string permission) =>
        _users.GetValueOrDefault(_ownId) is { } me && Json.Arr(me["roleIds"]).Any(value =>
            int.TryParse(value?.ToString(), out var id) &&
            _bootstrap?["roles"]?.AsArray().FirstOrDefault(item => Json.Int(item?["id"]) == id) is
                { } role && (Json.Bool(role["administrator"], false) || Json.Bool(role["canManagePlatform"], false) ||
                             Json.Arr(role["permissions"]).Any(item => Json.Str(item, "") == permission)));

    private bool Can(string permission)
    {
        // Channel-structure permissions are checked at community level, message moderation at
        // channel level, and everything else at platform level.
        if (permission is "MANAGE_CHANNELS" or "MANAGE_CATEGORIES" or "MANAGE_CHANNEL_PERMISSIONS" or "MOVE_MEMBERS")
            return CommunityPermission(permission);
        return permission is "MANAGE_MESSAGES" or "PIN_MESSAGES"
            ? CanManageChannel(_channelId, permission)
            : CanPlatform(permission);
    }

    private bool CanManageChannel(int channelId, string permission)
    {
        var channel = _allChannels.FirstOrDefault(item => Json.Int(item["id"]) == channelId);
        // Direct-message channels have no community, so they fall back to platform permissions.
        if (channel is not null && Json.Bool(channel["isDm"])) return CanPlatform(permission);
        // An unknown channel id is checked against the current community.
        var communityId = channel is not null ? Json.Int(channel["communityId"]) : _communityId;
        var overview = _bootstrap?["communityOverviews"]?
            .AsArray().FirstOrDefault(item => item is not null && Json.Int(item["id"]) == communityId);
        if (overview is null || !Json.Bool(overview["canManage"], false))
        {
            // Community 1 also accepts platform-level permissions, both here and in
            // CommunityPermission.
            if (communityId == 1 && CanPlatform(permission)) return true;
            return overview is not null && Json.Arr(overview["managementPermissions"])
                .Any(item => Json.Str(item, "") == permission);
        }
        return true;
    }
}
