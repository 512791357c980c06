/*
 * Refreshes the voice dock and sidebar controls of the main window from the current voice session,
 * and builds two on-demand views: a viewer-list drawer and a statistics popup anchored to the
 * connection button. The click handlers store the panel they create in _statsBody or
 * _voiceDetailsBody, so the Render methods can rebuild that panel's contents later. The camera and
 * stop-watching handlers capture the session and the watch target before awaiting, then recheck
 * them, so a session that was left or replaced is not touched. Permission checks pick one of three
 * sources based on the permission name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Cydario.Core;
using Cydario.Core.Media;

namespace Cydario.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Recomputes every sharing control from scratch, so it can run after any state change. A null
    /// _voice counts as nothing active, although AdvancedSharing alone still shows the share as on.
    /// </summary>
    void UpdateSharingButtons()
    {
        UpdateTacticsVisibility();
        var sharing = _voice?.IsSharing == true || AdvancedSharing;
        var cameraOn = _voice?.IsCameraOn == true;
        var audioSharing = _voice?.IsSharingAudio == true;
        PublisherShareStatus.Visibility = sharing ? Visibility.Visible : Visibility.Collapsed;
        ShareIcon.IsOff = !sharing;
        SidebarCameraIcon.IsOff = !cameraOn;
        ShareButtonLabel.Text = sharing ? Localization.T("停止共享") : Localization.T("共享屏幕");
        ShareButton.Background = (System.Windows.Media.Brush)FindResource(sharing ? "SelectedBrush" : "HoverBrush");
        // Each tuple holds a button, whether its feature is on, and one label used for both the
        // tooltip and the automation name, so screen readers hear the same action the tooltip
        // shows.
        foreach (var (target, on, label) in new[] {
            (ShareButton, sharing, sharing ? Localization.T("停止共享屏幕") : Localization.T("共享屏幕")),
            (SidebarCameraButton, cameraOn, cameraOn ? Localization.T("关闭摄像头") : Localization.T("开启摄像头")),
            (AudioShareButton, audioSharing, audioSharing ? Localization.T("停止共享应用声音") : Localization.T("共享应用声音"))})
        {
            // Inactive buttons take the theme's MutedBrush resource; FindResource throws if that
            // key is missing.
            target.Foreground = on ? UiKit.Brush("#23A55A")
                : (System.Windows.Media.Brush)FindResource("MutedBrush");
            target.ToolTip = label;
            AutomationProperties.SetName(target, label);
        }
    }
    /// <summary>
    /// Latency and rates appear only when connected and a sample exists. A connected sample without
    /// a round-trip value still shows rates, but the latency text stays empty.
    /// </summary>
    void UpdateDockConnection(bool connected, VoiceStatistics? sample)
    {
        DockConnectionButton.Tag = connected ? "Connected" : null;
        DockLatency.Text = connected && sample?.RoundTripMilliseconds is double latency
            ? $"  ·  {latency:F0} ms" : "";
        if (connected && sample is not null)
        {
            DockTransferRates.Text = $"↑ {FormatDockRate(sample.SendKbps)}    ↓ {FormatDockRate(sample.ReceiveKbps)}";
            DockTransferRates.Visibility = Visibility.Visible;
        }
        else
        {
            DockTransferRates.Text = "";
            DockTransferRates.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Switches to megabits at 1000 kbps: 1530 is passed on as 1.53 with the "0.#" format and the "
    /// Mbps" suffix, while 850 stays in kbps with no decimals.
    /// </summary>
    static string FormatDockRate(double kbps) => kbps >= 1000
        ? FormatMetric(kbps / 1000, "0.#", " Mbps", "—")
        : FormatMetric(kbps, "F0", " kbps", "—");

    /// <summary>
    /// True only while another user's screen is watched; 0 means nothing is watched, and own
    /// streams and camera streams are excluded.
    /// </summary>
    bool WatchingOrdinaryRemoteScreen =>
        _watchUser > 0 && _watchUser != _ownId && _watchKind == "screen";

    /// <summary>
    /// Prefers the viewer list of the watched remote screen, then the session's own share viewers
    /// when the session reports them as available. Null means the list is unknown, which callers
    /// render as unavailable rather than as zero viewers.
    /// </summary>
    IReadOnlyCollection<int>? DockScreenViewers() => WatchingOrdinaryRemoteScreen
        ? _voice?.GetScreenViewers(_watchUser)
        : _voice?.ScreenViewersAvailable == true ? _voice.ScreenViewers
        : null;

    /// <summary>
    /// Null shows a dash and the unavailable text, while an empty collection shows 0. The tooltip
    /// lists one name per line only when there is at least one viewer; the automation name keeps
    /// just the summary.
    /// </summary>
    void UpdateDockViewerCount(IReadOnlyCollection<int>? viewers)
    {
        DockViewerCount.Text = viewers?.Count.ToString() ?? "—";
        var description = viewers is null
            ? Localization.T("观看名单暂不可用")
            : Localization.F("正在观看：{0} 人", viewers.Count);
        ScreenViewersButton.ToolTip = viewers is { Count: > 0 }
            ? description + "\n" + string.Join("\n", viewers.Select(UserName))
            : description;
        AutomationProperties.SetName(ScreenViewersButton, description);
    }
    void ScreenViewers_Click(object sender, RoutedEventArgs e)
    {
        // The drawer body must be stored before rendering, because RenderScreenViewers reads
        // _statsBody.
        _statsBody = OpenDrawer(Localization.T("正在观看"), "screen-viewers");
        RenderScreenViewers();
    }
    void RenderScreenViewers()
    {
        // Returns quietly when no drawer body has been opened yet.
        if (_statsBody is not { } panel) return;
        panel.Children.Clear();
        RenderScreenViewerList(panel, DockScreenViewers());
    }

    /// <summary>
    /// Has three outcomes: unavailable text for null, empty-state text for zero, otherwise one card
    /// per viewer id resolved through UserName.
    /// </summary>
    void RenderScreenViewerList(Panel panel, IReadOnlyCollection<int>? viewers)
    {
        panel.Children.Clear();
        if (viewers is null)
            panel.Children.Add(UiKit.Text(Localization.T("观看名单暂不可用"), 14, "#F2F3F5"));
        else
        {
            if (viewers.Count == 0)
                panel.Children.Add(UiKit.Text(Localization.T("暂无观看者"), 14, "#F2F3F5"));
            foreach (var viewer in viewers)
                panel.Children.Add(UiKit.Card(UiKit.Text(UserName(viewer), 14, "#F2F3F5")));
        }
    }

    /// <summary>
    /// Acts as a toggle: clicking while the popup is open closes it instead of building another.
    /// </summary>
    void VoiceStatistics_Click(object sender, RoutedEventArgs e)
    {
        if (_voiceDetailsPopup?.IsOpen == true)
        {
            _voiceDetailsPopup.IsOpen = false;
            return;
        }

        // A fresh body replaces the previous one, so RenderVoiceStatistics always fills the popup
        // created here.
        _voiceDetailsBody = new StackPanel { Margin = new Thickness(14) };
        var container = new DockPanel();
        var close = new Button { Content = "×", Style = (Style)FindResource("QuietButton"),
            HorizontalAlignment = HorizontalAlignment.Right, ToolTip = Localization.T("关闭") };
        DockPanel.SetDock(close, Dock.Top);
        container.Children.Add(close);
        // Scroll height is ActualHeight minus 160, clamped to 180 through 520. An 800-pixel window
        // gives 520, a 500-pixel window gives 340 and a 300-pixel window gives 180.
        container.Children.Add(new ScrollViewer
        {
            Content = _voiceDetailsBody,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = Math.Max(180, Math.Min(520, ActualHeight - 160))
        });
        var border = new Border
        {
            Width = MinimumDiscussionWidth,
            CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1),
            Background = (System.Windows.Media.Brush)FindResource("PanelBrush"),
            BorderBrush = (System.Windows.Media.Brush)FindResource("LineBrush"),
            Child = container
        };
        // StaysOpen false lets an outside click close the popup; it is opened before its body is
        // filled.
        _voiceDetailsPopup = new Popup
        {
            Child = border, PlacementTarget = DockConnectionButton,
            Placement = PlacementMode.Top, StaysOpen = false,
            AllowsTransparency = true, IsOpen = true
        };
        // The lambda reads the field when it fires, so it hides whichever popup is current then.
        close.Click += (_, _) => _voiceDetailsPopup.IsOpen = false;
        // Escape is caught on the border's preview event and marked handled, so it stops there.
        border.PreviewKeyDown += (_, args) =>
        { if (args.Key == Key.Escape) { _voiceDetailsPopup.IsOpen = false; args.Handled = true; } };
        RenderVoiceStatistics();
    }
    /// <summary>
    /// Rebuilds the whole body from the latest _voiceStatistics; with no sample it shows only the
    /// not-connected message.
    /// </summary>
    void RenderVoiceStatistics()
    {
        if (_voiceDetailsBody is not { } panel) return;
        panel.Children.Clear();
        if (_voiceStatistics is not { } sample)
        { panel.Children.Add(UiKit.Text(Localization.T("尚未连接语音。"), 14, "#F2F3F5")); return; }

        // Flags the connection when the send state is not exactly "connected", round-trip exceeds
        // 250 ms or send loss exceeds 5 percent. A missing round-trip or loss value compares false
        // and never flags on its own.
        var needsAttention = sample.SendState != "connected"
            || sample.RoundTripMilliseconds > 250 || sample.SendLossPercent > 5;
        // An empty or missing node name falls back to a fixed localized label.
        UiKit.Label(panel, Localization.T("业务读取节点：")
            + (_server?.BusinessReadNode is { Length: > 0 } node
                ? node : Localization.T("东京主服务")));
        UiKit.Heading(panel,
            needsAttention ? Localization.T("连接需要关注")
            : Localization.T("语音已连接"),
            _vm.VoiceChannelName + " · " + sample.Duration.ToString(@"hh\:mm\:ss"));
        var latency = new StackPanel();
        // The headline colour follows needsAttention, so high loss alone also turns the latency
        // figure to the warning colour.
        latency.Children.Add(UiKit.Text(sample.RoundTripMilliseconds is { } milliseconds
            ? $"{milliseconds:F0} ms" : Localization.T("测量中"),
            35, needsAttention ? "#F2A6A6" : "#23A55A", true));
        latency.Children.Add(UiKit.Text(Localization.T("语音连接往返延迟（ICE / STUN）"), 12,
            "#949BA4"));
        var graph = new Canvas { Width = 280, Height = 76,
            Margin = new Thickness(0, 18, 0, 5), ClipToBounds = true };
        // History is copied to an array before drawing; null entries are gaps.
        var values = _latencyHistory.ToArray();
        // The vertical scale is 1.2 times the highest sample but never below 100. A 150 ms peak
        // gives 180, a 50 ms peak gives 100, and an all-empty history gives 120.
        var peak = Math.Max(100, (values.Where(v => v.HasValue).Select(v => v!.Value)
            .DefaultIfEmpty(100).Max()) * 1.2);
        System.Windows.Shapes.Polyline? segment = null;
        for (var index = 0; index < values.Length; index++)
        {
            // A missing sample ends the current polyline, so the next value starts a new one and
            // leaves a gap instead of a bridging line.
            if (values[index] is not { } value) { segment = null; continue; }
            if (segment is null)
            {
                segment = new System.Windows.Shapes.Polyline
                { Stroke = UiKit.Brush("#23A55A"), StrokeThickness = 2 };
                graph.Children.Add(segment);
            }
            // Index 44 lands on the right edge at 280 pixels, and higher indices are clipped. Y
            // maps 0 to 70 and the peak to 5; with a peak of 180, a 90 ms sample sits at 70 - 32.5
            // = 37.5.
            segment.Points.Add(new Point(index * 280.0 / 44, 70 - value / peak * 65));
        }
        latency.Children.Add(graph);
        latency.Children.Add(UiKit.Text(Localization.T("最近 45 秒 · 空白表示尚未收到测量报告"),
            10, "#949BA4"));
        panel.Children.Add(UiKit.Card(latency));
        // Missing reports show waiting text instead of zero, and the receive loss count only
        // appears once any packet has arrived. Bytes become MB by dividing by 1024 twice, so
        // 3145728 bytes show as 3.00.
        var values2 = new (string Name, string Value)[]
        {
            (Localization.T("当前语音服务器"), _voice?.MediaNodeName ?? Localization.T("默认服务器")),
            (Localization.T("节点选择"), _voice?.UsedNodeFallback == true
                ? Localization.T("已自动回退东京") : Localization.T("自动选择")),
            (Localization.T("账号与聊天服务器"), Localization.T("东京服务器")),
            (Localization.T("发送连接"), StateLabel(sample.SendState)),
            (Localization.T("接收连接"), StateLabel(sample.ReceiveState)),
            (Localization.T("上行 / 下行速率"), $"{sample.SendKbps:F1} / {sample.ReceiveKbps:F1} kbps"),
            (Localization.T("发送丢包率"), sample.SendLossPercent is { } lost
                ? $"{lost:F2}%" : Localization.T("等待服务器报告")),
            (Localization.T("接收丢包数"), sample.PacketsReceived == 0
                ? Localization.T("暂无接收数据") : sample.ReceivePacketsLost.ToString()),
            (Localization.T("接收抖动"), sample.JitterMilliseconds is { } jitter
                ? $"{jitter:F1} ms" : Localization.T("暂无接收报告")),
            (Localization.T("已发送 / 已接收"),
                $"{sample.BytesSent / 1024.0 / 1024:F2} / {sample.BytesReceived / 1024.0 / 1024:F2} MB"),
            (Localization.T("数据包"), $"↑ {sample.PacketsSent:N0} / ↓ {sample.PacketsReceived:N0}"),
            (Localization.T("语音编码"), "Opus · 48 kHz · 20 ms"),
            (Localization.T("传输安全"), "DTLS / SRTP")
        };
        // The value is docked right before the name is added, because a DockPanel's last child
        // fills the remaining space.
        foreach (var (name, value) in values2)
        {
            var row = new DockPanel { Margin = new Thickness(0, 7, 0, 7) };
            var valueText = UiKit.Text(value, 12, "#F2F3F5");
            valueText.HorizontalAlignment = HorizontalAlignment.Right;
            DockPanel.SetDock(valueText, Dock.Right);
            row.Children.Add(valueText);
            row.Children.Add(UiKit.Text(name, 12, "#949BA4"));
            panel.Children.Add(row);
        }
        // Screen-share details appear only while the session reports capture statistics.
        if (_voice?.CaptureStatistics is { } capture)
        {
            UiKit.Label(panel, Localization.T("屏幕共享"));
            // The encoder name loses an "h264_" prefix and is upper-cased, so "h264_abc" shows as
            // "ABC".
            panel.Children.Add(UiKit.Text(Localization.F("{0} · 显卡编码\n{1:F1} 帧/秒 · {2:F2} Mbps\n{3}p 上限 · 已编码 {4:N0} 帧",
                capture.Encoder.Replace("h264_", "").ToUpperInvariant(),
                capture.FramesPerSecond, capture.MegabitsPerSecond,
                _voice.CurrentShareHeight, capture.Frames), 13, "#5865F2"));
            // Bitrates are held in kbps and shown in Mbps, so 6500 becomes 6.5.
            panel.Children.Add(UiKit.Text(Localization.F("当前目标 {0:F1} Mbps / 上限 {1:F1} Mbps",
                _voice.CurrentShareBitrateKbps / 1000.0, _voice.MaximumShareBitrateKbps / 1000.0), 12, "#F2F3F5"));
            if (_voice.ShareSendStatistics is { } send)
                panel.Children.Add(UiKit.Text(Localization.F("实际发送 {0} 帧/秒 · 排队 {1} ms\n累计丢弃 {2} 帧 · 补发 {3} 包",
                    send.FramesPerSecond, send.QueueDelayMs, send.DroppedFrames,
                    send.RetransmittedPackets), 12, "#F2F3F5"));
            // Unknown or missing adaptation states fall through to the still-collecting message.
            panel.Children.Add(UiKit.Text(_voice.ShareAdaptationState switch
            {
                "fixed" => Localization.T("固定码率"),
                "congested" => Localization.T("检测到网络拥塞，正在降低共享带宽"),
                "recovering" => Localization.T("网络正在恢复，稳定后逐步提升画质"),
                "stable" => Localization.T("网络稳定，使用设定画质"),
                "degraded" => Localization.T("当前已降低画质，等待发送积压和网络波动缓解"),
                _ => Localization.T("正在收集网络报告，保持当前画质")
            }, 12, "#F2F3F5"));
        }
        UiKit.Label(panel,
            Localization.T("速率为音视频有效载荷；抖动及丢包来自最近的 RTCP 报告。暂时没有报告时显示等待。"));
    }
    /// <summary>
    /// Maps transport state strings to labels; any unlisted state shows the preparing label.
    /// </summary>
    static string StateLabel(string state) => state switch
    {
        "connected" => Localization.T("已连接"),
        "connecting" => Localization.T("连接中"),
        "disconnected" => Localization.T("连接中断"),
        "failed" => Localization.T("连接失败"),
        "closed" => Localization.T("已断开"),
        "idle" => Localization.T("等待其他成员"),
        _ => Localization.T("准备连接")
    };
    /// <summary>
    /// This is async void because it is an event handler; the work runs inside Safe, which receives
    /// the exception thrown below.
    /// </summary>
    async void Camera_Click(object sender, RoutedEventArgs e)
    {
        if (_voice is null) { Notice(Localization.T("请先加入语音房间。")); return; }
        await Safe(async () =>
        {
            // When the camera is on, a click turns it off instead of opening the picker.
            if (_voice.IsCameraOn)
            {
                await _voice.StopCameraAsync();
                PlaySound(NotificationTone.CameraOff);
                CameraButton.Content = Localization.T("摄像头");
                return;
            }
            // The user may close the modal or leave the room while devices are listed, so the
            // session and modal context are captured first and rechecked after each await.
            var openedVoice = _voice;
            var panel = OpenModal(Localization.T("开启摄像头"));
            var context = CaptureSurfaceContext();
            var devices = await CameraDevices.ListAsync();
            if (!context.ModalCurrent(this) || !ReferenceEquals(_voice, openedVoice)) return;
            if (devices.Count == 0)
                panel.Children.Add(UiKit.Text(Localization.T("没有检测到摄像头。连接设备后重新打开此面板即可。"), 14, "#F2F3F5"));
            else
            {
                // The saved device is preselected only if it still appears in the list; otherwise
                // FirstOrDefault yields null.
                var selected = UiKit.Select(panel, Localization.T("摄像头"), devices, devices.FirstOrDefault(d => d == _settings.CameraDevice));
                UiKit.Button(panel, Localization.T("开启摄像头"), async () =>
                {
                    if (!context.ModalCurrent(this) || !ReferenceEquals(_voice, openedVoice))
                        return;
                    var session = _voice ?? throw new InvalidOperationException(
                        Localization.T("你已离开语音房间。"));
                    // The choice is set before the start attempt but saved only after success, so
                    // a failed start keeps it in memory only.
                    _settings.CameraDevice = (string)selected.SelectedItem;
                    await session.StartCameraAsync(_settings.CameraDevice);
                    // After starting, SameSession rather than ModalCurrent decides, so a camera
                    // started for a still-current session is confirmed even if the modal was
                    // closed meanwhile.
                    if (!context.SameSession(this) || !ReferenceEquals(_voice, session)) return;
                    PlaySound(NotificationTone.CameraOn);
                    _settings.Save();
                    CameraButton.Content = Localization.T("关闭摄像头");
                    if (context.ModalCurrent(this)) CloseModal();
                }, true);
            }
        });
    }
    /// <summary>
    /// UI state is cleared synchronously so the video disappears at once. The user and kind are
    /// saved first, since _watchUser is reset to 0 before the stop request runs last.
    /// </summary>
    async void StopWatching_Click(object sender, RoutedEventArgs e)
    {
        var videoHadFocus = VideoPanel.IsKeyboardFocusWithin;
        var watchedUser = _watchUser;
        var watchedKind = _watchKind;
        _watchUser = 0;
        _videoFrames.Clear();
        VideoImage.Source = null;
        _popout?.Close();
        UpdateVideoPresentation();
        // Keeps keyboard focus from getting lost when the video held it. It first tries the
        // visible stream button for the same user and kind. If that fails and the composer lacks
        // focus, focus goes to the composer when usable, else to the voice room button.
        if (videoHadFocus && VisualDescendants(StreamSelector).OfType<Button>().FirstOrDefault(button =>
        button.IsVisible && button.Tag is StreamItem item
        && item.UserId == watchedUser && item.Kind == watchedKind)?.Focus() != true
        && !Composer.IsKeyboardFocusWithin)
            if (Composer.IsVisible && Composer.IsEnabled) Composer.Focus();
            else VoiceStatusRoomButton.Focus();
        // Sends no stop request when nothing was watched or there is no session.
        if (_voice is { } voice && watchedUser != 0)
            await Safe(() => StopWatchingStreamAsync(voice, watchedUser, watchedKind));
    }
    /// <summary>
    /// Runs only when the window is active, scrolled to the latest message, a channel is open, the
    /// home panel is hidden and marking is not suppressed. _markReadPending allows one attempt at a
    /// time; calls during the 600 ms wait return at once.
    /// </summary>
    async System.Threading.Tasks.Task MarkVisibleReadAsync()
    {
        if (_readState is null || _readState.IsSuppressed(_channelId) || _markReadPending || !IsActive || !_atLatest
            || _channelId == 0 || HomePanel.Visibility == Visibility.Visible) return;
        _markReadPending = true;
        // Channel, read state and version are captured before the delay. The mark is skipped if
        // the read state was replaced meanwhile, and the captured version is passed as
        // expectedVersion.
        var channel = _channelId;
        var state = _readState;
        var version = state.Version(channel);
        // Failures are only logged, and finally always clears the pending flag so later calls are
        // not blocked.
        try
        {
            await System.Threading.Tasks.Task.Delay(600);
            if (ReferenceEquals(state, _readState))
                await MarkChannelReadAsync(channel, replaceMarker: false, expectedVersion: version);
        }
        catch (Exception exception) { AppLog.Write("read-state", exception.Message); }
        finally { _markReadPending = false; }
    }
    /// <summary>
    /// Marks a channel read on the server. Without replaceMarker a channel the user marked unread
    /// stays unread, and a version that moved past expectedVersion means a newer read came first.
    /// Local counts are cleared only after the server call, and only while the read state, its
    /// version and the caller's current check still hold.
    /// </summary>
    private async Task MarkChannelReadAsync(int channelId, bool replaceMarker = true, long? expectedVersion = null, Func<bool>? current = null)
    {
        var state = _readState;
        if (state is null || _server is not { Connected: true } server
            || (!replaceMarker && state.IsSuppressed(channelId))
            || (expectedVersion is not null && state.Version(channelId) != expectedVersion)) return;
        var version = state.Version(channelId);
        state.BeginIntent();
        try { await server.MutateAsync("channels.markAsRead", new { channelId }); }
        finally { state.EndIntent(); }
        if (!ReferenceEquals(state, _readState) || state.Version(channelId) != version || current?.Invoke() == false) return;
        state.MarkRead(channelId);
        _unread[channelId] = 0;
        _mentions.Remove(channelId);
        if (_vm.Channels.FirstOrDefault(c => c.Id == channelId) is { } item) item.Unread = "";
        RefreshNavigationBadges();
    }
    /// <summary>
    /// Platform permissions come from the current user's roleIds in _users; a missing user or
    /// missing roles give false.
    /// </summary>
    bool CanPlatform(string permission) => _users.GetValueOrDefault(_ownId)?["roleIds"]
        is JsonNode roles && Json.Arr(roles).Any(role => Platform(role).Contains(permission));
    /// <summary>
    /// Community management permissions go to CommunityPermission, message permissions to the open
    /// channel's check, and everything else to platform roles.
    /// </summary>
    bool Can(string permission) => permission is "MANAGE_CHANNELS" or "MANAGE_CATEGORIES" or "MANAGE_CHANNEL_PERMISSIONS" or "MOVE_MEMBERS"
        ? CommunityPermission(permission)
        : permission is "MANAGE_MESSAGES" or "PIN_MESSAGES"
            ? CanManageChannel(_channelId, permission)
            : CanPlatform(permission);
    /// <summary>
    /// Direct-message channels rely only on platform roles. Otherwise the community comes from the
    /// channel, or from _communityId when the channel is not in _allChannels.
    /// </summary>
    bool CanManageChannel(int channelId, string permission)
    {
        var channel = _allChannels.FirstOrDefault(item => Json.Int(item["id"]) == channelId);
        if (channel is not null && Json.Bool(channel["isDm"]))
            return CanPlatform(permission);
        var communityId = channel is null ? _communityId : Json.Int(channel["communityId"]);
        var community = Json.Arr(_bootstrap?["communities"]).FirstOrDefault(item =>
            item is not null && Json.Int(item["id"]) == communityId);
        // Grants the permission when the community has canManage, when it is community 1 and a
        // platform role grants it, or when its managementPermissions contain the name. && binds
        // tighter than ||, so the id check pairs only with CanPlatform.
        return Json.Bool(community?["canManage"])
            || communityId == 1 && CanPlatform(permission)
            || community is not null
            && Json.Arr(community["managementPermissions"]).Any(item => Json.Str(item) == permission);
    }
}
