/*
 * Builds the window's drawer and settings pieces for shared-audio listening, the microphone test,
 * camera and volume pickers, and bookmark reminders. The audio drawer renders from cached listener
 * lists and redraws when a background fetch returns a changed signature. The microphone test
 * forces an active voice session into mute and deafen, then restores the saved state when it
 * stops. Reminder menus and card buttons capture the bookmark state, account generation and
 * surface context when built, and drop a click if any of these changed. Every save goes through
 * SetBookmarkReminderAsync, which allows one save per message at a time and applies the confirmed
 * server state.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Cydario.Core;
using Cydario.Core.Media;

namespace Cydario.Desktop;
public partial class MainWindow
{
    /// <summary>
    /// Fetches who is listening to each shared audio source and redraws the drawer only when the
    /// result actually differs from the last one seen.
    /// </summary>
    async Task RefreshAudioListenersAsync()
    {
        // The session is captured so that a reply arriving after a reconnect can be recognised as
        // belonging to an older session.
        var session = _voice; if (session == null) return;
        _audioListenersLoading = true;
        int generation = _drawerGeneration;
        try
        {
            var listeners = await session.GetAudioListenersAsync();
            // Discards the reply if the voice session was replaced or the drawer was reopened
            // while the request was in flight.
            if (_voice != session || generation != _drawerGeneration) return;
            _audioListeners = listeners;
            // Sorting by source id and then by user id makes the signature independent of
            // dictionary order. For example, {3: [(7,false),(5,true)]} gives "3:5:True,7:False". A
            // null result gives "unavailable", so losing the list also counts as a change.
            string signature = listeners == null ? "unavailable" : string.Join(';',
                listeners.OrderBy(pair => pair.Key).Select(pair =>
                    $"{pair.Key}:{string.Join(',', pair.Value.OrderBy(value => value.UserId).Select(value => $"{value.UserId}:{value.SoundMuted}"))}"));
            // The signature is stored even when nothing is redrawn, so a later identical reply
            // does not redraw either.
            if (signature != _audioListenersSignature && _drawerMode == "audio-sessions" && _audioSessionPanel is { } panel) RenderAudioSessions(panel);
            _audioListenersSignature = signature;
        }
        finally
        {
            _audioListenersLoading = false; _audioListenersAt = Environment.TickCount64;
            // The drawer was reopened during this fetch, so its own fetch starts now.
            if (generation != _drawerGeneration && _drawerMode == "audio-sessions") _ = RefreshAudioListenersAsync();
        }
    }
    /// <summary>
    /// Opens the shared-audio drawer, draws it at once from an empty cache, then starts a fetch.
    /// </summary>
    void SharedAudioSessions_Click(object sender, RoutedEventArgs e)
    {
        _audioSessionPanel = OpenDrawer(Localization.T("一起听与共享声音"), "audio-sessions");
        // Clearing the cache makes the first render show the list-unavailable text, and an empty
        // signature ensures the first fetch result triggers a redraw.
        _audioListeners = null; _audioListenersAt = 0; _audioListenersSignature = "";
        RenderAudioSessions(_audioSessionPanel);
        // Avoids starting a second fetch while one is still running.
        if (!_audioListenersLoading) _ = RefreshAudioListenersAsync();
    }
    /// <summary>
    /// Rebuilds the panel from scratch from the current session and the cached listener lists.
    /// </summary>
    void RenderAudioSessions(StackPanel panel)
    {
        panel.Children.Clear();
        var session = _voice;
        if (session == null) { panel.Children.Add(UiKit.Text(Localization.T("尚未连接语音。"), 14)); return; }
        string volumeServer = _settings.Server;
        // The server and surface context are captured now so each volume slider can later check
        // that it still belongs to this drawer, server and session.
        var volumeScope = CaptureSurfaceContext();
        UiKit.Label(panel, Localization.T("停止收听只关闭此声音，不会退出语音频道。"));
        var publishers = SharedAudioSources();
        if (publishers.Length == 0) { panel.Children.Add(UiKit.Text(Localization.T("当前没有共享声音。"), 14)); return; }
        foreach (int id in publishers)
        {
            var block = new StackPanel();
            block.Children.Add(UiKit.Text(UserName(id), 16));
            if (_audioListeners == null) block.Children.Add(UiKit.Text(Localization.T("收听名单暂不可用"), 11));
            else
            {
                // A source missing from the cache is shown as having zero listeners.
                var listeners = _audioListeners.GetValueOrDefault(id) ?? [];
                block.Children.Add(UiKit.Text(Localization.F("已加入收听：{0} 人", listeners.Length), 12));
                foreach (var listener in listeners)
                    block.Children.Add(UiKit.Text(UserName(listener.UserId) +
                        (listener.SoundMuted ? Localization.T("（耳机已关闭）") : ""), 11));
            }
            // Your own source gets a stop-sharing button. Other sources get a join/leave toggle
            // and a per-member volume slider.
            if (id == _ownId)
            {
                block.Children.Add(UiKit.Text(Localization.T("你正在共享声音"), 12));
                // Each button returns early if the voice session changed since the panel was
                // drawn, and refreshes the session card after the call.
                UiKit.Button(block, Localization.T("停止共享声音"), async () =>
                { if (_voice != session) return; await session.StopApplicationAsync(); UpdateAudioSessionCard(); });
            }
            else
            {
                // The listening flag is read once at render time, so the button toggles relative
                // to what was shown.
                bool listening = session.IsListeningToSharedAudio(id);
                block.Children.Add(UiKit.Text(listening
                    ? (_deafened ? Localization.T("已加入，耳机当前已关闭") : Localization.T("已加入收听"))
                    : Localization.T("尚未加入收听"), 12));
                UiKit.Button(block, listening ? Localization.T("停止收听") : Localization.T("加入收听"), async () =>
                { if (_voice != session) return; await session.SetSharedAudioListeningAsync(id, !listening); UpdateAudioSessionCard(); });
                AddParticipantVolumeSlider(block, id, "screen_audio", Localization.T("此成员的应用声音"), volumeServer,
                    () => volumeScope.DrawerCurrent(this) && volumeServer == _settings.Server && _voice == session);
            }
            panel.Children.Add(UiKit.Card(block));
        }
    }

    /// <summary>
    /// Ends any running microphone test and puts the voice mute state back.
    /// </summary>
    void StopMicrophoneCheck()
    {
        // Bumping the generation makes any timer tick still queued stop itself.
        _microphoneCheckGeneration++;
        _microphoneCheckTimer?.Stop();
        _microphoneCheckTimer = null;
        _microphoneCheck?.Dispose();
        _microphoneCheck = null;
        // The saved mute and deafen values are restored only if the voice session that was muted
        // for the test is still the active one. Otherwise they are dropped.
        if (_microphoneCheckVoice != null && _voice == _microphoneCheckVoice)
        {
            _muted = _restoreMuted;
            _deafened = _restoreDeafened;
            _ = ApplyMuteAsync();
        }
        _microphoneCheckVoice = null;
    }

    /// <summary>
    /// Adds a start/stop button and a level meter that play the chosen input through the chosen
    /// output, using the form's current gain, volume and noise settings.
    /// </summary>
    void AddMicrophoneCheck(Panel panel, ComboBox input, ComboBox output, Slider gain, Slider volume, CheckBox noise, Slider noiseStrength)
    {
        var row = new DockPanel { Margin = new(0, 22, 0, 8) };
        var start = new Button
        {
            Content = Localization.T("麦克风测试"), Background = UiKit.Brush("#5865F2"), Foreground = Brushes.White,
            Padding = new(16, 10, 16, 10), MinWidth = 118, Margin = new(0, 0, 16, 0)
        };
        var meter = new ProgressBar { Minimum = 0, Maximum = 1, Height = 12, Foreground = UiKit.Brush("#23A55A"), Background = UiKit.Brush("#383A40"), VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(start, Dock.Left); row.Children.Add(start); row.Children.Add(meter);
        panel.Children.Add(row);
        var status = UiKit.Text(Localization.T("通过所选扬声器回放麦克风声音；通话中测试会暂时关闭麦克风和耳机。"), 12, "#949BA4"); panel.Children.Add(status);
        // Records which settings form built this control, so a running test stops once the form is
        // rebuilt.
        int generation = _settingsFormGeneration;
        start.Click += (_, _) =>
        {
            // The same button toggles: if a test is running, a click stops it and resets the
            // meter and the status.
            if (_microphoneCheck != null) { StopMicrophoneCheck(); start.Content = Localization.T("麦克风测试"); meter.Value = 0; status.Text = Localization.T("测试已停止。"); return; }
            try
            {
                var selectedInput = input.SelectedItem as AudioDevice;
                var selectedOutput = output.SelectedItem as AudioDevice;
                // Noise reduction runs only with the checkbox on, at the strength slider's value in
                // dB, for example 30.
                _microphoneCheck = new MicrophoneMonitor(selectedInput?.Id, selectedOutput?.Id,
                    (float)gain.Value, (float)volume.Value, noise.IsChecked == true, (int)noiseStrength.Value);
                // While in a call, the current mute and deafen values are saved before both are
                // forced on, so the test does not transmit or mix with the call.
                if (_voice is { } voice)
                {
                    _restoreMuted = _muted; _restoreDeafened = _deafened;
                    _microphoneCheckVoice = voice;
                    _muted = true; _deafened = true; _ = ApplyMuteAsync();
                }
                else _microphoneCheckVoice = null;
                start.Content = Localization.T("停止");
                status.Text = _microphoneCheckVoice == null ? Localization.T("正在监听，请对麦克风说话…") : Localization.T("正在临时关闭收发后监听麦克风…");
                // Each test gets its own generation number. A tick belonging to an older test
                // stops its timer instead of updating the meter.
                int checkGeneration = ++_microphoneCheckGeneration;
                // The meter polls the monitor's level every 80 ms, about 12 updates per second.
                var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
                timer.Tick += (_, _) =>
                {
                    if (checkGeneration != _microphoneCheckGeneration || _microphoneCheck is not { } activeCheck) { timer.Stop(); return; }
                    // If the settings form was rebuilt, the whole test is stopped, which also
                    // restores the mute state.
                    if (generation != _settingsFormGeneration) { StopMicrophoneCheck(); return; }
                    meter.Value = activeCheck.Level;
                };
                _microphoneCheckTimer = timer;
                _microphoneCheckTimer.Start();
            }
            catch (Exception ex) { status.Text = ex.Message; StopMicrophoneCheck(); start.Content = Localization.T("麦克风测试"); }
        };
        // The monitor is opened on fixed device ids, so changing either device ends the test and
        // asks the user to start it again.
        SelectionChangedEventHandler deviceChanged = (_, _) =>
        {
            if (_microphoneCheck != null) { StopMicrophoneCheck(); start.Content = Localization.T("麦克风测试"); meter.Value = 0; }
            status.Text = Localization.T("设备已更改，请重新测试。");
        };
        input.SelectionChanged += deviceChanged;
        output.SelectionChanged += deviceChanged;
        // The remaining handlers push slider changes straight into a running monitor, so they take
        // effect without restarting it; noise reduction is set when the test starts.
        gain.ValueChanged += (_, _) => { if (_microphoneCheck != null) _microphoneCheck.InputGain = (float)gain.Value; };
        volume.ValueChanged += (_, _) => { if (_microphoneCheck != null) _microphoneCheck.OutputVolume = (float)volume.Value; };
    }
    /// <summary>
    /// Lists devices without throwing. If enumeration fails, it logs the error and offers one
    /// empty-id default entry.
    /// </summary>
    static IReadOnlyList<AudioDevice> SafeAudioDevices(bool input, string selectedId)
    {
        List<AudioDevice> devices;
        try { devices = [.. NativeAudio.Devices(input)]; }
        catch (Exception ex) { AppLog.Write("devices", ex.Message); devices = [new("", Localization.T("Windows 默认设备（暂不可用）"))]; }
        // A saved device that is not currently present is appended, so the selection survives
        // while that device is unplugged.
        if (!string.IsNullOrEmpty(selectedId) && devices.All(d => d.Id != selectedId))
            devices.Add(new(selectedId, Localization.T("此前选择的设备当前未连接")));
        return devices;
    }
    /// <summary>
    /// Shows a camera picker that starts with the saved selection and then fills in real devices in
    /// the background.
    /// </summary>
    ComboBox AddCameraSelector(Panel panel)
    {
        string selected = _settings.CameraDevice ?? "";
        var cameras = new List<AudioDevice> { new("", Localization.T("默认摄像头")) };
        // The saved id is added as its own entry and selected, so the setting shows before
        // enumeration finishes.
        if (selected.Length > 0) cameras.Add(new(selected, selected));
        var control = UiKit.Select(panel, Localization.T("视频设备"), cameras, cameras.Last());
        var status = UiKit.Text(Localization.T("正在查找摄像头…"), 12, "#949BA4"); panel.Children.Add(status);
        int generation = _settingsFormGeneration;
        // Lists the cameras through LoadCameraDevicesAsync, which keeps the previous selection by id
        // and keeps a saved camera that is not connected.
        Task RefreshCamerasAsync() => LoadCameraDevicesAsync(control, status, generation);
        UiKit.Button(panel, Localization.T("刷新摄像头"), RefreshCamerasAsync, false).HorizontalAlignment = HorizontalAlignment.Left;
        _ = RefreshCamerasAsync(); return control;
    }
    /// <summary>
    /// Volume slider from 0 to 2 with a live percentage label. For example, 0.75 shows 75% and the
    /// maximum shows 200%.
    /// </summary>
    static System.Windows.Controls.Slider AudioVolume(Panel panel, string label, double value)
    {
        var row = new DockPanel { Margin = new(0, 20, 0, 10) };
        var number = UiKit.Text($"{value * 100:0}%", 12, "#B5BAC1"); DockPanel.SetDock(number, Dock.Right);
        row.Children.Add(number); row.Children.Add(UiKit.Text(label, 14));
        panel.Children.Add(row);
        var slider = new Slider { Minimum = 0, Maximum = 2, Value = value, IsMoveToPointEnabled = true, SmallChange = .01, LargeChange = .1, TickFrequency = .01 };
        slider.ValueChanged += (_, _) => number.Text = $"{slider.Value * 100:0}%";
        panel.Children.Add(slider);
        return slider;
    }
    /// <summary>
    /// Adds the count of due reminders to the bookmark tab text. The count is zero when the server
    /// lacks the reminder feature.
    /// </summary>
    void UpdateBookmarkTabLabel()
    {
        if (_bookmarkTabButton is null) return;
        int due = SupportsServerFeature("bookmarkReminders")
            ? _bookmarks.Reminders.Values.Count(reminder => reminder.Due(StatusNow)) : 0;
        // The last text block is left for the bookmark search's match count.
        if (_bookmarkTabButton.Content is not StackPanel label)
            _bookmarkTabButton.Content = label = new StackPanel { Orientation = Orientation.Horizontal, Children = { new TextBlock(), new TextBlock { Margin = new Thickness(6, 0, 0, 0) } } };
        ((TextBlock)label.Children[0]).Text = due == 0 ? Localization.T("书签") : Localization.F("书签 · {0} 待处理", due);
    }
    /// <summary>
    /// Turns server bookmark rows into message ids and reminder entries, then hands them to the
    /// bookmark state at the given revision.
    /// </summary>
    void ApplyBookmarkRows(JsonArray rows, long revision)
    {
        // Rows without a positive message id are left out of the id list.
        var ids = new JsonArray([.. rows.Select(row => row?["message"]?["id"]?.GetValue<int>() ?? 0)
            .Where(id => id > 0).Select(id => JsonValue.Create(id)!)]);
        // A reminder entry is built for every row, and missing fields are copied as nulls.
        // Reminders are null when the server does not support them.
        var reminders = SupportsServerFeature("bookmarkReminders") ? new JsonArray([.. rows.Select(row => (JsonNode)new JsonObject
        {
            ["messageId"] = row?["message"]?["id"]?.DeepClone(), ["remindAt"] = row?["remindAt"]?.DeepClone(),
            ["remindedAt"] = row?["remindedAt"]?.DeepClone()
        })]) : null;
        // Passing false for refreshInbox keeps applying rows from starting another bookmark-tab
        // reload.
        _bookmarks.Apply(ids, revision, reminders); CheckBookmarkReminders(null, false); }
    /// <summary>
    /// Notifies once for each reminder that has newly come due, keyed by message id and reminder
    /// time.
    /// </summary>
    void CheckBookmarkReminders(long? timestamp = null, bool refreshInbox = true)
    {
        UpdateBookmarkTabLabel();
        if (!SupportsServerFeature("bookmarkReminders")) return;
        var active = _bookmarks.Reminders.Values.Select(r => (r.MessageId, r.RemindAt)).ToHashSet();
        // Keys for reminders that were cleared or rescheduled are dropped. A reminder moved to a
        // new time therefore has a new key and can notify again.
        _notifiedBookmarkReminders.RemoveWhere(key => !active.Contains(key));
        long now = timestamp ?? StatusNow; int due = 0;
        foreach (var reminder in _bookmarks.Reminders.Values)
            if (reminder.Due(now) && _notifiedBookmarkReminders.Add((reminder.MessageId, reminder.RemindAt))) due++;
        if (due == 0) return;
        string message = Localization.F("有 {0} 条消息到提醒时间，请在收件箱的书签页查看。", due);
        Notice(message);
        // The tray notification is skipped in QA mode, when notifications are off, or when your
        // own status is "dnd". The in-window notice is always shown. Clicking the tray
        // notification opens the inbox bookmark tab.
        if (!_qaMode && _settings.Notifications && _users.GetValueOrDefault(_ownId)?["status"]?.GetValue<string>() != "dnd")
            ShowTrayNotification(6000, "Cydario · " + Localization.T("消息提醒"), message, _ => { ShowInboxPanel("bookmarks"); return Task.CompletedTask; });
        if (refreshInbox && _drawerMode == "inbox" && _inboxTab == "bookmarks") RefreshBookmarkListAsync();
    }
    /// <summary>
    /// Sets or clears one message's reminder, either through the server or through a supplied
    /// offline mutation, and applies the returned bookmark state.
    /// </summary>
    async Task SetBookmarkReminderAsync(int messageId, long? remindAt,
        Func<Task<JsonNode>>? offlineMutation = null, Func<bool>? stillCurrent = null)
    {
        // The checks run in order: is the caller still current, is the feature supported, is the
        // time valid, and is there a server connection. A connection is needed only when no
        // offline mutation is given.
        if (stillCurrent?.Invoke() == false) return;
        if (!SupportsServerFeature("bookmarkReminders"))
            throw new InvalidOperationException(Localization.T("当前服务器尚不支持书签提醒。"));
        BookmarkReminder.Validate(remindAt, StatusNow);
        var connection = _server;
        if (offlineMutation == null && connection?.Connected != true)
            throw new InvalidOperationException(Localization.T("尚未连接服务器。"));
        var context = CaptureSurfaceContext(); var state = _bookmarks; var server = _settings.Server;
        bool Current() => context.SameSession(this) && ReferenceEquals(state, _bookmarks) && server == _settings.Server;
        // The busy set is captured by reference. If it is replaced during the save, the final
        // removal goes to the old set and the menu refresh is skipped.
        var busy = _bookmarkBusy;
        // A second save for the same message while one is pending is silently ignored.
        if (!busy.Add(messageId)) return;
        RefreshBookmarkMenu();
        try
        {
            // The gate runs one reminder save at a time across all messages, so revisions are
            // applied in order.
            await _bookmarkSaveGate.WaitAsync();
            try
            {
                if (!Current() || busy != _bookmarkBusy || stillCurrent?.Invoke() == false) return;
                // The revision is read before the mutation and passed with its result, so
                // ApplyBookmarkState can tell whether newer state arrived meanwhile.
                long revision = state.Revision;
                var data = offlineMutation != null ? await offlineMutation()
                    : await connection!.MutateAsync("messages.setBookmarkReminder",
                        new { messageId, remindAt });
                if (!Current()) return;
                // Both arrays must be present. Anything else is treated as unconfirmed and
                // reported as an error.
                if (data?["bookmarkMessageIds"] is not JsonArray || data?["bookmarkReminders"] is not JsonArray)
                    throw new InvalidOperationException(Localization.T("服务器未确认提醒状态，请重试。"));
                ApplyBookmarkState(data, revision);
                Notice(remindAt == null ? Localization.T("提醒已清除，消息仍保留在书签中。") :
                    Localization.T("消息已保存到书签，并设置提醒。"), NoticeKind.Info);
            }
            catch (RpcException ex) when (ex.Code is "NOT_FOUND" or "FORBIDDEN")
            { throw new InvalidOperationException(Localization.T("消息已删除、无权访问，或服务器不支持提醒。请刷新后重试。"), ex); }
            finally { _bookmarkSaveGate.Release(); }
        }
        finally { busy.Remove(messageId); if (busy == _bookmarkBusy) RefreshBookmarkMenu(); }
    }
    /// <summary>
    /// Adds a snooze submenu with fixed delays, a custom time and a clear option to a message's
    /// context menu.
    /// </summary>
    void AddBookmarkReminderMenu(ContextMenu menu, int id, Func<bool>? messageCurrent = null)
    {
        // The state, account generation, channel, surface context and current reminder are
        // captured when the menu is built. Each click re-checks them and does nothing if the menu
        // has gone stale.
        var context = CaptureSurfaceContext(); var state = _bookmarks;
        long account = _cloudAccountGeneration; int channel = _channelId;
        var expected = state.Reminders.GetValueOrDefault(id);
        var reminder = new MenuItem { Header = Localization.T("稍后提醒我"), IsEnabled = SupportsServerFeature("bookmarkReminders") && !_bookmarkBusy.Contains(id) };
        if (!SupportsServerFeature("bookmarkReminders")) reminder.ToolTip = Localization.T("当前服务器尚不支持书签提醒。");
        // Durations are in milliseconds: 600000 is 10 minutes, 3600000 is 1 hour and 86400000 is
        // 24 hours.
        foreach (var (label, duration) in new[] { (Localization.T("10 分钟后"), 600_000L), (Localization.T("1 小时后"), 3_600_000L),
            (Localization.T("24 小时后"), 86_400_000L) })
        {
            var item = new MenuItem { Header = label };
            item.Click += async (_, _) =>
            {
                if (state != _bookmarks || account != _cloudAccountGeneration || !context.IsCurrent()
                    || _bookmarkBusy.Contains(id) || messageCurrent?.Invoke() == false
                    || _bookmarks.Reminders.GetValueOrDefault(id) != expected) return;
                // When the account generation is 0, the server response is built locally with the
                // same two arrays instead of calling the server.
                Func<Task<JsonNode>>? offline = account == 0 ? () =>
                    Task.FromResult<JsonNode>(new JsonObject
                    {
                        ["bookmarkMessageIds"] = new JsonArray([id]),
                        ["bookmarkReminders"] = new JsonArray([(JsonNode)new JsonObject
                        {
                            ["messageId"] = id, ["remindAt"] = StatusNow + duration, ["remindedAt"] = null
                        }])
                    }) : null;
                try { await SetBookmarkReminderAsync(id, StatusNow + duration, offline, messageCurrent); }
                catch (Exception ex) { Notice(UserError.Format(ex), NoticeKind.Error); }
            }; reminder.Items.Add(item);
        }
        // Custom time passes no offline mutation, so SetBookmarkReminderAsync throws when not
        // connected, and that error is shown as a notice.
        var custom = new MenuItem { Header = Localization.T("选择时间…") };
        custom.Click += async (_, _) =>
        {
            if (state != _bookmarks || account != _cloudAccountGeneration || !context.IsCurrent() || _bookmarkBusy.Contains(id)
                || messageCurrent?.Invoke() == false || _bookmarks.Reminders.GetValueOrDefault(id) != expected) return;
            // The prompt is prefilled with the existing reminder in local time, or with one hour
            // from now.
            string current = _bookmarks.Reminders.GetValueOrDefault(id) is { } existing
                ? DateTimeOffset.FromUnixTimeMilliseconds(existing.RemindAt).ToLocalTime().ToString("yyyy-MM-dd HH:mm")
                : DateTimeOffset.Now.AddHours(1).ToString("yyyy-MM-dd HH:mm");
            if (!AskText(Localization.T("提醒时间"), Localization.T("输入本地时间，格式：2026-04-20 18:30"), current, out string value)) return;
            try
            {
                // The first format accepts unpadded month and day with a two-digit hour. The
                // second uses the slash date separator and allows a one-digit hour.
                if (!DateTime.TryParseExact(value.Trim(), ["yyyy-M-d HH:mm", "yyyy/M/d H:mm"], null,
                    System.Globalization.DateTimeStyles.None, out var local)) throw new InvalidOperationException(Localization.T("时间格式无效。"));
                // The parsed time has an unspecified kind, so DateTimeOffset applies the local
                // offset before the past-time check.
                DateTimeOffset parsed = new(local); if (parsed <= DateTimeOffset.Now) throw new InvalidOperationException(Localization.T("请输入晚于当前的时间。"));
                await SetBookmarkReminderAsync(id, parsed.ToUnixTimeMilliseconds(), null, messageCurrent);
            }
            catch (Exception ex) { Notice(UserError.Format(ex), NoticeKind.Error); }
        }; reminder.Items.Add(custom);
        // The clear option appears only when the message already has a reminder.
        if (_bookmarks.Reminders.ContainsKey(id))
        {
            reminder.Items.Add(new Separator()); var clear = new MenuItem { Header = Localization.T("取消提醒") };
            clear.Click += async (_, _) =>
            {
                if (state != _bookmarks || account != _cloudAccountGeneration || !context.IsCurrent() || _bookmarkBusy.Contains(id)
                    || messageCurrent?.Invoke() == false || _bookmarks.Reminders.GetValueOrDefault(id) != expected) return;
                Func<Task<JsonNode>>? offline = account == 0 ? () =>
                    Task.FromResult<JsonNode>(new JsonObject
                    {
                        ["bookmarkMessageIds"] = new JsonArray([id]), ["bookmarkReminders"] = new JsonArray()
                    }) : null;
                try { await SetBookmarkReminderAsync(id, null, offline, messageCurrent); } catch (Exception ex) { Notice(UserError.Format(ex), NoticeKind.Error); }
            }; reminder.Items.Add(clear);
        }
        menu.Items.Add(reminder);
    }
    /// <summary>
    /// Adds the reminder status line and action buttons under a bookmark card when the server
    /// supports reminders.
    /// </summary>
    void AddBookmarkReminderControls(StackPanel card, int id)
    {
        if (!SupportsServerFeature("bookmarkReminders")) return;
        var reminder = _bookmarks.Reminders.GetValueOrDefault(id);
        var context = CaptureSurfaceContext(); var state = _bookmarks;
        long account = _cloudAccountGeneration;
        if (reminder != null) card.Children.Add(UiKit.Text(reminder.Due(StatusNow) ? Localization.T("提醒已到期 · 待处理") :
            Localization.T("提醒时间：") + DateTimeOffset.FromUnixTimeMilliseconds(reminder.RemindAt).ToLocalTime().ToString("g"), 12));
        var actions = new WrapPanel { Margin = new(0, 4, 0, 3) }; card.Children.Add(actions);
        // Saves through SetBookmarkReminderAsync after the same staleness check. No call here
        // passes an offline mutation, so while disconnected this returns without doing anything.
        async Task SetAsync(long? value, Func<Task<JsonNode>>? offline = null)
        {
            if (state != _bookmarks || account != _cloudAccountGeneration || !context.IsCurrent()
                    || _bookmarks.Reminders.GetValueOrDefault(id) != reminder)
                    return;
            var connection = _server;
            if (offline == null && connection?.Connected != true) return;
            await SetBookmarkReminderAsync(id, value, offline);
        }
        // Formats a stored millisecond timestamp as local time, used to prefill the change-time
        // prompt.
        static string LocalText(long timestamp) => DateTimeOffset.FromUnixTimeMilliseconds(timestamp).ToLocalTime().ToString("yyyy-MM-dd HH:mm");
        // Without a reminder, only a set-reminder button is offered, prefilled with one hour from
        // now.
        if (reminder == null)
        {
            UiKit.Button(actions, Localization.T("设置提醒"), async () =>
            {
                if (state != _bookmarks || account != _cloudAccountGeneration || !context.IsCurrent()
                    || _bookmarks.Reminders.GetValueOrDefault(id) != reminder)
                    return;
                if (!AskText(Localization.T("提醒时间"), Localization.T("输入本地时间，格式：2026-04-20 18:30"), DateTimeOffset.Now.AddHours(1).ToString("yyyy-MM-dd HH:mm"), out string value)) return;
                if (!DateTime.TryParseExact(value.Trim(), ["yyyy-M-d HH:mm", "yyyy/M/d H:mm"], null,
                    System.Globalization.DateTimeStyles.None, out var local))
                { Notice(Localization.T("时间格式无效。"), NoticeKind.Error); return; }
                DateTimeOffset parsed = new(local);
                if (parsed <= DateTimeOffset.Now) { Notice(Localization.T("请输入晚于当前的时间。"), NoticeKind.Error); return; }
                await SetAsync(parsed.ToUnixTimeMilliseconds());
            }, false);
            return;
        }
        // For a due reminder, the first button reads as marking it handled, but both labels clear
        // the reminder.
        UiKit.Button(actions, reminder.Due(StatusNow) ? Localization.T("已处理") : Localization.T("取消提醒"), () => SetAsync(null), false);
        // Snooze sets the reminder 600000 ms, 10 minutes, after StatusNow, the same clock that Due
        // and Validate use.
        UiKit.Button(actions, Localization.T("10 分钟后再提醒"), () => SetAsync(StatusNow + 600_000), false);
        UiKit.Button(actions, Localization.T("更改时间"), async () =>
        {
            if (state != _bookmarks || account != _cloudAccountGeneration || !context.IsCurrent()
                    || _bookmarks.Reminders.GetValueOrDefault(id) != reminder)
                    return;
            if (!AskText(Localization.T("提醒时间"), Localization.T("输入本地时间，格式：2026-04-20 18:30"), LocalText(reminder.RemindAt), out string value)) return;
            if (!DateTime.TryParseExact(value.Trim(), ["yyyy-M-d HH:mm", "yyyy/M/d H:mm"], null,
                System.Globalization.DateTimeStyles.None, out var local))
            { Notice(Localization.T("时间格式无效。"), NoticeKind.Error); return; }
            DateTimeOffset parsed = new(local);
            if (parsed <= DateTimeOffset.Now) { Notice(Localization.T("请输入晚于当前的时间。"), NoticeKind.Error); return; }
            await SetAsync(parsed.ToUnixTimeMilliseconds());
        }, false);
    }
}
