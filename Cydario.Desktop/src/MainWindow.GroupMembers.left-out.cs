// Left out of the build (see the README): copies of MainWindow members from MainWindow.GroupMembers.cs
// that another file builds. Kept here unchanged so that no line of the first commit is lost.

namespace Cydario.Desktop;

public partial class MainWindow
{
    private string ConversationName(JsonNode? row)
        => Json.Str(row?["kind"], "") == "group"
            ? Json.Str(row?["name"], "")
            : UserName(Json.Int(row?["userId"]));
    private void ShowCreateGroup()
    {
        if (_server is not { } connection) return;
        var panel = OpenModal(Localization.T("新建群组私信"), 480);
        TextBox name = UiKit.Input(panel, Localization.T("群组名称"), "", 100);
        panel.Children.Add(UiKit.Text(Localization.T("选择 2 至 9 位好友，包含自己最多 10 人。"), 12, "#F2F3F5"));
        var list = new ListBox { SelectionMode = SelectionMode.Multiple, MaxHeight = 320, DisplayMemberPath = nameof(SocialPerson.Name),
            ItemsSource = _relationships.Where(pair => pair.Value == "friend").Select(pair => new SocialPerson(pair.Key, RelationshipText(pair.Value))).OrderBy(person => person.Name).ToArray() };
        panel.Children.Add(list);
        UiKit.Button(panel, Localization.T("创建群组"), async () =>
        {
            var ids = list.SelectedItems.Cast<SocialPerson>().Select(item => item.Id).ToArray();
            // Two to nine selected friends plus the creator gives a group of three to ten,
            // matching the limit shown in the hint text.
            if (ids.Length is < 2 or > 9) { Notice(Localization.T("请选择 2 至 9 位好友。")); return; }
            var result = await connection.QueryAsync("dms.createGroup", new { name = name.Text.Trim(), userIds = ids });
            // The connection captured before the await is compared with the live one; if the
            // server changed meanwhile, the result belongs to a stale session and the dialog must
            // not be touched.
            if (!ReferenceEquals(_server, connection)) return;
            _dialog?.Close();
            await RefreshAsync();
            if (result?["channelId"] is not null) await NavigateToMessageAsync(Json.Int(result["channelId"]));
            Notice(Localization.T("群组已创建。"));
        }, true);
    }
    private void Language_Click(object sender, RoutedEventArgs e) => RenderLanguageSettings(OpenModal(Localization.T("语言 / Language"), 520));
    private void RenderLanguageSettings(Panel panel)
    {
        UiKit.Heading(panel, Localization.T("语言"), Localization.T("默认跟随 Windows 显示语言。中文系统使用中文，其他系统使用英文。"));
        LanguageOption[] options = [new("system", Localization.T("跟随系统 / System")), new("zh", Localization.T("中文")), new("en", "English")];
        var language = UiKit.Select(panel, Localization.T("显示语言"), options, options.FirstOrDefault(o => o.Id == _settings.Language) ?? options[0]);
        LanguageOption[] targets = [new("zh-Hans", Localization.T("简体中文")), new("en", Localization.T("英语"))];
        // First throws if the stored target is neither "zh-Hans" nor "en"; the display language
        // list instead falls back to the system option.
        var translation = UiKit.Select(panel, Localization.T("翻译目标语言"), targets, targets.First(o => o.Id == _settings.GetTranslationTarget()));
        panel.Children.Add(UiKit.Text(Localization.T("翻译语言与界面语言独立，也可以在每条消息旁切换。"), 12, "#B5BAC1"));
        // The translation target applies at once on selection, unlike the display language, which
        // waits for a save.
        translation.SelectionChanged += (_, _) => { if (translation.SelectedItem is LanguageOption option) SetTranslationTarget(option.Id); };
        panel.Children.Add(UiKit.Text(Localization.T("保存后重启应用生效。语音连接会断开，聊天草稿会保留。"), 12, "#B5BAC1"));
        UiKit.Button(panel, Localization.T("保存语言设置"), () =>
        {
            _settings.Language = ((LanguageOption)language.SelectedItem).Id;
            _settings.Save(); Notice(Localization.T("语言已保存，下次启动时生效。")); return Task.CompletedTask;
        }, true);
        UiKit.Button(panel, Localization.T("保存并重启"), () =>
        {
            // The draft is remembered before saving so the restarted process can restore it.
            _settings.Language = ((LanguageOption)language.SelectedItem).Id; RememberComposerDraft(); _settings.Save();
            // The new instance receives this process id so it can wait for the current one to exit
            // before starting.
            _ = Process.Start(new ProcessStartInfo(Environment.ProcessPath!)
            { UseShellExecute = false, ArgumentList = { "--wait-pid", Environment.ProcessId.ToString() } });
            // _exit is set before Close so the close path treats this as a real exit.
            _exit = true; Close(); return Task.CompletedTask;
        }).Tag = "settings-independent";
    }
    private void InitializeMainShell()
    {
        // A one-time layout migration: the old default sidebar width of 248 becomes 300, and any
        // other width the user chose is kept.
        if (_settings.DesktopLayoutRevision < 3)
        {
            if (_settings.SidebarWidth == 248) _settings.SidebarWidth = 300;
            _settings.DesktopLayoutRevision = 3; _settings.Save();
            SidebarColumn.Width = new GridLength(_settings.SidebarWidth);
        }
        // The member card is positioned against the window, so it is closed whenever the window
        // moves, resizes or loses focus.
        SizeChanged += (_, _) => { CloseMemberCard(false); UpdateMainShell(); };
        LocationChanged += (_, _) => CloseMemberCard(false);
        Deactivated += (_, _) => CloseMemberCard(false);
        UpdateMainShell();
    }
    private void UpdateMainShell()
    {
        HistoryBack.IsEnabled = _channelHistory.Previous is not null;
        HistoryForward.IsEnabled = _channelHistory.Next is not null;
        WindowContext.Text = Workspace.Visibility != Visibility.Visible ? "Cydario" :
            IsFriends ? Localization.T("好友") :
            IsHome ? _vm.ChannelName : _vm.CommunityName;
        HomeNavigation.Background = UiKit.Brush(IsHome ? "#5865F2" : "#35373C");
        HomeNavigation.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty,
            IsHome ? "OnAccentBrush" : "MutedBrush");
        // At home, the members button only appears when the current conversation is a group.
        HeaderMembersButton.Visibility = IsHome && GroupConversation(_channelId) is null
            ? Visibility.Collapsed : Visibility.Visible;
        // The topic is hidden when the channel heading is 680 pixels wide or less.
        HeaderTopic.Visibility = ChannelHeading.ActualWidth > 680 ? Visibility.Visible : Visibility.Collapsed;
        UpdateFriendActivities();
    }
    private async void HistoryBack_Click(object sender, RoutedEventArgs e) => await Safe(() => NavigateHistoryAsync(false));
    private async void HistoryForward_Click(object sender, RoutedEventArgs e) => await Safe(() => NavigateHistoryAsync(true));
    private void QuickAudioDevice_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag decides whether this menu edits the input or the output device.
        bool input = (sender as FrameworkElement)?.Tag as string == "input";
        var selected = input ? _settings.InputDevice : _settings.OutputDevice;
        var menu = new ContextMenu();
        menu.Items.Add(new MenuItem { Header = input ? Localization.T("输入设备") : Localization.T("输出设备"), IsEnabled = false });
        foreach (var device in SafeAudioDevices(input, selected))
        {
            // A null saved device is compared as an empty id, so the entry with an empty id shows
            // as checked.
            var item = new MenuItem { Header = device.Name, IsCheckable = true, IsChecked = device.Id == (selected ?? "") };
            item.Click += (_, _) =>
            {
                if (input) _settings.InputDevice = device.Id; else _settings.OutputDevice = device.Id;
                _settings.Save();
                // A running voice session keeps its devices; the change only takes effect on the
                // next join.
                if (_voice is not null) Notice(Localization.T("设备已保存，将在下次加入语音时使用。"));
            };
            menu.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        AddMenu(menu, Localization.T("语音与视频设置"), () => ShowSettings(Localization.T("语音与视频")));
        menu.PlacementTarget = sender as UIElement;
        menu.IsOpen = true;
    }
    private void UpdateFriendActivities()
    {
        if (_friendsContent is null || _activityPanel is null || _activityBody is null) return;
        // The activity column shows only when the area beside the sidebar, less 76 pixels, exceeds
        // 940, and never on the add-friend tab.
        bool show = ActualWidth - SidebarColumn.ActualWidth - 76 > 940 && _friendTab != Localization.T("添加好友");
        _activityPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        _friendsContent.ColumnDefinitions[1].Width = new GridLength(show ? 280 : 0);
        _activityBody.Children.Clear();
        _activityBody.Children.Add(UiKit.Text(Localization.T("当前活动"), 18, "#F2F3F5", true));
        int count = 0;
        foreach (var (channelId, roster) in _voiceUsers)
        {
            // Roster keys are strings; keys that do not parse as user ids are skipped, and only
            // friends are listed.
            int[] friends = roster
                .Where(pair => int.TryParse(pair.Key, out int id) && _relationships.GetValueOrDefault(id) == "friend")
                .Select(pair => int.Parse(pair.Key)).ToArray();
            // Voice in direct messages or in channels not in the known list is not shown.
            if (friends.Length == 0 || _allChannels.FirstOrDefault(c => Json.Int(c["id"]) == channelId && !Json.Bool(c["isDm"])) is not { } channel) continue;
            count++;
            var card = new StackPanel();
            card.Children.Add(UiKit.Text(string.Join("、", friends.Select(UserName)), 14, "#F2F3F5", true));
            card.Children.Add(UiKit.Text(Localization.T("正在语音聊天"), 12, "#949BA4"));
            UiKit.Button(card, "◖  " + Json.Str(channel["name"]), () => NavigateToMessageAsync(channelId), false);
            _activityBody.Children.Add(UiKit.Card(card));
        }
        if (count == 0)
        {
            var empty = new StackPanel { Margin = new Thickness(0, 18, 0, 0) };
            empty.Children.Add(UiKit.Text(Localization.T("现在还很安静…"), 14, "#F2F3F5", true));
            var desc = UiKit.Text(Localization.T("好友在你可访问的频道中加入语音后，活动会显示在这里。"), 12, "#949BA4"); desc.Margin = new Thickness(0, 8, 0, 0);
            empty.Children.Add(desc);
            _activityBody.Children.Add(UiKit.Card(empty));
        }
    }
    // ---------- 远程控制 ----------
    private bool RemoteInputFocused => VideoImage.IsKeyboardFocusWithin || RemoteImeInput.IsKeyboardFocusWithin;
    private void AttachRemoteControl(VoiceSession session)
    {
        // Only one coordinator exists at a time, and attaching needs a live server connection.
        if (_remote is not null || _server is null) return;
        _remote = new ControlCoordinator(
            new RegionalControlTransport(new ServerControlTransport(_server)),
            _ownId.ToString(), ControlSessions.CreateAudit(),
            new LocalInputArbiterOptions())
            {
                DryRun = _settings.UseRemoteControlSimulation,
                HostInputGuard = SharedControlRegionIsCurrent,
                WorkerLogPath = _settings.UseRemoteControlSimulation
                    ? Path.Combine(Settings.DataDirectory, "control-worker.jsonl") : null      // 仅演练排查用
            };
        _remote.Requested += request => Ui(() => _ = HandleRemoteRequestAsync(request));
        _remote.Granted += grant => Ui(() =>
        {
            Notice(Localization.T("已获得对方屏幕的控制权。") +
                (_settings.UseRemoteControlSimulation ? Localization.T("（当前为演练模式，不会真正注入输入）") : ""));
            RefreshRemoteUi();
            if (_remote?.IsControlling == true) RemoteImeInput.Focus();
        });
        _remote.HostClosed += reason => Ui(() => { if (reason != ControlRevokeReason.UserRevoked) Notice(Localization.T("远程控制已结束：") + RemoteReason(reason)); RefreshRemoteUi(); });
        _remote.ViewerClosed += reason => Ui(() => { Notice(Localization.T("控制已结束：") + RemoteReason(reason)); RefreshRemoteUi(); });
        _remote.InputRecoveryFailed += () => Ui(() => Notice(Localization.T("无法确认键鼠已释放，远程控制已禁用。请在本机检查按键状态后重启客户端。")));
        _remote.LocalInputRevoked += reason => Ui(() => Notice(reason == LocalInputRevokeReason.DangerousShortcut
            ? Localization.T("检测到危险按键，已收回控制。") : Localization.T("本机连续被操作，已收回控制。")));
        _remote.LocalShortcutPressed += shortcut => Ui(() =>
        {
            // The local shortcut only stops viewing when this client is actually controlling.
            Safe(() => _remote is { IsControlling: true }
                ? _remote.StopViewingAsync(ControlRevokeReason.ViewerEnded) : Task.CompletedTask, false);
        });
        VideoImage.PreviewMouseMove += RemoteMouseMove;
        VideoImage.PreviewMouseDown += RemoteMouseDown;
        VideoImage.PreviewMouseUp += RemoteMouseUp;
        VideoImage.PreviewMouseWheel += RemoteMouseWheel;
        PreviewKeyDown += RemoteKeyDown; PreviewKeyUp += RemoteKeyUp;
        TextCompositionManager.AddPreviewTextInputStartHandler(RemoteImeInput, RemoteCompositionStarted);
        TextCompositionManager.AddPreviewTextInputHandler(RemoteImeInput, RemoteTextCommitted);
        VideoImage.LostKeyboardFocus += RemoteKeyboardFocusLost;
        RemoteImeInput.LostKeyboardFocus += RemoteKeyboardFocusLost;
        VideoImage.LostMouseCapture += RemoteMouseCaptureLost;
        Deactivated += RemoteWindowDeactivated;
        // The handler captures this coordinator so sharing events from a detached session cannot
        // act on a newer one.
        var remote = _remote;
        _remoteVoiceSession = session;
        _remoteSharingChanged = sharing => Ui(() =>
        {
            if (ReferenceEquals(_remote, remote)) _ = Safe(() => SyncRemoteHostingAsync(sharing));
        });
        session.SharingChanged += _remoteSharingChanged;
        _ = Safe(() => SyncRemoteHostingAsync(session.IsSharing));
    }
    private void DetachRemoteControl()
    {
        VideoImage.PreviewMouseMove -= RemoteMouseMove; VideoImage.PreviewMouseDown -= RemoteMouseDown;
        VideoImage.PreviewMouseUp -= RemoteMouseUp; VideoImage.PreviewMouseWheel -= RemoteMouseWheel;
        PreviewKeyDown -= RemoteKeyDown; PreviewKeyUp -= RemoteKeyUp;
        TextCompositionManager.RemovePreviewTextInputStartHandler(RemoteImeInput, RemoteCompositionStarted);
        TextCompositionManager.RemovePreviewTextInputHandler(RemoteImeInput, RemoteTextCommitted);
        VideoImage.LostKeyboardFocus -= RemoteKeyboardFocusLost;
        RemoteImeInput.LostKeyboardFocus -= RemoteKeyboardFocusLost;
        VideoImage.LostMouseCapture -= RemoteMouseCaptureLost;
        Deactivated -= RemoteWindowDeactivated;
        ReleaseRemoteCapture();
        // The same delegate instance that was added must be removed, which is why it is stored in
        // a field.
        if (_remoteVoiceSession is not null) _remoteVoiceSession.SharingChanged -= _remoteSharingChanged!;
        _remoteVoiceSession = null;
        _remoteSharingChanged = null;
        _sharedControlRegion = null;
        // The field is cleared before drivers stop and disposal starts, so handlers that check
        // _remote see no coordinator.
        var remote = _remote; _remote = null;
        StopRemoteDrivers();
        HideRemoteBanner();
        UnregisterReclaimHotkey();
        // Disposal is not awaited, so detaching never blocks the UI thread.
        if (remote is not null) _ = remote.DisposeAsync().AsTask();
        Ui(RefreshRemoteUi);
    }
    private async Task SyncRemoteHostingAsync(bool sharing)
    {
        var remote = _remote; if (remote is null) return;
        if (sharing) await remote.StartHostingAsync();
        else
        {
            // Shared region and source are cleared before hosting stops, so the host input guard
            // stops matching at once.
            _sharedControlRegion = null;
            _sharedSource = null;
            await remote.StopHostingAsync(ControlRevokeReason.VoiceEnded);
        }
        // The coordinator may have been detached or replaced while hosting started or stopped;
        // then geometry is not published.
        if (!ReferenceEquals(_remote, remote)) return;
        if (sharing) await PublishSharedGeometryAsync();
        RefreshRemoteUi();
    }

    // MainWindow.GroupMembers.cs's ShowGroupMembersAsync as the first commit wrote it, over other procedure
    // names (dms.transferGroupOwner, dms.addGroupMember) and a _dialog/RefreshAsync no file holds; the built
    // one runs the GroupEditing handlers of MainWindow.GroupConversations.cs.
    private async Task ShowGroupMembersAsync(int channelId)
    {
        if (_server is not { } connection) return;
        JsonNode? state = await connection.QueryAsync("dms.groupState", new { channelId });
        // A reply that arrives after a reconnect is dropped, and a null state means there is
        // nothing to show.
        if (!ReferenceEquals(_server, connection) || state is null) return;
        var panel = OpenModal(Localization.T("群组成员"), 540);
        // Every mutation sends this revision back, so the request is tied to the group state this
        // dialog was built from.
        int revision = Json.Int(state["revision"]);
        bool owner = Json.Int(state["ownerId"]) == _ownId;
        int[] members = Json.Arr(state["memberIds"]).Select(item => Json.Int(item)).ToArray();
        TextBox name = UiKit.Input(panel, Localization.T("群组名称"), Json.Str(state["name"]), 100);
        // Only the owner can edit the name; others see it read-only and get no save button.
        name.IsReadOnly = !owner;
        if (owner) UiKit.Button(panel, Localization.T("保存群组名称"), async () =>
        {
            await connection.QueryAsync("dms.renameGroup", new { channelId, revision, name = name.Text.Trim() });
            // The dialog is closed and rebuilt so the new revision and name are shown.
            _dialog?.Close(); await RefreshAsync(); await ShowGroupMembersAsync(channelId);
        }, true);
        foreach (int id in members)
        {
            var row = new StackPanel(); panel.Children.Add(UiKit.Card(row));
            UiKit.Button(row, UserName(id) + (id == Json.Int(state["ownerId"]) ? " · " + Localization.T("群主") : ""), () => Task.CompletedTask, false);
            // The owner gets transfer and remove actions for every member except themselves.
            if (owner && id != _ownId)
            {
                UiKit.Button(row, Localization.T("转交群主"), async () =>
                {
                    await connection.QueryAsync("dms.transferGroupOwner", new { channelId, revision, toUserId = id }); _dialog?.Close(); await RefreshAsync();
                });
                UiKit.Button(row, Localization.T("移除成员"), async () =>
                {
                    await connection.QueryAsync("dms.removeGroupMember", new { channelId, revision, userId = id }); _dialog?.Close(); await RefreshAsync();
                });
            }
        }
        // A group of ten is full, so the invite list is only offered below that size.
        if (members.Length < 10)
        {
            // Candidates are friends not already in the group.
            var candidates = _relationships.Where(pair => pair.Value == "friend" && !members.Contains(pair.Key)).Select(pair => new SocialPerson(pair.Key, RelationshipText(pair.Value))).ToArray();
            var list = new ListBox { MaxHeight = 150, DisplayMemberPath = nameof(SocialPerson.Name), ItemsSource = candidates };
            panel.Children.Add(list);
            UiKit.Button(panel, Localization.T("邀请好友"), async () =>
            {
                if (list.SelectedItem is not SocialPerson selected) return;
                await connection.QueryAsync("dms.addGroupMember", new { channelId, revision, userId = selected.Id });
                _dialog?.Close(); await RefreshAsync(); await ShowGroupMembersAsync(channelId);
            });
        }
        UiKit.Button(panel, Localization.T("离开群组"), async () =>
        {
            // Navigation away from the channel happens before the refresh, so the view is not left
            // on a group the user just left.
            await connection.QueryAsync("dms.leaveGroup", new { channelId, revision }); await NavigateHomeAsync(); _dialog?.Close(); await RefreshAsync();
        });
    }
}
