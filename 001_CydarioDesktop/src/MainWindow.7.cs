/*
 * Drives the friends page, the new-direct-message dialog, the relationship context menus,
 * notification sounds, sync-event bookkeeping and video watch statistics. Friend rows are rebuilt
 * from `_relationships` on each render and filtered by the selected tab and the search text.
 * Relationship changes and direct-message opens capture the surface context, account generation
 * and server before they await anything. They check those captured values again afterwards, so
 * results that arrive after a sign-out, a server switch or a closed modal are dropped. Sounds are
 * throttled per tone and capped in concurrency, and watch counters reset whenever the watched
 * stream identity changes.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Threading;
using XamlAnimatedGif;
using Microsoft.Web.WebView2.Core;
using Cydario.Core;
using Cydario.Core.Media;
using HtmlAgilityPack;
using static Cydario.Core.Localization;
using Wpf = System.Windows.Controls;
using DrawColor = System.Drawing.Color;
using DrawPoint = System.Drawing.Point;
using DrawSize = System.Drawing.Size;

namespace Cydario.Desktop;

public partial class MainWindow
{
    void RefreshFriendRows()
    {
        // Before the social page has been set up, or while the list control is missing, there is
        // nothing to bind, so the method returns without touching any state.
        if (!_socialInitialized || _friendList is null) return;
        // The row-currency delegate is replaced on every rebuild, so a "message" click in
        // SocialAction_Click can tell whether its row belongs to the current session.
        _friendRowsCurrent = DirectRowsSessionCurrent();
        var query = _friendSearch.Text.Trim();
        // The tab picks the predicate. Online needs both Friend and Online, and a tab label
        // matching none of the branches yields no rows. An empty query matches everyone, because
        // Contains("") is true. The "#id" match is ordinal and partial: "#12" matches users 12 and
        // 123.
        var rows = _relationships.Select(p => SocialUser(p.Key, p.Value)).Where(r => _friendTab == T("在线") ? r.Friend && r.Online : _friendTab == T("全部") ? r.Friend : _friendTab == T("待处理") ? r.Pending : _friendTab == T("已屏蔽") && r.Blocked).Where(r => r.Name.Contains(query, StringComparison.OrdinalIgnoreCase) || ("#" + r.UserId).Contains(query)).OrderBy(r => r.Name).ToArray();
        _friendList.ItemsSource = rows;
        _friendCount.Text = $"{_friendTab} — {rows.Length}";
        // Unavailability takes priority over everything else. Next, any non-empty query shows the
        // no-match text instead of the tab-specific hint.
        _friendEmpty.Text = _socialAvailable ? query.Length > 0 ? T("没有找到匹配的好友。") : _friendTab == T("在线") ? T("现在还没有好友在线。") : _friendTab == T("全部") ? T("还没有好友，点击“添加好友”开始吧。") : _friendTab == T("待处理") ? T("目前没有待处理的好友申请。") : T("你还没有屏蔽任何人。") : T("好友服务暂时不可用，请稍后重试。");
        _friendEmpty.Visibility = rows.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The badge counts every incoming and outgoing relationship, ignoring the search filter,
        // so typing in the search box never changes the pending tab label.
        var pending = _relationships.Count(p => p.Value is "incoming" or "outgoing");
        _friendTabs[T("待处理")].Content = pending > 0 ? F("待处理  {0}", pending) : T("待处理");
    }

    /// <summary>
    /// Switches between the add-friend form and the results list, recolours the tab buttons, then
    /// rebuilds the rows and the activity panel.
    /// </summary>
    void RenderFriends()
    {
        if (!_socialInitialized) return;
        _friendAdd.Visibility = _friendTab == T("添加好友") ? Visibility.Visible : Visibility.Collapsed;
        _friendResults.Visibility = _friendTab == T("添加好友") ? Visibility.Collapsed : Visibility.Visible;
        foreach (var (tab, button) in _friendTabs)
        {
            button.Background = UiKit.Brush(tab == _friendTab ? "#404249" : "Transparent");
            // The add-friend tab keeps its own brush even when it is selected, because this
            // overrides the assignment above.
            if (tab == T("添加好友")) button.Background = UiKit.Brush("#5865F2");
        }
        _socialStatus.Text = _socialAvailable ? "" : T("好友服务暂时不可用，请稍后重试。");
        RefreshFriendRows();
        UpdateFriendActivities();
    }

    /// <summary>
    /// `home` swaps the server sidebar for the direct sidebar, and `friends` additionally shows the
    /// friends panel and collapses the channel heading row.
    /// </summary>
    void SetHomeShell(bool home, bool friends = false)
    {
        // The discussion sidebar is reset only when a community is still attached to it.
        if (home && _discussionSidebarCommunity != 0) ResetDiscussionSidebar();
        CloseMemberCard(false);
        if (_friendsNavigation is not null) _friendsNavigation.Background = friends ? UiKit.Brush("#404249") : Brushes.Transparent;
        ServerSidebarHeader.Visibility = home ? Visibility.Collapsed : Visibility.Visible;
        DirectSidebar.Visibility = home ? Visibility.Visible : Visibility.Collapsed;
        ChannelTreeScroll.Visibility = home ? Visibility.Collapsed : Visibility.Visible;
        ChannelList.Visibility = home ? Visibility.Collapsed : Visibility.Visible;
        FriendsPanel.Visibility = friends ? Visibility.Visible : Visibility.Collapsed;
        // The heading row is 0 high on the friends page and 48 everywhere else.
        ChannelHeadingRow.Height = new GridLength(friends ? 0 : 48);
        ChannelHeading.Visibility = friends ? Visibility.Collapsed : Visibility.Visible;
        // The member rail appears only outside home and only when the user prefers it.
        ApplyMemberRail(!home && MemberRailPreference);
        UpdateMainShell();
    }

    /// <summary>
    /// Both generation counters are bumped before anything awaits, so in-flight channel loads and
    /// social navigations started earlier see a changed generation. The viewport and the draft are
    /// saved before `_communityId` and `_channelId` are zeroed.
    /// </summary>
    async Task ShowFriendsAsync()
    {
        CancelNativeEventForNavigation();
        _socialNavigationGeneration++;
        RememberMessageViewport();
        CancelMessageViewportRestore();
        _loadGeneration++;
        _olderMessagePage = null;
        RememberComposerDraft();
        _communityId = _channelId = 0;
        CommunityList.SelectedItem = null;
        _settings.LastWorkspace = "home";
        _settings.Save();
        // During history replay no new visit is recorded, so stepping back does not push a
        // duplicate entry.
        if (!_replayingHistory) _channelHistory.Visit(0);
        PopulateDirectChannels();
        _vm.Messages.Clear();
        RestoreComposerDraft(new ComposerDraft());
        HomePanel.Visibility = ChannelContent.Visibility = Visibility.Collapsed;
        CloseDrawer();
        CloseModal();
        SetHomeShell(true, true);
        // The page is rendered once from the cached relationships so it appears immediately. It is
        // rendered again after the refresh completes.
        RenderFriends();
        await RefreshSocialAsync();
        RenderFriends();
    }

    /// <summary>
    /// `view` drives the dialog. 0 is searching, 1 is opening, 2 is a failed open, 3 is a user
    /// missing after a refresh, 4 is an open without an entry, and 5 is a terminal entry. Every
    /// render and every post-await step compares the captured modal version, account generation and
    /// server against the live ones.
    /// </summary>
    void ShowNewDirectMessage(DirectConversationApi? api = null)
    {
        api ??= DirectConversations();
        var panel = OpenModal(T("新建私信"), 460, false);
        var context = CaptureSurfaceContext();
        var account = _cloudAccountGeneration;
        var server = _settings.Server;
        var modal = _modalOpenVersion;
        var retired = false;
        var view = 0;
        SocialPerson? owner = null;
        var input = UiKit.Input(panel, T("搜索用户"), "", 100, false);
        var list = new ListBox { MaxHeight = 320, DisplayMemberPath = "Name" };
        panel.Children.Add(list);
        var empty = UiKit.Text(T("没有匹配的用户。"), 13, "#F2F3F5", false);
        panel.Children.Add(empty);
        Button? launch = null;

        void Render()
        {
            // If any captured identity no longer matches, the dialog is retired for good instead
            // of showing another account's data.
            var current = modal == _modalOpenVersion && account == _cloudAccountGeneration && server.Equals(_settings.Server);
            // A stale surface context or a different voice session skips the render silently and
            // leaves the dialog unretired.
            if (retired || context.Invalidated || !ReferenceEquals(context.Session?.Voice, _voice) || !context.IsCurrent()) return;
            if (!current)
            {
                // Retirement is one-way. Every later Render returns at the first guard.
                retired = true;
                input.IsEnabled = false;
                list.IsEnabled = false;
                if (launch is not null) launch.IsEnabled = false;
                empty.Text = T("登录账号已更改，请关闭后重试。");
                return;
            }
            if (view == 0)
            {
                input.IsEnabled = list.IsEnabled = true;
                if (launch is not null) launch.IsEnabled = false;
                var query = input.Text.Trim();
                var keyword = query.ToLowerInvariant();
                // Only friends and blocked users are offered. The name is lowercased to match the
                // keyword, and the "#id" string has only digits, so lowercasing the keyword does
                // not affect it.
                var rows = _relationships.Where(p => p.Value is "friend" or "blocked").Select(p => SocialUser(p.Key, p.Value))
                    .Where(r => query.Length == 0 || r.Name.ToLowerInvariant().Contains(keyword) || ("#" + r.UserId).Contains(keyword))
                    .OrderBy(r => r.Name).ToArray();
                list.ItemsSource = rows;
                empty.Text = rows.Length == 0 ? T("没有匹配的用户。") : "";
                return;
            }
            // Outside the search view, input and list stay usable only while opening. Views 2 and
            // 4 show the target as the single list row.
            input.IsEnabled = list.IsEnabled = view == 1;
            if (launch is not null) launch.IsEnabled = view is 1 or 3;
            list.ItemsSource = view is 2 or 4 ? new[] { owner } : null;
            empty.Text = view switch { 1 => T("正在打开私信…"), 2 => SocialDisplayName(owner, T("在线用户")), _ => T("发送尚未确认，稍后会自动核对。") };
        }

        async Task LaunchSelectedAsync()
        {
            // Without a selected person, the click does nothing and the view stays 0.
            var target = list.SelectedItem as SocialPerson;
            if (target is null) return;
            // The opening state is shown before the first await, so the user sees progress while
            // `dm.open` runs.
            view = 1; Render();
            SocialPersonEntry? entry = null;
            try
            {
                var conversation = await MutateDirectAsync(api, "dm.open", new { userId = target.UserId });
                // The entry is stamped with the current UTC time and expires
                // RestEnvelopeExpirySeconds later, for example 30 seconds later if the constant is
                // 30.
                entry = await api.UpsertFromOpenAsync(account, _settings.Server, _ownId, DateTime.UtcNow, DateTime.UtcNow.AddSeconds(RestEnvelopeExpirySeconds), _sentToken, conversation);
                // Re-checked after both awaits. If the modal was closed or the account or server
                // changed meanwhile, the result is dropped without touching the UI.
                if (context.Invalidated || modal != _modalOpenVersion || account != _cloudAccountGeneration || !_settings.Server.Equals(server)) return;
                // A null entry means the open is not confirmed, so view 4 keeps the target listed.
                if (entry is null) { view = 4; owner = target; Render(); return; }
                // If the surface context is no longer valid, only a terminal entry still updates
                // the dialog and requests the receipt. A non-terminal entry is ignored.
                if (!context.IsValid)
                {
                    if (entry.Terminal) { view = 5; owner = target; Render(); EnsureDirectOwnerReceiptAsync(entry); }
                    return;
                }
                if (entry.Terminal) { view = 5; owner = target; Render(); EnsureDirectOwnerReceiptAsync(entry); return; }
                // On success the modal is closed before navigating, so the channel view opens with
                // the new entry already applied.
                RenderAndEnsureReceipt(entry);
                CloseModal();
                await ShowChannelAsync(0, entry.ChannelId, $"user-{target.UserId}", false, false, null, entry, null, 0, true);
            }
            catch (KeyNotFoundException)
            {
                await RefreshSocialAsync();
                if (context.Invalidated || modal != _modalOpenVersion || account != _cloudAccountGeneration || !_settings.Server.Equals(server)) return;
                view = 3; owner = target; Render();
            }
            catch
            {
                if (context.Invalidated || modal != _modalOpenVersion || account != _cloudAccountGeneration || !_settings.Server.Equals(server)) return;
                view = 2; owner = target; Render();
            }
        }
        input.TextChanged += (_, _) => Render();
        list.SelectionChanged += (_, _) => Render();
        // `launch` is created after Render is defined, which is why Render tolerates a null
        // button.
        launch = new Button { Content = T("打开私信"), Style = (Style)FindResource("PrimaryButton"), Padding = new Thickness(14, 8, 14, 8) };
        UiKit.Actions.Add(launch, LaunchSelectedAsync);
        // Errors are surfaced only while deferred callbacks are still allowed, the same modal is
        // open and the dialog has not been retired.
        launch.Click += async (_, _) => { try { await LaunchSelectedAsync(); } catch (Exception ex) { if (AllowDeferredOwnerCallback(context, account, server) && _modalOpenVersion == modal && !retired) await UiError(ex); } };
        var bottom = new StackPanel { Margin = new Thickness(24, 12, 24, 20) };
        bottom.Children.Add(launch);
        SetModalFooter(bottom);
        Render();
    }

    Task OpenSocialDmAsync(int id) => OpenDirectConversationAsync(id);

    /// <summary>
    /// The button Tag selects the action. Any tag other than message, more, close or cancel is sent
    /// unchanged as a relationship action.
    /// </summary>
    async void SocialAction_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.DataContext is not SocialPerson person) return;
        e.Handled = true;
        var action = button.Tag?.ToString() ?? "";
        if (action == "message")
        {
            // The row must still be current and the exact person object must still be in the bound
            // list. This compares references, so a button from a replaced ItemsSource is ignored.
            if (_friendRowsCurrent?.Invoke() != true || !_friendList!.Items.Cast<object>().Any(row => ReferenceEquals(row, person))) return;
            await Safe(() => OpenSocialDmAsync(person.UserId));
            return;
        }
        if (action == "more") { ShowSocialMenu(button, person); return; }
        // On an incoming request, "cancel" means declining it. On an outgoing request, it stays as
        // cancel.
        if (action == "cancel") action = person.Incoming ? "decline" : "cancel";
        if (action == "close")
        {
            // Same staleness check as for messages, but against the direct-conversation rows.
            if (_directRowsCurrent?.Invoke() != true || !_directRows.Any(row => ReferenceEquals(row, person))) return;
            await Safe(() => CloseDirectConversationAsync(person));
            return;
        }
        // For example, Tag "accept" becomes the mutation "relationships.accept" for this user.
        await Safe(() => ChangeSocialAsync(person.UserId, action));
    }

    /// <summary>
    /// The key combines owner, token, connection, generation, server, user and action. A second
    /// identical request while the first is in flight returns immediately, and `finally` always
    /// frees the key.
    /// </summary>
    async Task ChangeSocialAsync(int id, string action, Func<string, int, Task>? mutate = null, Func<Task>? refresh = null)
    {
        var connection = _server;
        var ownerAtStart = _ownId;
        var context = CaptureSurfaceContext();
        var generation = _cloudAccountGeneration;
        var server = _settings.Server;
        var key = new SocialMutationKey(ownerAtStart, _token, connection, generation, server, id, action);
        if (!_socialPending.Add(key)) return;
        bool Current() => AllowDeferredOwnerCallback(context, generation, server);
        try
        {
            // A custom `mutate` receives the full action name and the id. The default path refuses
            // to run without a live connection.
            if (mutate is not null) await mutate("relationships." + action, id);
            else if (connection?.Connected != true) throw new InvalidOperationException(T("尚未连接服务器。"));
            else await connection.MutateAsync("relationships." + action, new { userId = id });
            // If the context changed during the mutation, the refresh is skipped so another
            // session's list is not reloaded.
            if (!Current()) return;
            if (refresh is not null) await refresh();
            else await RefreshSocialAsync();
        }
        catch (Exception) when (!Current()) { }
        finally { _socialPending.Remove(key); }
    }

    async void SocialProfile_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not SocialPerson person) return;
        // Clicking a friend's profile opens the direct message instead of the profile card.
        if (person.Friend) await Safe(() => OpenSocialDmAsync(person.UserId));
        else ShowProfile(person.UserId);
    }

    void DirectRow_ContextMenu(object sender, ContextMenuEventArgs e)
    {
        if (sender is not FrameworkElement element || element.DataContext is not SocialPerson person) return;
        ShowSocialMenu(element, person);
        e.Handled = true;
    }

    /// <summary>
    /// Groups get a separate two-item menu. The menu is opened at `target` and returned to the
    /// caller.
    /// </summary>
    ContextMenu ShowSocialMenu(FrameworkElement target, SocialPerson person, DirectConversationApi? api = null)
    {
        api ??= DirectConversations();
        // The currency check is captured when the menu opens and evaluated on each click, so
        // actions from a stale menu are ignored.
        var current = DirectEntryCurrent();
        if (person.Relation == "group")
        {
            var group = new ContextMenu();
            AddMenu(group, T("群组成员"), () => ShowGroupMembers(person));
            AddMenu(group, T("离开群组"), () => { if (current()) _ = Safe(() => LeaveGroupAsync(person, api)); });
            group.PlacementTarget = target;
            group.IsOpen = true;
            return group;
        }
        var menu = new ContextMenu();
        AddMenu(menu, T("个人资料"), () => ShowProfile(person.UserId));
        if (!person.Blocked) AddMenu(menu, T("发送消息"), () => { if (current()) _ = Safe(() => OpenSocialDmAsync(person.UserId)); });
        AddRelationshipMenu(menu, person.UserId);
        // The close item appears only when the person has an open channel, meaning ChannelId is
        // greater than 0.
        if (person.ChannelId > 0) AddMenu(menu, T("关闭私信"), () => { if (current()) _ = Safe(() => CloseDirectConversationAsync(person, api)); });
        AddMenu(menu, T("复制 Cydario ID"), () => Clipboard.SetText(person.UserId.ToString(CultureInfo.InvariantCulture)));
        menu.PlacementTarget = target;
        menu.IsOpen = true;
        return menu;
    }

    /// <summary>
    /// No items are added for yourself or while the social service is unavailable. An unknown user
    /// maps to "" and falls through to the request item.
    /// </summary>
    void AddRelationshipMenu(ContextMenu menu, int id, Func<bool>? originalCurrent = null, Func<int, string, Task>? change = null)
    {
        if (id == _ownId || !_socialAvailable) return;
        var relation = _relationships.GetValueOrDefault(id, "");
        var context = CaptureSurfaceContext();
        var generation = _cloudAccountGeneration;
        var server = _settings.Server;

        // A missing `originalCurrent` counts as current. Only an explicit false blocks the action.
        bool Current() => originalCurrent?.Invoke() != false && AllowDeferredOwnerCallback(context, generation, server);
        Task Apply(string action) => change is not null ? change(id, action) : ChangeSocialAsync(id, action);
        void Run(string action) { if (Current()) _ = Safe(() => Apply(action)); }

        switch (relation)
        {
            case "friend":
                AddMenu(menu, T("删除好友"), () => Run("remove"));
                break;
            case "incoming":
                AddMenu(menu, T("接受好友申请"), () => Run("accept"));
                AddMenu(menu, T("忽略好友申请"), () => Run("decline"));
                break;
            case "outgoing":
                AddMenu(menu, T("取消好友申请"), () => Run("cancel"));
                break;
            case "blocked":
                AddMenu(menu, T("解除屏蔽"), () => Run("unblock"));
                // Blocked users get only the unblock item, and returning here skips the block item
                // below.
                return;
            default:
                AddMenu(menu, T("添加好友"), () => Run("request"));
                break;
        }
        // Blocking always goes through confirmation. Currency is checked when the item is clicked
        // and again when the confirmation is accepted.
        AddMenu(menu, T("屏蔽"), () => { if (Current()) ConfirmUserBlock(id, relation == "friend", () => Current() ? Apply("block") : Task.CompletedTask); });
    }

    void ConfirmUserBlock(int id, bool friend, Func<Task> block)
    {
        // For a friend, the wording also warns that the friendship will be removed.
        var message = friend
            ? F("屏蔽 {0} 后，将移除好友关系并停止双方的私信发送。聊天记录会保留。", UserName(id))
            : F("屏蔽 {0} 后，双方将无法互发私信。聊天记录会保留。", UserName(id));
        ConfirmAction(T("屏蔽用户"), message, block, false, false, false);
    }

    /// <summary>
    /// `preview` bypasses every settings check but still obeys the throttle and the concurrency
    /// cap.
    /// </summary>
    void PlaySound(NotificationTone tone, bool preview = false, double? volume = null)
    {
        // In QA mode with no injected playback, only previews play.
        if (_exit || _qaMode && _notificationPlayback is null && !preview) return;
        // `is A or B` binds before `&&`, so the message-received and message-sent tones also
        // require NotificationSound. All other tones need only the master switch and must not be
        // individually disabled.
        if (!preview && (!_settings.InterfaceSounds || _settings.DisabledSounds.Contains(tone.ToString()) || tone is NotificationTone.MessageReceived or NotificationTone.MessageSent && !_settings.NotificationSound)) return;
        var now = Environment.TickCount64;
        // The same tone is dropped within 100 ms: one played at tick 1000 blocks tick 1050, and
        // tick 1100 plays. At most four sounds play at once.
        if (_lastSound.TryGetValue(tone, out var last) && now - last < 100 || _playingSounds >= 4) return;
        _lastSound[tone] = now;
        // The counter rises on the calling thread and falls on a pool thread, hence the
        // Interlocked operations.
        Interlocked.Increment(ref _playingSounds);
        var outputId = _settings.OutputDevice;
        // The volume is clamped to the range 0 to 1, so 1.4 becomes 1 and −0.2 becomes 0.
        var level = Math.Clamp(volume ?? _settings.SoundEffectVolume, 0, 1);
        // The playback delegate is captured now, so a later change does not affect this run.
        var playback = _notificationPlayback;
        _ = Task.Run(async () =>
        {
            try
            {
                if (playback is not null) await playback(tone, outputId, level);
                else await NotificationTones.PlayAsync(tone, outputId, level);
            }
            catch (Exception ex) { AppLog.Write("sound", ex.Message); }
            finally { Interlocked.Decrement(ref _playingSounds); }
        });
    }

    /// <summary>
    /// Controls only edit local state. Nothing is persisted until the save button is pressed.
    /// </summary>
    void RenderSoundSettings(Panel panel)
    {
        var enabled = UiKit.Toggle(panel, T("启用提示音（总开关）"), _settings.InterfaceSounds);
        UiKit.Label(panel, T("提示音音量（不影响语音通话音量）"));
        var volume = new Slider { Minimum = 0, Maximum = 1, Value = _settings.SoundEffectVolume, IsMoveToPointEnabled = true };
        panel.Children.Add(volume);
        SoundChoice[] choices =
        [
            new(NotificationTone.Joined, T("自己加入语音")),
            new(NotificationTone.Left, T("自己离开语音")),
            new(NotificationTone.RemoteJoined, T("朋友加入语音")),
            new(NotificationTone.RemoteLeft, T("朋友离开语音")),
            new(NotificationTone.MicOff, T("关闭麦克风")),
            new(NotificationTone.MicOn, T("开启麦克风")),
            new(NotificationTone.SoundOff, T("关闭耳机")),
            new(NotificationTone.SoundOn, T("开启耳机")),
            new(NotificationTone.MessageReceived, T("收到消息")),
            new(NotificationTone.MessageSent, T("发送消息")),
            new(NotificationTone.ShareOn, T("开始屏幕共享")),
            new(NotificationTone.ShareOff, T("停止屏幕共享")),
            new(NotificationTone.RemoteShareOn, T("朋友开始共享")),
            new(NotificationTone.RemoteShareOff, T("朋友停止共享")),
            new(NotificationTone.CameraOn, T("开启摄像头")),
            new(NotificationTone.CameraOff, T("关闭摄像头")),
            new(NotificationTone.Disconnected, T("服务器连接中断")),
        ];
        // Previews use the slider's current, unsaved volume.
        var selected = UiKit.Select(panel, T("试听提示音"), choices, choices[0]);
        UiKit.Button(panel, T("试听"), () =>
        {
            PlaySound(((SoundChoice)selected.SelectedItem).Tone, true, volume.Value);
            return Task.CompletedTask;
        }, false);
        selected.Tag = "sound-preview";
        var individual = new Dictionary<NotificationTone, CheckBox>();
        // From here on `panel` refers to the new section, so the per-tone rows and the save button
        // go there.
        panel = AddSettingsSection(T("单独控制提示音"), T("保留需要的提醒，每种声音都可以试听或关闭。"));
        foreach (var choice in choices)
        {
            var row = new DockPanel();
            var preview = new Button { Content = "▶", ToolTip = T("试听：") + choice.Name, Margin = new Thickness(14, 0, 0, 0), Padding = new Thickness(10, 5, 10, 5), VerticalAlignment = VerticalAlignment.Center };
            preview.Click += (_, _) => PlaySound(choice.Tone, true, volume.Value);
            DockPanel.SetDock(preview, Dock.Right);
            row.Children.Add(preview);
            individual[choice.Tone] = UiKit.Toggle(row, choice.Name, !_settings.DisabledSounds.Contains(choice.Tone.ToString()));
            panel.Children.Add(row);
        }
        UiKit.Button(panel, T("保存提示音设置"), () =>
        {
            _settings.InterfaceSounds = enabled.IsChecked == true;
            _settings.SoundEffectVolume = volume.Value;
            // The disabled set is rebuilt from the unchecked toggles using the enum names, which
            // matches the ToString checks in PlaySound.
            _settings.DisabledSounds = individual.Where(p => p.Value.IsChecked != true).Select(p => p.Key.ToString()).ToHashSet();
            _settings.Save();
            return Task.CompletedTask;
        }, true);
    }

    void RememberSyncEvent(JsonNode? data)
    {
        // A missing node or sequence yields 0, which is never recorded.
        var sequence = data is null ? 0 : Json.Long(data["_syncSequence"], 0);
        if (sequence > 0) _seenSyncEvents.Add(sequence);
        // Past 4096 entries, the set is cleared and the cursor forced to "reset", with the
        // revision bumped so the next sync starts over instead of trusting a partial history.
        if (_seenSyncEvents.Count > 4096)
        {
            _seenSyncEvents.Clear();
            _syncResetRevision++;
            _syncCursor = "reset";
        }
    }

    void TickStateSync()
    {
        // A sync starts only on a live, non-reconnecting connection with a cursor set, no sync
        // already running, and its scheduled time reached.
        if (_server?.Connected != true || _reconnecting || string.IsNullOrEmpty(_syncCursor) || _stateSyncRunning || DateTime.UtcNow < _nextStateSync) return;
        _ = Safe(() => SynchronizeStateAsync(_server));
    }

    void ResetWatchStatisticsIfNeeded()
    {
        // Counters survive only while the voice session, frame generation, watched user and kind
        // are all unchanged. Any difference starts fresh statistics.
        if (ReferenceEquals(_watchStatsSession, _voice) && _watchStatsGeneration == _videoFrames.Generation && _watchStatsUser == _watchUser && _watchStatsKind == _watchKind) return;
        _watchStatsSession = _voice;
        _watchStatsGeneration = _videoFrames.Generation;
        _watchStatsUser = _watchUser;
        _watchStatsKind = _watchKind;
        _receiveConsumerId = "";
        _receiveRates = new StreamRateSampler();
        _watchSample = null;
        _paintedFrames = 0;
        _lastPaintedAt = null;
    }

    /// <summary>
    /// Resetting first means the first frame of a new stream counts as 1 rather than continuing the
    /// old total.
    /// </summary>
    void RecordPresentedFrame()
    {
        ResetWatchStatisticsIfNeeded();
        _paintedFrames++;
        _lastPaintedAt = Environment.TickCount64;
    }

    /// <summary>
    /// Yields null for missing keys, non-numeric values, NaN, infinities and negatives. For
    /// example, −1 becomes null and 30.5 becomes 30.5.
    /// </summary>
    static double? ReadStreamMetric(JsonObject? stats, string key) =>
        stats?[key] is JsonValue value && value.TryGetValue<double>(out var number) && double.IsFinite(number) && number >= 0 ? number : null;

    /// <summary>
    /// Both sides must be positive and fit in an int. For example, 1920 and 1080 give "1920×1080",
    /// while 0 or null gives `missing`. F0 rounds fractional sizes.
    /// </summary>
    static string FormatResolution(double? width, double? height, string missing = "—") =>
        width is > 0 and <= int.MaxValue && height is > 0 and <= int.MaxValue ? $"{width:F0}×{height:F0}" : missing;

    /// <summary>
    /// Formats with the current culture, so the decimal separator follows the user's locale.
    /// </summary>
    static string FormatMetric(double? number, string format, string suffix, string missing = "—") =>
        number is { } value ? value.ToString(format, CultureInfo.CurrentCulture) + suffix : missing;
}
