/*
 * Builds the social sidebar and friends page once, keeps them filled from the server's social
 * overview, and drives the slow-mode hints above the channel and thread composers.
 * InitializeSocial creates the controls a single time. RefreshSocialAsync merges overlapping
 * refresh requests into one running task, and RefreshSocialCoreAsync replaces the user,
 * relationship, conversation and unread caches before RefreshSocialRows rebuilds the visible lists
 * from them. For slow mode, each SlowModeView stores a deadline and a next-read time on the
 * Environment.TickCount64 clock. ReadSlowModeAsync fills these from the server, RenderSlowMode
 * turns them into text, and a send resets the view through RefreshSlowModeAfterSend.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Cydario.Core;

namespace Cydario.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Fetches the channel's cooldown and stores it as absolute tick times. For example, seconds=10
    /// and remainingMilliseconds=4200 give a Deadline 4.2 s from now and a NextRead 10 s from now.
    /// Query failures are not caught here, so they reach the caller, while the finally block still
    /// runs.
    /// </summary>
    private async Task ReadSlowModeAsync(TextBlock hint, SlowModeView view)
    {
        try
        {
            var result = await _server!.QueryAsync("channels.slowModeCooldown", new { channelId = view.Channel });
            // The hint may have been rebound to a different view while the query was awaited, so a
            // late answer must not overwrite the newer view.
            if (!ReferenceEquals(hint.DataContext, view)) return;
            view.Interval = Json.Int(result["seconds"], 0);
            view.Deadline = Environment.TickCount64 + Json.Int(result["remainingMilliseconds"], 0);
            // The 1000L literal makes the multiplication long, so a large interval in seconds
            // cannot overflow int.
            view.NextRead = Environment.TickCount64 + (view.Interval * 1000L);
            RenderSlowMode(hint, view, view.Interval);
        }
        finally
        {
            // Reading is cleared even when the query throws, so a later tick can try again. It is
            // left alone if the hint now belongs to another view.
            if (ReferenceEquals(hint.DataContext, view)) view.Reading = false;
        }
    }
    private static void RenderSlowMode(TextBlock hint, SlowModeView view, int interval)
    {
        // Adding 999 before dividing rounds up to whole seconds. 4200 ms left gives 5, 1 ms gives
        // 1, and a deadline already passed gives a negative value that Math.Max turns into 0.
        var remainingSeconds = (int)Math.Max(0, (view.Deadline - Environment.TickCount64 + 999) / 1000);
        // A positive remainder shows the countdown message; otherwise only the configured interval
        // is shown.
        var text = remainingSeconds > 0
            ? Cydario.Core.Localization.F("慢速模式已开启，请等待 {0} 秒后再发送。", remainingSeconds)
            : Cydario.Core.Localization.F("慢速模式 · {0} 秒", interval);
        // Assigns only on change, because this runs on every tick and an unchanged string would
        // still be a property write.
        if (hint.Text != text) hint.Text = text;
    }
    /// <summary>
    /// Ticks one composer's slow-mode hint. An inactive hint, or one for a channel without slow
    /// mode (slowModeSeconds 0), is hidden and forgets its view. An active one keeps a view per
    /// channel and thread root, reads the cooldown again once NextRead is due, and shows only when
    /// the server reports an interval.
    /// </summary>
    private void UpdateSlowModeHint(TextBlock hint, int channel, bool active = false, int root = 0)
    {
        if (!active || channel <= 0
            || Json.Int(_allChannels.FirstOrDefault(c => Json.Int(c["id"]) == channel)?["slowModeSeconds"]) <= 0)
        {
            hint.DataContext = null;
            hint.Visibility = Visibility.Collapsed;
            return;
        }
        var view = _slowModeViews.GetValue(hint, _ => new SlowModeView());
        if (view.Channel != channel || view.Root != root)
        {
            view.Channel = channel; view.Root = root; view.Interval = 0;
            view.Deadline = 0; view.NextRead = 0; view.Reading = false;
        }
        hint.DataContext = view;
        if (!view.Reading && Environment.TickCount64 >= view.NextRead && _server?.Connected == true)
        {
            view.Reading = true;
            _ = Safe(() => ReadSlowModeAsync(hint, view), false);
        }
        RenderSlowMode(hint, view, view.Interval);
        hint.Visibility = view.Interval > 0 ? Visibility.Visible : Visibility.Collapsed;
    }
    /// <summary>
    /// The main composer's hint is active only when a channel is selected and both the
    /// platform-level and channel-level SEND_MESSAGES checks pass. The thread scope is copied to a
    /// local so both reads see the same object, and its hint is active only while the thread is
    /// current and reading is not denied.
    /// </summary>
    private void TickSlowMode()
    {
        UpdateSlowModeHint(ComposerSlowMode, _channelId,
            _channelId > 0 && CanPlatform("SEND_MESSAGES") && ChannelAllows(_channelId, "SEND_MESSAGES"));
        var thread = _threadReadScope;
        if (thread?.SlowModeHint is { } hint)
            UpdateSlowModeHint(hint, thread.Channel,
                thread.Current() && !thread.ReadDenied,
                thread.Root);
    }
    /// <summary>
    /// A root of 0 in the open channel means the message was sent from the main composer; otherwise
    /// only a thread whose channel and root both match, and which is current and readable, is
    /// refreshed.
    /// </summary>
    private void RefreshSlowModeForOwnMessage(int channel, int root)
    {
        if (root == 0 && channel == _channelId)
        {
            RefreshSlowModeAfterSend(ComposerSlowMode);
            return;
        }
        var thread = _threadReadScope;
        if (thread?.SlowModeHint is { } hint && thread.Channel == channel &&
            thread.Root == root && thread.Current() && !thread.ReadDenied)
            RefreshSlowModeAfterSend(hint);
    }
    private void RefreshSlowModeAfterSend(TextBlock hint)
    {
        // NextRead = 0 is earlier than any TickCount64 value, so the view's next scheduled read is
        // already due when the tick below runs.
        if (_slowModeViews.TryGetValue(hint, out var view)) view.NextRead = 0;
        TickSlowMode();
    }
    private bool IsHome => _communityId == 0;
    private bool IsFriends => FriendsPanel.Visibility == Visibility.Visible;
    /// <summary>
    /// A user with no relationship entry gets null from the lookup, which is not equal to
    /// "blocked".
    /// </summary>
    private bool IsBlocked(int userId) => _relationships.GetValueOrDefault(userId) == "blocked";
    private void InitializeSocial()
    {
        // Makes repeated calls, such as one per connection through InitializeSocialAsync, leave
        // the already built controls untouched.
        if (_socialInitialized) return;
        _socialInitialized = true;
        var header = new StackPanel { Margin = new Thickness(10, 8, 10, 8) };
        DockPanel.SetDock(header, Dock.Top);
        DirectSidebar.Children.Add(header);
        var search = UiKit.Button(header, Cydario.Core.Localization.T("查找或开始对话   Ctrl+K"),
            () => ShowQuickSwitcherAsync());
        search.Margin = new Thickness(0, 0, 0, 12);
        search.HorizontalContentAlignment = HorizontalAlignment.Left;
        search.FontSize = 12;
        _friendsNavigation = UiKit.Button(header, Cydario.Core.Localization.T("好友"), ShowFriendsAsync);
        _friendsNavigation.HorizontalContentAlignment = HorizontalAlignment.Left;
        _friendsNavigation.FontSize = 16;
        _friendsNavigation.Margin = new Thickness(0, 0, 0, 14);
        // Replaces the button's plain text with an icon and label, keeping the click handler
        // attached above.
        var friendsLabel = new StackPanel { Orientation = Orientation.Horizontal };
        friendsLabel.Children.Add(new VoiceIcon { Kind = "friends", Width = 20, Height = 20, Margin = new Thickness(0, 0, 12, 0) });
        friendsLabel.Children.Add(UiKit.Text(Cydario.Core.Localization.T("好友"), 16, "#F2F3F5", false));
        _friendsNavigation.Content = friendsLabel;

        var dmRow = new DockPanel { Margin = new Thickness(8, 10, 4, 4) };
        var start = new Button
        {
            Content = "+",
            Style = (Style)FindResource("QuietButton"),
            Padding = new Thickness(7, 0, 7, 0),
            ToolTip = Cydario.Core.Localization.T("新建私信")
        };
        start.Click += (_, _) => ShowNewDirectMessage();
        DockPanel.SetDock(start, Dock.Right);
        dmRow.Children.Add(start);
        dmRow.Children.Add(UiKit.Text(Cydario.Core.Localization.T("私信"), 12, "#949BA4", false));
        header.Children.Add(dmRow);
        // The button expects a task-returning action, and ShowCreateGroup runs synchronously, so a
        // completed task is returned.
        UiKit.Button(header, Cydario.Core.Localization.T("新建群组私信"), () => { ShowCreateGroup(); return Task.CompletedTask; });

        // Based on the application's default ListBoxItem style, so only padding, margin and
        // vertical alignment change.
        var itemStyle = new Style(typeof(ListBoxItem), (Style)FindResource(typeof(ListBoxItem)));
        itemStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8, 6, 8, 6)));
        itemStyle.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(2, 1, 2, 1)));
        itemStyle.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
        _directList = new ListBox
        {
            ItemsSource = _directRows,
            ItemTemplate = (DataTemplate)FindResource("DirectConversationTemplate"),
            ItemContainerStyle = itemStyle,
            Margin = new Thickness(6, 0, 6, 6)
        };
        _directList.SelectionChanged += async (_, _) =>
        {
            // _socialSelecting is set while RefreshSocialRows rebuilds the list, so programmatic
            // selection opens nothing. A selection made while the right button is held is also
            // ignored.
            if (_socialSelecting || Mouse.RightButton == MouseButtonState.Pressed) return;
            if (_directList.SelectedItem is SocialPerson row)
                await Safe(() => LoadDirectMessagesAsync(row.ChannelId));
        };
        DirectSidebar.Children.Add(_directList);

        FriendsPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        FriendsPanel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        var tabs = new WrapPanel { Margin = new Thickness(20, 10, 18, 10) };
        tabs.Children.Add(new VoiceIcon { Kind = "friends", Width = 22, Height = 22, Margin = new Thickness(0, 5, 10, 0) });
        var friendsTitle = UiKit.Text(Cydario.Core.Localization.T("好友"), 16, "#F2F3F5", true);
        friendsTitle.Margin = new Thickness(0, 5, 0, 0);
        tabs.Children.Add(friendsTitle);
        // Each localized tab name is both the key in _friendTabs and the value stored in
        // _friendTab, so RenderFriends receives the displayed text.
        foreach (var name in new[]
                 {
                     Cydario.Core.Localization.T("在线"), Cydario.Core.Localization.T("全部"),
                     Cydario.Core.Localization.T("待处理"), Cydario.Core.Localization.T("已屏蔽"),
                     Cydario.Core.Localization.T("添加好友")
                 })
        {
            var tab = new Button
            {
                Content = name, Margin = new Thickness(14, 0, 0, 0), Padding = new Thickness(10, 5, 10, 5),
                Style = (Style)FindResource("QuietButton")
            };
            tab.Click += (_, _) => { _friendTab = name; RenderFriends(); };
            _friendTabs[name] = tab;
            tabs.Children.Add(tab);
        }
        var tabsBorder = new Border
        {
            BorderBrush = UiKit.Brush("#24262B"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = tabs
        };
        FriendsPanel.Children.Add(tabsBorder);
        var content = new Grid { Margin = new Thickness(26, 14, 18, 18) };
        Grid.SetRow(content, 1);
        FriendsPanel.Children.Add(content);
        _friendsContent = content;
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The activity column starts at zero width, so the activity panel takes no space as built.
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0) });
        _activityBody = new StackPanel { Margin = new Thickness(18, 4, 0, 0) };
        _activityPanel = new Border
        {
            Margin = new Thickness(20, 0, 0, 0),
            BorderBrush = UiKit.Brush("#3F4147"),
            BorderThickness = new Thickness(1, 0, 0, 0),
            Child = UiKit.Scroll(_activityBody)
        };
        Grid.SetColumn(_activityPanel, 1);
        content.Children.Add(_activityPanel);

        // Rows are search box, count line and list. _friendEmpty shares the list row and sits over
        // the list instead of taking its own space.
        _friendResults = new Grid();
        content.Children.Add(_friendResults);
        _friendResults.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _friendResults.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _friendResults.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _friendSearch = new TextBox { Height = 36, FontSize = 14, Padding = new Thickness(32, 6, 12, 6), ToolTip = Cydario.Core.Localization.T("搜索好友") };
        AutomationProperties.SetName(_friendSearch, Cydario.Core.Localization.T("搜索好友"));
        _friendSearch.TextChanged += (_, _) =>
        {
            RefreshFriendRows();
        };
        var searchPanel = new Grid();
        searchPanel.Children.Add(_friendSearch);
        // A placeholder overlaid on the text box. It ignores hit tests so clicks reach the box,
        // and it is collapsed whenever the box has text.
        var searchHint = UiKit.Text(Cydario.Core.Localization.T("⌕  搜索"), 14, "#949BA4", false);
        searchHint.Margin = new Thickness(12, 0, 0, 0);
        searchHint.VerticalAlignment = VerticalAlignment.Center;
        searchHint.IsHitTestVisible = false;
        searchPanel.Children.Add(searchHint);
        _friendSearch.TextChanged += (_, _) => searchHint.Visibility = string.IsNullOrEmpty(_friendSearch.Text) ? Visibility.Visible : Visibility.Collapsed;
        _friendResults.Children.Add(searchPanel);
        _friendCount = UiKit.Text("", 12, "#B5BAC1", false);
        _friendCount.Margin = new Thickness(2, 18, 0, 12);
        Grid.SetRow(_friendCount, 1);
        _friendResults.Children.Add(_friendCount);
        var rowStyle = new Style(typeof(ListBoxItem), (Style)FindResource(typeof(ListBoxItem)));
        rowStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
        rowStyle.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0, 0, 6, 0)));
        _friendList = new ListBox
        {
            ItemTemplate = (DataTemplate)FindResource("FriendRowTemplate"),
            BorderThickness = new Thickness(0),
            ItemContainerStyle = rowStyle
        };
        Grid.SetRow(_friendList, 2);
        _friendResults.Children.Add(_friendList);
        _friendEmpty = UiKit.Text("", 15, "#949BA4", false);
        _friendEmpty.HorizontalAlignment = HorizontalAlignment.Center;
        _friendEmpty.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetRow(_friendEmpty, 2);
        _friendResults.Children.Add(_friendEmpty);
        // Shares the content grid cell with _friendResults and starts collapsed, so only one of
        // the two is visible at a time.
        _friendAdd = new StackPanel { Visibility = Visibility.Collapsed, MaxWidth = 780, HorizontalAlignment = HorizontalAlignment.Left };
        content.Children.Add(_friendAdd);
        UiKit.Heading(_friendAdd, Cydario.Core.Localization.T("添加好友"), Cydario.Core.Localization.T("输入对方的登录用户名，或个人资料中的 Cydario ID（例如 #24）。"));
        var input = UiKit.Input(_friendAdd, Cydario.Core.Localization.T("用户名 / Cydario ID"), maxLength: 100);
        var feedback = UiKit.Text("", 13, "#23A55A", false);
        var send = UiKit.Button(_friendAdd, Cydario.Core.Localization.T("发送好友申请"), async () =>
        {
            var target = input.Text.Trim();
            if (target.Length == 0) { input.Focus(); return; }
            // "#24" loses its '#' and parses to 24, so it is sent as userId. "alice", "0", "-3"
            // and "#abc" are sent unchanged as username, because only a positive number counts as
            // an id.
            object payload = int.TryParse(target.TrimStart('#'), out var id) && id > 0 ? new { userId = id } : new { username = target };
            // If the request throws, the feedback text, input clearing and refresh below are
            // skipped.
            await _server!.MutateAsync("relationships.request", payload);
            feedback.Text = Cydario.Core.Localization.T("好友申请已发送，可在“待处理”中查看。");
            input.Clear();
            await RefreshSocialAsync();
        }, true);
        send.HorizontalAlignment = HorizontalAlignment.Left;
        _friendAdd.Children.Add(feedback);
        // Enter raises the same click event as the button, but only while the button is enabled.
        input.KeyDown += (_, e) => { if (e.Key == Key.Return && send.IsEnabled) { send.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); e.Handled = true; } };
        _socialStatus = UiKit.Text("", 12, "#F2A6A6", false);
        _socialStatus.Margin = new Thickness(0, 18, 0, 0);
        _friendAdd.Children.Add(_socialStatus);
    }
    /// <summary>
    /// Builds the UI, loads once, and subscribes to updates only if that load set _socialAvailable.
    /// Each update is marshalled through Ui and run under Safe. ServerForbiddenException escapes
    /// RefreshSocialCoreAsync's own handler, so it lands in this catch, which marks social as
    /// unavailable.
    /// </summary>
    private async Task InitializeSocialAsync(ServerConnection connection)
    {
        InitializeSocial();
        try
        {
            await RefreshSocialAsync();
            if (_socialAvailable)
                await connection.SubscribeAsync("relationships.onUpdate", _ => Ui(() =>
                    Safe(Cydario.Core.Localization.T("刷新好友和私信列表"), RefreshSocialAsync)));
        }
        catch (Exception error)
        {
            _socialAvailable = false;
            AppLog.Write("social", error.Message);
        }
    }
    private Task RefreshSocialAsync()
    {
        // Without a live connection nothing is loaded, and the existing caches stay as they are.
        if (_server?.Connected != true) return Task.CompletedTask;
        // When a refresh for the same connection, session, account generation and server setting
        // is still running, no second one starts. _socialAgain makes the running loop do one more
        // pass, and callers await that same task.
        if (ReferenceEquals(_socialRefreshConnection, _server) &&
            (_socialRefreshSession?.SameSession(this) ?? false) &&
            _socialRefreshAccountGeneration == _cloudAccountGeneration &&
            _socialRefreshServer == _settings.Server &&
            _socialRefreshTask is { IsCompleted: false }) { _socialAgain = true; return _socialRefreshTask; }
        _socialRefreshConnection = _server;
        _socialRefreshSession = CaptureSurfaceContext();
        _socialRefreshAccountGeneration = _cloudAccountGeneration;
        _socialRefreshServer = _settings.Server;
        return _socialRefreshTask = RefreshSocialCoreAsync(_server);
    }
    private async Task RefreshSocialCoreAsync(ServerConnection connection,
        Func<string, object?, Task<JsonNode?>>? offlineQuery = null)
    {
        do
        {
            // Reset at the start of each pass, so only requests that arrive during this pass cause
            // another one. The loop stops early once _server is no longer this connection.
            _socialAgain = false;
            try
            {
                var generation = _cloudAccountGeneration;
                var settingsServer = _settings.Server;
                var context = CaptureSurfaceContext();
                // The offline source is tried first when supplied. A null from it falls through to
                // the server, and a null server response becomes an exception.
                var overview = (offlineQuery != null ? await offlineQuery("social.overview", null) : null)
                    ?? (await connection.QueryAsync("social.overview")
                        ?? throw new InvalidOperationException("social overview has no response"));
                // If the account generation, configured server or surface session changed during
                // the await, the result is dropped and the caches keep their old contents.
                if (!CurrentCloudOperation(connection, generation, settingsServer) || !context.SameSession(this)) return;
                _socialAvailable = true;
                // The caches are rebuilt from scratch each pass, so users or relationships missing
                // from the overview disappear.
                _relationships.Clear();
                _users.Clear();
                _conversations = Json.Arr(overview["conversations"]);
                foreach (var user in Json.Arr(overview["users"]))
                {
                    var id = Json.Int(user?["id"], 0);
                    if (id > 0)
                    {
                        _users[id] = user!;
                        // The own presence is refreshed from this user only when both the settings
                        // id and the loaded profile id of the account panel match this user.
                        if (id == _ownId && _vm.OwnUserId == id)
                            RefreshOwnPresence();
                    }
                }
                ScheduleCustomStatusExpiry();
                var counts = Json.Arr(overview["relationshipCounts"]);
                _relationshipCounts.Clear();
                // The counts are read by position from the first four array entries.
                _relationshipCounts.Add(new RelationshipCountState(Json.Int(counts[0], 0),
                    Json.Int(counts[1], 0), Json.Int(counts[2], 0), Json.Int(counts[3], 0)));
                foreach (var relationship in Json.Arr(overview["relationships"]))
                {
                    var userId = Json.Int(relationship?["userId"], 0);
                    if (userId > 0) _relationships[userId] = Json.Str(relationship?["kind"]);
                }
                _unread.Clear();
                _directChannels.Clear();
                foreach (var item in _conversations)
                {
                    var channel = Json.Int(item?["channelId"], 0);
                    // A conversation without a positive channel id is logged with its kind, key
                    // count and user so its shape can be seen, then left out of every unread and
                    // direct-channel cache.
                    if (channel <= 0)
                    {
                        AppLog.Write("cloud-social",
                            $"ConversationChannelFailed kind={Json.Str(item?["kind"])} totalKeys={(item as JsonObject)?.Count ?? 0} " +
                            $"hasChannelId={item?["channelId"] != null} user={Json.Int(item?["userId"], 0)}");
                        continue;
                    }
                    _unread[channel] = Json.Int(item?["unreadCount"], 0);
                    _mentions[channel] = Json.Int(item?["mentionCount"], 0);
                    var kind = Json.Str(item?["kind"]);
                    // Only non-group conversations carry a peer user, so groups are kept out of
                    // _directChannels.
                    if (kind != "group")
                        _directChannels.Add(new DirectChannelState(channel,
                            Json.Int(item?["userId"], 0), kind));
                }
                // Unread totals are recomputed before the rows, server list and shell are rebuilt,
                // because those read the totals. Notifications and the visible home view follow
                // last.
                RefreshNavigationBadges();
                RefreshSocialRows();
                UpdateMainShell();
                await RefreshNotificationsAsync();
                if (HomeUtility.Visibility == Visibility.Visible) RenderHome();
            }
            catch (Exception error) when (error is not RpcException { Code: "FORBIDDEN" })
            {
                _socialAvailable = false;
                UpdateMainShell();
                if (HandleAccountFault(error, connection, _cloudAccountGeneration))
                    AppLog.Write("social", error.Message);
            }
        } while (_socialAgain && ReferenceEquals(_server, connection));
    }
    /// <summary>
    /// The overview's relationship counts, read by position: online, all, pending and blocked
    /// friends, as the friend tabs are ordered.
    /// </summary>
    private sealed record RelationshipCountState(int Online, int All, int Pending, int Blocked);
    private readonly List<RelationshipCountState> _relationshipCounts = [];
    /// <summary>A one-to-one conversation's channel, its peer and its kind.</summary>
    private sealed record DirectChannelState(int ChannelId, int UserId, string Kind);
    private readonly List<DirectChannelState> _directChannels = [];

    /// <summary>
    /// Builds a row for one user. A user missing from _users counts as "offline". Online covers
    /// idle, away and dnd as well as online. A pending or blocked relation replaces the status
    /// label, so relation "" with status "dnd" gives online=true and the do-not-disturb label.
    /// </summary>
    private SocialPerson SocialUser(int id, string relation, int channel = 0, int unread = 0)
    {
        var user = _users.GetValueOrDefault(id);
        var status = Json.Str(user?["status"], "offline");
        var online = status is "online" or "idle" or "away" or "dnd";
        var label = relation switch
        {
            "incoming" => Cydario.Core.Localization.T("收到的好友申请"),
            "outgoing" => Cydario.Core.Localization.T("发出的好友申请"),
            "blocked" => Cydario.Core.Localization.T("已屏蔽"),
            _ => status switch { "idle" or "away" => Cydario.Core.Localization.T("离开"), "dnd" => Cydario.Core.Localization.T("请勿打扰"), "online" => Cydario.Core.Localization.T("在线"), _ => Cydario.Core.Localization.T("离线") }
        };
        return new SocialPerson(id, channel, UserName(id), relation, label, online, user?["avatar"],
        NavigationUnreadCount(channel, unread),
        _readState.IsManual(channel));
    }
    /// <summary>
    /// The group-management invalidation runs even before the UI exists. The list is rebuilt under
    /// _socialSelecting and then reselects the row for the open channel, or clears the selection
    /// when none matches, without loading a conversation.
    /// </summary>
    private void RefreshSocialRows()
    {
        _invalidateGroupManagement?.Invoke();
        if (!_socialInitialized) return;
        _directRowsCurrent = DirectRowsSessionCurrent();
        _socialSelecting = true;
        try
        {
            _directRows.Clear();
            foreach (var item in _conversations)
            {
                if (item is null) continue;
                // Group rows use user id 0, never show as online, and label themselves with their
                // member count. Direct rows take the unread value from _unread and fall back to
                // the conversation's own unreadCount.
                _directRows.Add(Json.Str(item["kind"]) == "group"
                    ? new SocialPerson(0, Json.Int(item["channelId"], 0), Json.Str(item["name"]), "group",
                        Cydario.Core.Localization.F("{0} 位成员", Json.Arr(item["memberIds"]).Count), false, null,
                        NavigationUnreadCount(Json.Int(item["channelId"], 0), Json.Int(item["unreadCount"], 0)),
                        _readState.IsManual(Json.Int(item["channelId"], 0)))
                    : SocialUser(Json.Int(item["userId"], 0),
                        _relationships.GetValueOrDefault(Json.Int(item["userId"], 0), ""),
                        Json.Int(item["channelId"], 0),
                        _unread.GetValueOrDefault(Json.Int(item["channelId"], 0), Json.Int(item["unreadCount"], 0))));
            }
            _directList.SelectedItem = _directRows.FirstOrDefault(row => row.ChannelId == _channelId);
        }
        finally { _socialSelecting = false; }
        // The friends list, group titles and shell are refreshed after the selection flag is
        // cleared, so their changes are not treated as programmatic selection.
        RefreshFriendRows();
        RefreshGroupConversationTitles();
        UpdateMainShell();
    }
}
