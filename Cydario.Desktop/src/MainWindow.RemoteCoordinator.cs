/*
 * Builds the window's friend-activity sidebar and connects remote control of shared screens to
 * this window. AttachRemoteControl creates a coordinator, subscribes to its events and to the
 * window's input events, and keeps hosting in step with the voice session's sharing state.
 * DetachRemoteControl undoes each of those subscriptions and tears the drivers down. Most paths
 * end in RefreshRemoteUi, which drops stale view selections, sets the buttons, banner and hotkey,
 * and then starts or stops the input hook, timer and scheduler through SyncRemoteDrivers. Handlers
 * copy _remote into a local and compare it again after each await, so work for a replaced or
 * detached coordinator stops.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Cydario.Core;
using Cydario.Core.Media;
using Cydario.RemoteControl;
using Cydario.RemoteControl.Integration;
using Cydario.RemoteControl.Windows;
using static Cydario.Core.Localization;

namespace Cydario.Desktop;

public partial class MainWindow : Window
{
    void UpdateFriendActivities()
    {
        // The panel is built lazily, so until all three elements exist there is nothing to fill
        // and the call does nothing.
        if (_friendsContent == null || _activityPanel == null || _activityBody == null)
            return;
        // The panel shows only when the width left after the sidebar and a fixed 76 exceeds 940,
        // and never on the add-friends tab. For example, a width of 1300 with a 240 sidebar gives
        // 1300 - 240 - 76 = 984, so the panel is shown.
        bool showing = ActualWidth - SidebarColumn.ActualWidth - 76 > 940 && _friendTab != T("添加好友");
        _activityPanel.Visibility = showing ? Visibility.Visible : Visibility.Collapsed;
        // The second grid column shrinks to 0 when the panel is hidden, so the friends list takes
        // the full width.
        _friendsContent.ColumnDefinitions[1].Width = new GridLength(showing ? 280 : 0);
        // The body is rebuilt from scratch on every call, so calling it repeatedly does not pile
        // up duplicate cards.
        _activityBody.Children.Clear();
        _activityBody.Children.Add(UiKit.Text(T("当前活动"), 18, "#F2F3F5", true));
        int count = 0;
        foreach (var (channelId, users) in _voiceUsers)
        {
            // 好友是与准确 ID 比较的权限边界，名字不能匹配。
            int[] friends = users.Where(kv =>
                    int.TryParse(kv.Key, out int uid) &&
                    _relationships.GetValueOrDefault(uid) == "friend")
                .Select(kv => int.Parse(kv.Key)).ToArray();
            // A voice channel counts only if it is in the known channel list and is not a direct
            // message. Channels with no friends in them, or that are not found, are skipped and
            // leave the count unchanged.
            var channel = _allChannels.FirstOrDefault(c => Json.Int(c["id"]) == channelId && !Json.Bool(c["isDm"]));
            if (friends.Length == 0 || channel == null) continue;
            count++;
            var row = new StackPanel();
            row.Children.Add(UiKit.Text(string.Join("、", friends.Select(UserName)), 14, "#F2F3F5", true));
            row.Children.Add(UiKit.Text(T("正在语音聊天"), 12, "#949BA4"));
            UiKit.Button(row, "◖  " + Json.Str(channel["name"]), () => NavigateToMessageAsync(channelId, null), false);
            _activityBody.Children.Add(UiKit.Card(row));
        }
        // When no channel qualified, a single placeholder card is shown instead of an empty panel.
        if (count == 0)
        {
            var empty = new StackPanel { Margin = new Thickness(0, 18, 0, 0) };
            empty.Children.Add(UiKit.Text(T("现在还很安静…"), 14, "#F2F3F5", true));
            var hint = UiKit.Text(T("好友在你可访问的频道中加入语音后，活动会显示在这里。"), 12, "#949BA4");
            hint.Margin = new Thickness(0, 8, 0, 0);
            empty.Children.Add(hint);
            _activityBody.Children.Add(UiKit.Card(empty));
        }
    }
    /// <summary>
    /// True when keyboard focus is anywhere inside either the video image or the IME text box.
    /// </summary>
    bool RemoteInputFocused => VideoImage.IsKeyboardFocusWithin || RemoteImeInput.IsKeyboardFocusWithin;

    /// <summary>
    /// Only one coordinator exists at a time. A second call while one is attached, or any call
    /// before the server connection exists, does nothing.
    /// </summary>
    void AttachRemoteControl(VoiceSession session)
    {
        if (_remote != null || _server == null) return;
        _remote = new ControlCoordinator(new RegionalControlTransport(new ServerControlTransport(_server)),
                                         _ownId.ToString(),
                                         ControlSessions.CreateAudit(),
                                         new LocalInputArbiterOptions())
                  {
                      // In simulation mode the coordinator runs dry, and only then does it write a
                      // worker log under the data directory. HostInputGuard makes host input
                      // depend on the shared region still matching its captured bounds.
                      DryRun = _settings.UseRemoteControlSimulation,
                      HostInputGuard = SharedControlRegionIsCurrent,
                      WorkerLogPath = _settings.UseRemoteControlSimulation
                                    ? Path.Combine(Settings.DataDirectory, "control-worker.jsonl")
                                    : null
                  };
        // Coordinator events can arrive off the UI thread, so every handler goes through Ui before
        // touching controls.
        _remote.Requested += req => Ui(() => _ = HandleRemoteRequestAsync(req));
        _remote.Granted += _ => Ui(RefreshRemoteUi);
        _remote.HostClosed += reason => Ui(() => {
            // A host session ended because another one superseded it closes without a notice,
            // though the UI is still refreshed.
            if (reason != ControlRevokeReason.Host)
                Notice(T("远程控制已结束：") + RemoteReason(reason));
            RefreshRemoteUi();
        });
        _remote.ViewerClosed += reason => Ui(() => { Notice(T("控制已结束：") + RemoteReason(reason)); RefreshRemoteUi(); });
        _remote.InputRecoveryFailed += () => Ui(() => Notice(T("无法确认键鼠已释放，远程控制已禁用。请在本机检查按键状态后重启客户端。")));
        _remote.LocalInputRevoked += reason => Ui(() => Notice(reason == LocalInputRevokeReason.DangerousKey ? T("检测到危险按键，已收回控制。") : T("本机连续被操作，已收回控制。")));
        // The local shortcut only stops viewing. When this client is not controlling, it completes
        // at once.
        _remote.LocalShortcutPressed += _ => Ui(() => Safe(() => _remote is { IsControlling: true } ? _remote.StopViewingAsync() : Task.CompletedTask));

        // Every handler added here has a matching removal in DetachRemoteControl. A handler added
        // here without one would keep firing after detach.
        VideoImage.PreviewMouseMove += RemoteMouseMove;
        VideoImage.PreviewMouseDown += RemoteMouseDown;
        VideoImage.PreviewMouseUp += RemoteMouseUp;
        VideoImage.PreviewMouseWheel += RemoteMouseWheel;
        PreviewKeyDown += RemoteKeyDown;
        PreviewKeyUp += RemoteKeyUp;
        TextCompositionManager.AddPreviewTextInputStartHandler(RemoteImeInput, RemoteCompositionStarted);
        TextCompositionManager.AddPreviewTextInputHandler(RemoteImeInput, RemoteTextCommitted);
        VideoImage.LostKeyboardFocus += RemoteKeyboardFocusLost;
        RemoteImeInput.LostKeyboardFocus += RemoteKeyboardFocusLost;
        VideoImage.LostMouseCapture += RemoteMouseCaptureLost;
        Deactivated += RemoteWindowDeactivated;

        // The sharing handler holds this coordinator instance, so after a detach and reattach, a
        // late event from the old session cannot drive the new coordinator.
        var coordinator = _remote;
        _remoteVoiceSession = session;
        _remoteSharingChanged = sharing => Ui(() => {
            if (_remote == coordinator)
                Safe(() => SyncRemoteHostingAsync(sharing));
        });
        session.SharingChanged += _remoteSharingChanged;
        // Syncs with the session's current sharing state right away instead of waiting for the
        // next change.
        _ = Safe(() => SyncRemoteHostingAsync(session.IsSharing));
    }

    void DetachRemoteControl()
    {
        VideoImage.PreviewMouseMove -= RemoteMouseMove;
        VideoImage.PreviewMouseDown -= RemoteMouseDown;
        VideoImage.PreviewMouseUp -= RemoteMouseUp;
        VideoImage.PreviewMouseWheel -= RemoteMouseWheel;
        PreviewKeyDown -= RemoteKeyDown;
        PreviewKeyUp -= RemoteKeyUp;
        TextCompositionManager.RemovePreviewTextInputStartHandler(RemoteImeInput, RemoteCompositionStarted);
        TextCompositionManager.RemovePreviewTextInputHandler(RemoteImeInput, RemoteTextCommitted);
        VideoImage.LostKeyboardFocus -= RemoteKeyboardFocusLost;
        RemoteImeInput.LostKeyboardFocus -= RemoteKeyboardFocusLost;
        VideoImage.LostMouseCapture -= RemoteMouseCaptureLost;
        Deactivated -= RemoteWindowDeactivated;
        // Capture and the sharing subscription are released before _remote is cleared.
        ReleaseRemoteCapture();
        if (_remoteVoiceSession != null)
            _remoteVoiceSession.SharingChanged -= _remoteSharingChanged!;
        _remoteVoiceSession = null;
        _remoteSharingChanged = null;
        _sharedControlRegion = null;
        var old = _remote;
        _remote = null;
        _remoteViewSelection = null;
        // _remote is already null at this point, so StopRemoteDrivers disposes the scheduler
        // directly instead of asking the coordinator to stop it.
        StopRemoteDrivers();
        HideRemoteBanner();
        UnregisterReclaimHotkey();
        _ = old?.DisposeAsync().AsTask();
        // The UI refresh is queued through Ui, so controls update after teardown has finished.
        Ui(RefreshRemoteUi);
    }

    async Task SyncRemoteHostingAsync(bool sharing)
    {
        var remote = _remote;
        if (remote == null) return;
        if (sharing) await remote.StartHostingAsync();
        else
        {
            // When sharing stops, the region and source are cleared before awaiting. This makes
            // SharedControlRegionIsCurrent return false immediately, so host input is blocked
            // while the stop is still in progress.
            _sharedControlRegion = null;
            _sharedSource = null;
            await remote.StopHostingAsync(ControlRevokeReason.ShareStopped);
        }
        // The await may have let a detach or reattach run. Geometry is published only if the same
        // coordinator is still current.
        if (_remote != remote) return;
        if (sharing) await PublishSharedGeometryAsync();
        RefreshRemoteUi();
    }

    async Task PublishSharedGeometryAsync()
    {
        var remote = _remote;
        var source = _sharedSource;
        if (remote == null) return;
        // Without a recorded capture source the geometry would be wrong, so nothing is published
        // and only a log line is written.
        if (source == null)
        {
            AppLog.Write("control-geometry", "no capture source recorded; coordinates would be wrong");
            return;
        }
        try
        {
            var (x, y, width, height) = CaptureSources.Bounds(source);
            // The region snapshot is stored before publishing. SharedControlRegionIsCurrent later
            // compares live bounds against this snapshot.
            _sharedControlRegion = new SharedControlRegion(source, x, y, width, height);
            var displays = CaptureSources.Displays().Select(display => new MonitorGeometry(
                display.Device,
                display.X,
                display.Y,
                display.Width,
                display.Height,
                96,
                1)).ToArray();
            // A monitor source gets the id of the display whose bounds match exactly. For example,
            // a source at (1920, 0, 2560, 1440) matches only a display with exactly those values.
            // A window source, or a monitor with no exact match, gets an empty id.
            var sourceId = source.IsMonitor
                ? displays.FirstOrDefault(display => display.X == x && display.Y == y &&
                                                    display.Width == width && display.Height == height)?.Id ?? ""
                : "";
            await remote.PublishGeometryAsync(new ScreenGeometry(
                0,
                displays,
                new CapturedRegion(sourceId, x, y, width, height, false),
                true));
        }
        catch (Exception ex)
        {
            AppLog.Write("control-geometry", ex.Message);
        }
    }

    /// <summary>
    /// Returns true only while a region is recorded and its source still has exactly the recorded
    /// position and size. A moved or resized window, or a failed bounds lookup, returns false.
    /// </summary>
    bool SharedControlRegionIsCurrent()
    {
        var snapshot = _sharedControlRegion;
        if (snapshot == null) return false;
        try
        {
            var (x, y, width, height) = CaptureSources.Bounds(snapshot.Source);
            return x == snapshot.X && y == snapshot.Y &&
                   width == snapshot.Width && height == snapshot.Height;
        }
        catch (Exception)
        {
            return false;
        }
    }

    void SyncRemoteDrivers()
    {
        var remote = _remote;
        // Drivers are wanted while a host session is open, while this client is controlling, or
        // while a host request awaits consent.
        bool wanted = remote is { IsHostSessionOpen: true } ||
                      remote is { IsControlling: true } ||
                      remote?.Host?.Pending != null;
        if (wanted && _remoteScheduler == null && remote != null)
        {
            _inputHook = new LowLevelInputHook();
            // A hook that fails to start within two seconds is only logged. The timer and
            // scheduler still start without local input detection.
            if (!_inputHook.Start(TimeSpan.FromSeconds(2)))
            {
                AppLog.Write("control-hook", $"local input hook unavailable: keyboard={_inputHook.KeyboardHookError}, mouse={_inputHook.MouseHookError}");
            }
            _remoteResolution = new HighResolutionTimer(1);
            // The null check on _remoteScheduler stops repeated refreshes from starting a second
            // set of drivers.
            _remoteScheduler = remote.StartScheduler(RemoteTick, 8);
            AppLog.Write("control-scheduler", "control drivers started");
        }
        else if (!wanted) StopRemoteDrivers();
    }

    void StopRemoteDrivers()
    {
        var schedulerSession = _remoteScheduler;
        _remoteScheduler = null;
        if (schedulerSession != null)
        {
            // Scheduler statistics are logged only if it actually ticked.
            if (schedulerSession.Ticks > 0) AppLog.Write("control-scheduler", schedulerSession.Describe());
            var coordinator = _remote;
            // With a live coordinator, stopping goes through the coordinator, which owns the
            // scheduler. Without one, the session is disposed here.
            if (coordinator == null) schedulerSession.Dispose();
            else _ = coordinator.StopSchedulerAsync();
        }
        _inputHook?.Dispose(); _inputHook = null;
        _remoteResolution?.Dispose(); _remoteResolution = null;
    }

    void RemoteTick()
    {
        var remote = _remote;
        if (remote == null) return;
        // Local input seen by the hook is handed to the coordinator before Tick, so this tick
        // already accounts for it.
        if (_inputHook?.TryTakePending(out int owner) == true)
            remote.ObserveLocalInput(owner);
        remote.Tick();
        long now = Environment.TickCount64;
        // Health is written at most once every 2000 ms. A tick at 1500 ms after the last write
        // returns early, while one at 2100 ms writes and resets the mark.
        if (now - _remoteHealthAt < 2000) return;
        _remoteHealthAt = now;
        remote.WriteHealth();
    }

    async Task HandleRemoteRequestAsync(ControlRequest request)
    {
        var remote = _remote;
        if (remote?.Host == null) return;
        RefreshRemoteUi();
        // A numeric grantee id is shown as a user name. Any other id is shown as it stands.
        string granteeName = int.TryParse(request.GranteeId, out int id) ? UserName(id) : request.GranteeId;
        var choice = await ShowControlConsentAsync(granteeName,
                                                   () => remote.Host?.Pending?.ShareId == request.ShareId);
        // The answer is sent on the coordinator captured at entry, not on whatever _remote holds
        // after the dialog.
        await Safe(() => RespondToControlRequestAsync(remote, request, choice));
        RefreshRemoteUi();
    }

    async void RemoteReclaim_Click(object sender, RoutedEventArgs e)
    {
        var remote = _remote;
        if (remote == null) return;
        // The notice appears only if the reclaim completes. The UI is refreshed either way.
        await Safe(async () => { await remote.ReclaimAsync(); Notice(T("已收回控制。")); });
        RefreshRemoteUi();
    }

    /// <summary>
    /// A selection is current only while the same voice session, presenter and screen watch mode
    /// are active and the presenter's screen producer is still the one that was selected.
    /// </summary>
    bool IsCurrentRemoteView(RemoteViewSelection selection) =>
        ReferenceEquals(_voice, selection.Voice) && _watchUser == selection.Presenter &&
        _watchKind == "screen" &&
        selection.Voice.IsCurrentRemoteScreenProducer(selection.Presenter, selection.ProducerId);

    ViewerSession? CurrentRemoteViewer
    {
        get
        {
            var viewer = _remote?.Viewer;
            // Returns the viewer only when it is controlling, its grant is for the selected
            // producer, and that selection is still current. Otherwise it returns null.
            if (viewer is not { State: ControlState.Active } ||
                viewer.Grant is not { } grant ||
                _remoteViewSelection is not { } selection ||
                grant.ShareId != selection.ProducerId ||
                !IsCurrentRemoteView(selection))
                return null;
            return viewer;
        }
    }

    void CancelRemoteView()
    {
        // Clearing the selection before stopping makes a second call, or a re-entrant refresh, do
        // nothing.
        if (_remoteViewSelection == null) return;
        _remoteViewSelection = null;
        var remote = _remote;
        if (remote != null)
            Safe(() => remote.StopViewingAsync());
    }

    async void RemoteControl_Click(object sender, RoutedEventArgs e)
    {
        var remote = _remote;
        if (remote == null) return;
        CloseWatchMenu(true);
        await Safe(async () =>
        {
            // The button works as a toggle: while controlling, a click disconnects.
            if (remote.IsControlling)
            {
                await remote.StopViewingAsync();
                Notice(T("已断开控制。"));
                RefreshRemoteUi();
                return;
            }
            // A request already in flight has set a selection, so further clicks are ignored until
            // it resolves.
            if (_remoteViewSelection != null)
                return;
            var session = _voice;
            if (session == null || _watchUser == 0 || _watchUser == _ownId || _watchKind != "screen")
                throw new InvalidOperationException(T("请先观看对方的屏幕。"));
            string shareId = session.RemoteScreenProducerId(_watchUser);
            // Control is requested only once a frame has arrived and the producer id is still
            // current for the watched user.
            if (VideoImage.Source == null || !session.IsCurrentRemoteScreenProducer(_watchUser, shareId))
                throw new InvalidOperationException(T("还没有收到对方的画面，请稍候重试。"));
            var selection = new RemoteViewSelection(session, _watchUser, shareId);
            // The selection is set before awaiting, so both the in-flight guard and staleness
            // checks during the request can see it.
            _remoteViewSelection = selection;
            ControlAgreement? grant;
            try
            {
                grant = await remote.RequestAsync(shareId, ControlCapability.Keyboard | ControlCapability.Mouse | ControlCapability.Text,
                    TimeSpan.FromSeconds(30));
            }
            catch
            {
                // A failed request clears the selection only if it is still this one, then
                // rethrows.
                if (ReferenceEquals(_remoteViewSelection, selection)) CancelRemoteView();
                throw;
            }
            // 选择在等待期间改变或消失时不能把 UI 断开状态覆盖回来。
            if (!ReferenceEquals(_remoteViewSelection, selection)) return;
            RefreshRemoteUi();
            // A denied or timed-out request gives a null grant. A grant that no longer matches the
            // current view also ends here without a notice.
            if (grant == null || CurrentRemoteViewer == null) return;
            Notice(T("已获得对方屏幕的控制权。") + (_settings.UseRemoteControlSimulation ? T("（当前为演练模式，不会真正注入输入）") : ""));
            if (IsActive) RemoteImeInput.Focus();
        });
    }

    void RefreshRemoteUi()
    {
        var remote = _remote;
        if (_remoteViewSelection is { } selection)
        {
            // A selection that stopped matching the watched screen cancels the request. A viewer
            // that has closed only drops the selection.
            if (!IsCurrentRemoteView(selection))
                CancelRemoteView();
            else if (remote?.Viewer?.State == ControlState.Idle)
                _remoteViewSelection = null;
        }
        RefreshVideoZoomControls();
        bool canStart = remote != null && _voice != null && _watchUser != 0 && _watchUser != _ownId && _watchKind == "screen";
        // Whenever this client is not controlling, capture, held keys and IME composition are
        // reset, so no input state carries over to a later session.
        if (remote is not { IsControlling: true })
        {
            ReleaseRemoteCapture();
            _remoteKeys.Clear();
            ResetRemoteComposition();
        }
        RemoteImeInput.Visibility = remote is { IsControlling: true } ? Visibility.Visible : Visibility.Collapsed;
        RemoteControlButton.Visibility = canStart ? Visibility.Visible : Visibility.Collapsed;
        RemoteControlButton.Content = remote is { IsControlling: true } ? T("断开控制") : T("请求控制");
        RemoteReclaimButton.Visibility = remote is { IsHostSessionOpen: true } ? Visibility.Visible : Visibility.Collapsed;
        // The banner and reclaim hotkey stay active exactly while the host side is granted or
        // being controlled.
        if (remote?.Host is { State: ControlState.Active or ControlState.Paused })
        {
            ShowRemoteBanner();
            RegisterReclaimHotkey();
        }
        else
        {
            HideRemoteBanner();
            UnregisterReclaimHotkey();
        }
        // Drivers are synced last, after the UI reflects the coordinator's state.
        SyncRemoteDrivers();
    }
}
