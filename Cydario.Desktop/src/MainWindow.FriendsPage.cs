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
