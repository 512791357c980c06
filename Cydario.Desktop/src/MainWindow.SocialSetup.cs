/*
 * Builds and refreshes the home view's social side: the direct-message sidebar, the friends panel
 * with its tabs, the search box and the add-friend form. InitializeSocial builds the controls
 * once, and InitializeSocialAsync then loads data and subscribes to relationship updates for a
 * connection. Refreshes pass through RefreshSocialAsync, which merges overlapping requests, and
 * rebuild rows from the shared _conversations, _relationships, _users and _unread maps.
 * RenderFriends reacts to tab changes, and SetHomeShell switches the window layout between server,
 * home and friends views.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Cydario.Core;

namespace Cydario.Desktop;

public partial class MainWindow
{
    private void InitializeSocial()
    {
        // Idempotence guard: the controls are built at most once per window, so later calls, such
        // as one per new connection from InitializeSocialAsync, only reuse the existing sidebar
        // and panel.
        if (_socialInitialized) return;
        _socialInitialized = true;
        var panel = new StackPanel { Margin = new Thickness(10, 8, 10, 8) };
        DockPanel.SetDock(panel, Dock.Top);
        DirectSidebar.Children.Add(panel);
        var jump = UiKit.Button(panel, Cydario.Core.Localization.T("查找或开始对话   Ctrl+K"), () => ShowQuickSwitcherAsync(false), false);
        jump.Margin = new Thickness(0, 0, 0, 12);
        jump.HorizontalContentAlignment = HorizontalAlignment.Left; jump.FontSize = 12;
        _friendsNavigation = UiKit.Button(panel, Cydario.Core.Localization.T("好友"), ShowFriendsAsync, false);
        _friendsNavigation.HorizontalContentAlignment = HorizontalAlignment.Left;
        _friendsNavigation.FontSize = 16; _friendsNavigation.Margin = new Thickness(0, 0, 0, 14);
        var friendsTitle = new StackPanel { Orientation = Orientation.Horizontal };
        friendsTitle.Children.Add(new VoiceIcon { Kind = "friends", Width = 20, Height = 20, Margin = new Thickness(0, 0, 12, 0) });
        friendsTitle.Children.Add(UiKit.Text(Cydario.Core.Localization.T("好友"), 16, "#F2F3F5"));
        _friendsNavigation.Content = friendsTitle;
        var privateHeader = new DockPanel { Margin = new Thickness(8, 10, 4, 4) };
        var newDm = new Button()
        {
            Content = "+", Style = (Style)FindResource("QuietButton"),
            Padding = new Thickness(7, 0, 7, 0), ToolTip = Cydario.Core.Localization.T("新建私信")
        };
        newDm.Click += (_, _) => ShowNewDirectMessage();
        DockPanel.SetDock(newDm, Dock.Right);
        privateHeader.Children.Add(newDm);
        privateHeader.Children.Add(UiKit.Text(Cydario.Core.Localization.T("私信"), 12, "#949BA4"));
        panel.Children.Add(privateHeader);
        UiKit.Button(panel, Cydario.Core.Localization.T("新建群组私信"), () => { ShowCreateGroup(); return Task.CompletedTask; }, false);
        var directStyle = new Style(typeof(ListBoxItem), (Style)FindResource(typeof(ListBoxItem)));
        directStyle.Setters.Add(new Setter(PaddingProperty, new Thickness(8, 6, 8, 6)));
        directStyle.Setters.Add(new Setter(MarginProperty, new Thickness(2, 1, 2, 1)));
        directStyle.Setters.Add(new Setter(VerticalContentAlignmentProperty, VerticalAlignment.Center));
        _directList = new ListBox { ItemsSource = _directRows, ItemTemplate = (DataTemplate)FindResource("DirectConversationTemplate"), ItemContainerStyle = directStyle, Margin = new Thickness(6, 0, 6, 6) };
        // Selection loads a conversation only when a user makes it; the flags and the type check
        // below filter out all other cases.
        _directList.SelectionChanged += async (_, _) =>
        {
            // _socialSelecting is true while RefreshSocialRows rebuilds the list and sets
            // SelectedItem itself, so that rebuild does not reload messages. A right-click
            // selection is also ignored, and so is a null selection after the list is cleared.
            if (_socialSelecting || Mouse.RightButton == MouseButtonState.Pressed || _directList.SelectedItem is not SocialPerson row) return;
            await Safe(() => LoadDirectMessagesAsync(row.ChannelId), false);
        };
        DirectSidebar.Children.Add(_directList);
        FriendsPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        FriendsPanel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        var header = new WrapPanel { Margin = new Thickness(20, 10, 18, 10) };
        header.Children.Add(new VoiceIcon { Kind = "friends", Width = 22, Height = 22, Margin = new Thickness(0, 5, 10, 0) });
        var title = UiKit.Text(Cydario.Core.Localization.T("好友"), 16, "#F2F3F5", true); title.Margin = new Thickness(0, 5, 0, 0);
        header.Children.Add(title);
        // Each tab is keyed by its localized caption. _friendTab holds that same caption, and
        // RefreshFriendRows and RenderFriends compare against freshly localized strings, so the
        // captions must match the same Localization.T lookups exactly.
        foreach (var name in new[] { Cydario.Core.Localization.T("在线"), Cydario.Core.Localization.T("全部"), Cydario.Core.Localization.T("待处理"), Cydario.Core.Localization.T("已屏蔽"), Cydario.Core.Localization.T("添加好友") })
        {
            var button = new Button { Content = name, Margin = new Thickness(14, 0, 0, 0), Padding = new Thickness(10, 5, 10, 5), Style = (Style)FindResource("QuietButton") };
            button.Click += (_, _) => { _friendTab = name; RenderFriends(); };
            _friendTabs[name] = button;
            header.Children.Add(button);
        }
        var selector = new Border { BorderBrush = UiKit.Brush("#24262B"), BorderThickness = new Thickness(0, 0, 0, 1), Child = header };
        FriendsPanel.Children.Add(selector);
        var split = new Grid { Margin = new Thickness(26, 14, 18, 18) };
        Grid.SetRow(split, 1); FriendsPanel.Children.Add(split);
        _friendsContent = split;
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The second column starts at zero width, so the activity panel takes no space until its
        // width is changed.
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0) });
        _activityBody = new StackPanel { Margin = new Thickness(18, 4, 0, 0) };
        _activityPanel = new Border { Margin = new Thickness(20, 0, 0, 0), BorderBrush = UiKit.Brush("#3F4147"), BorderThickness = new Thickness(1, 0, 0, 0), Child = UiKit.Scroll(_activityBody) };
        Grid.SetColumn(_activityPanel, 1); split.Children.Add(_activityPanel);
        // The results grid and the add-friend panel (added later) both sit in column 0 and
        // overlap; RenderFriends keeps exactly one of them visible based on the selected tab.
        _friendResults = new Grid(); split.Children.Add(_friendResults);
        _friendResults.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _friendResults.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _friendResults.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _friendSearch = new TextBox { Height = 36, FontSize = 14, Padding = new Thickness(32, 6, 12, 6), ToolTip = Cydario.Core.Localization.T("搜索好友") };
        AutomationProperties.SetName(_friendSearch, Cydario.Core.Localization.T("搜索好友"));
        _friendSearch.TextChanged += (_, _) => RefreshFriendRows();
        var searchBox = new Grid(); searchBox.Children.Add(_friendSearch);
        // The hint is laid over the text box without hit testing, so clicks pass through to the
        // box underneath.
        var searchHint = UiKit.Text(Cydario.Core.Localization.T("⌕  搜索"), 14, "#949BA4"); searchHint.Margin = new Thickness(12, 0, 0, 0); searchHint.VerticalAlignment = VerticalAlignment.Center; searchHint.IsHitTestVisible = false;
        searchBox.Children.Add(searchHint);
        // This second handler only toggles the placeholder: it is visible while the box is empty
        // and collapsed once any text is typed.
        _friendSearch.TextChanged += (_, _) => searchHint.Visibility = _friendSearch.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        _friendResults.Children.Add(searchBox);
        _friendCount = UiKit.Text("", 12, "#B5BAC1"); _friendCount.Margin = new Thickness(2, 18, 0, 12); Grid.SetRow(_friendCount, 1); _friendResults.Children.Add(_friendCount);
        var rowStyle = new Style(typeof(ListBoxItem), (Style)FindResource(typeof(ListBoxItem)));
        rowStyle.Setters.Add(new Setter(PaddingProperty, new Thickness(0)));
        rowStyle.Setters.Add(new Setter(MarginProperty, new Thickness(0, 0, 6, 0)));
        _friendList = new ListBox { ItemTemplate = (DataTemplate)FindResource("FriendRowTemplate"), BorderThickness = new Thickness(0), ItemContainerStyle = rowStyle };
        Grid.SetRow(_friendList, 2); _friendResults.Children.Add(_friendList);
        _friendEmpty = UiKit.Text("", 15, "#949BA4"); _friendEmpty.HorizontalAlignment = HorizontalAlignment.Center; _friendEmpty.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetRow(_friendEmpty, 2); _friendResults.Children.Add(_friendEmpty);
        _friendAdd = new StackPanel { Visibility = Visibility.Collapsed, MaxWidth = 780, HorizontalAlignment = HorizontalAlignment.Left };
        split.Children.Add(_friendAdd);
        UiKit.Heading(_friendAdd, Cydario.Core.Localization.T("添加好友"), Cydario.Core.Localization.T("输入对方的登录用户名，或个人资料中的 Cydario ID（例如 #24）。"));
        var input = UiKit.Input(_friendAdd, Cydario.Core.Localization.T("用户名 / Cydario ID"), maxLength: 100);
        var feedback = UiKit.Text("", 13, "#23A55A");
        var send = UiKit.Button(_friendAdd, Cydario.Core.Localization.T("发送好友申请"), async () =>
        {
            var raw = input.Text.Trim();
            if (raw.Length == 0) { input.Focus(); return; }
            // A number with optional leading '#' and a value above zero is sent as a user id;
            // anything else is sent as a username. For example, "#24" trims to "24" and sends {
            // userId = 24 }, while "alice", "0" or "-3" send { username = raw }.
            object target = int.TryParse(raw.TrimStart('#'), out var userId) && userId > 0 ? new { userId } : new { username = raw };
            await _server.MutateAsync("relationships.request", target);
            // Feedback and clearing run only after MutateAsync returns without throwing, so a
            // failed request leaves the typed text in place.
            feedback.Text = Cydario.Core.Localization.T("好友申请已发送，可在“待处理”中查看。"); input.Clear();
            await RefreshSocialAsync();
        }, true);
        send.HorizontalAlignment = HorizontalAlignment.Left;
        _friendAdd.Children.Add(feedback);
        // Enter behaves like clicking the send button, but only while the button is enabled;
        // Handled stops the key from going on to other handlers.
        input.KeyDown += (_, e) => { if (e.Key == Key.Enter && send.IsEnabled) { send.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)); e.Handled = true; } };
        _socialStatus = UiKit.Text("", 12, "#F2A6A6"); _socialStatus.Margin = new Thickness(0, 18, 0, 0);
        _friendAdd.Children.Add(_socialStatus);
    }

    private async Task InitializeSocialAsync(ServerConnection connection)
    {
        InitializeSocial();
        try
        {
            await RefreshSocialAsync();
            // Subscribes only if the first refresh left the service marked available. Each update
            // pushes a full social refresh onto the UI thread through Ui and Safe.
            if (_socialAvailable) await connection.SubscribeAsync("relationships.onUpdate", _ => Ui(() => Safe(RefreshSocialAsync, false)));
        }
        catch (Exception exception)
        {
            // Any failure in the refresh or the subscription marks the friends service
            // unavailable, which RefreshFriendRows and RenderFriends show as a message, and only
            // the exception message is logged.
            _socialAvailable = false;
            AppLog.Write("social", exception.Message);
        }
    }

    private Task RefreshSocialAsync()
    {
        // With no connected server this returns a finished task, so awaiting callers continue at
        // once.
        if (_server?.Connected != true) return Task.CompletedTask;
        // Merges overlapping refreshes: while a refresh for the same connection is still running,
        // callers get that task and _socialAgain records that another pass was requested. A
        // different connection always starts its own refresh.
        if (ReferenceEquals(_socialRefreshConnection, _server) && _socialRefreshTask is { IsCompleted: false })
        {
            _socialAgain = true;
            return _socialRefreshTask;
        }
        _socialRefreshConnection = _server;
        return _socialRefreshTask = RefreshSocialCoreAsync(_server);
    }

    /// <summary>
    /// Builds a display row for one user. Relation text such as incoming, outgoing or blocked
    /// overrides the presence text.
    /// </summary>
    private SocialPerson SocialUser(int id, string relation, int channel = 0, int unread = 0)
    {
        var user = _users.GetValueOrDefault(id);
        // A user missing from _users gets an empty status, so the row shows offline with no
        // avatar; a known user with no status defaults to "offline".
        var status = user == null ? "" : Json.Str(user["status"], "offline");
        // Idle, away and dnd all count as online, so they appear on the Online tab.
        var online = status is "online" or "idle" or "away" or "dnd";
        var state = relation == "incoming" ? Cydario.Core.Localization.T("收到的好友申请")
            : relation == "outgoing" ? Cydario.Core.Localization.T("发出的好友申请")
            : relation == "blocked" ? Cydario.Core.Localization.T("已屏蔽")
            : status switch { "idle" or "away" => Cydario.Core.Localization.T("离开"), "dnd" => Cydario.Core.Localization.T("请勿打扰"), "online" => Cydario.Core.Localization.T("在线"), _ => Cydario.Core.Localization.T("离线") };
        return new(id, channel, UserName(id), relation, state, online, user?["avatar"], unread);
    }

    private void RefreshSocialRows()
    {
        if (!_socialInitialized) return;
        // The guard flag must be set before Clear and the SelectedItem assignment, because both
        // raise SelectionChanged; finally resets it even if building a row throws.
        _socialSelecting = true;
        try
        {
            _directRows.Clear();
            foreach (var conversation in _conversations)
            {
                if (conversation == null) continue;
                // Group conversations have no single user, so their rows use user id 0, relation
                // "group" and a member-count label. For every row, the locally tracked _unread
                // count takes priority over the server's unreadCount.
                if (Json.Str(conversation["kind"], "") == "group")
                    _directRows.Add(new(0, Json.Int(conversation["channelId"], 0), Json.Str(conversation["name"], ""), "group", Cydario.Core.Localization.F("{0} 位成员", Json.Arr(conversation["memberIds"]).Count), false, null, _unread.GetValueOrDefault(Json.Int(conversation["channelId"], 0), Json.Int(conversation["unreadCount"], 0))));
                else
                    _directRows.Add(SocialUser(Json.Int(conversation["userId"], 0), _relationships.GetValueOrDefault(Json.Int(conversation["userId"], 0), ""), Json.Int(conversation["channelId"], 0), _unread.GetValueOrDefault(Json.Int(conversation["channelId"], 0), Json.Int(conversation["unreadCount"], 0))));
            }
            // Restores the highlight to the row of the open channel, or clears it (null) when that
            // channel is not a direct conversation.
            _directList.SelectedItem = _directRows.FirstOrDefault(r => r.ChannelId == _channelId);
        }
        finally { _socialSelecting = false; }
        RefreshFriendRows();
        UpdateFriendActivities();
    }

    private void RefreshFriendRows()
    {
        if (!_socialInitialized || _friendList == null) return;
        var query = _friendSearch.Text.Trim();
        // Every relationship becomes a row, filtered by the current tab. The add-friend tab
        // matches nothing, which is harmless because its results grid is hidden.
        var rows = _relationships.Select(p => SocialUser(p.Key, p.Value)).Where(r => _friendTab switch
        {
            var tab when tab == Cydario.Core.Localization.T("在线") => r.Friend && r.Online,
            var tab when tab == Cydario.Core.Localization.T("全部") => r.Friend,
            var tab when tab == Cydario.Core.Localization.T("待处理") => r.Pending,
            var tab when tab == Cydario.Core.Localization.T("已屏蔽") => r.Blocked,
            _ => false
        }).Where(r => r.Name.Contains(query, StringComparison.OrdinalIgnoreCase) || ("#" + r.UserId).Contains(query))
          .OrderBy(r => r.Name).ToArray();
        _friendList.ItemsSource = rows;
        // The header shows the tab caption and the filtered count, for example "Online — 3" in the
        // active language.
        _friendCount.Text = $"{_friendTab} — {rows.Length}";
        // The unavailable-service message takes priority, then the no-search-match message, then
        // the empty message for the current tab.
        _friendEmpty.Text = !_socialAvailable ? Cydario.Core.Localization.T("好友服务暂时不可用，请稍后重试。")
            : query.Length > 0 ? Cydario.Core.Localization.T("没有找到匹配的好友。")
            : _friendTab == Cydario.Core.Localization.T("在线") ? Cydario.Core.Localization.T("现在还没有好友在线。")
            : _friendTab == Cydario.Core.Localization.T("全部") ? Cydario.Core.Localization.T("还没有好友，点击“添加好友”开始吧。")
            : _friendTab == Cydario.Core.Localization.T("待处理") ? Cydario.Core.Localization.T("目前没有待处理的好友申请。")
            : Cydario.Core.Localization.T("你还没有屏蔽任何人。");
        _friendEmpty.Visibility = rows.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The Pending tab caption shows incoming plus outgoing requests, for example two incoming
        // and one outgoing show a count of 3. The plain caption returns when none remain.
        var pendingCount = _relationships.Count(p => p.Value is "incoming" or "outgoing");
        _friendTabs[Cydario.Core.Localization.T("待处理")].Content = pendingCount > 0 ? Cydario.Core.Localization.F("待处理  {0}", pendingCount) : Cydario.Core.Localization.T("待处理");
    }

    private void RenderFriends()
    {
        if (!_socialInitialized) return;
        // The add-friend tab swaps the results grid for the request form; every other tab shows
        // the results.
        _friendAdd.Visibility = _friendTab == Cydario.Core.Localization.T("添加好友") ? Visibility.Visible : Visibility.Collapsed;
        _friendResults.Visibility = _friendTab == Cydario.Core.Localization.T("添加好友") ? Visibility.Collapsed : Visibility.Visible;
        foreach (var (tab, button) in _friendTabs)
        {
            button.Background = UiKit.Brush(tab == _friendTab ? "#404249" : "Transparent");
            // The add-friend button is always drawn as the accent button, even when another tab is
            // selected.
            if (tab == Cydario.Core.Localization.T("添加好友")) button.Background = UiKit.Brush("#5865F2");
        }
        _socialStatus.Text = _socialAvailable ? "" : Cydario.Core.Localization.T("好友服务暂时不可用，请稍后重试。");
        RefreshFriendRows(); UpdateFriendActivities();
    }

    /// <summary>
    /// home selects the direct-message sidebar in place of the server channel list, and friends
    /// also shows the friends panel and removes the 50-pixel channel heading row.
    /// </summary>
    private void SetHomeShell(bool home, bool friends = false)
    {
        // Closes any open member card before the layout changes.
        CloseMemberCard(false);
        if (_friendsNavigation != null) _friendsNavigation.Background = friends ? UiKit.Brush("#404249") : Brushes.Transparent;
        ServerSidebarHeader.Visibility = home ? Visibility.Collapsed : Visibility.Visible;
        DirectSidebar.Visibility = home ? Visibility.Visible : Visibility.Collapsed;
        ChannelList.Visibility = home ? Visibility.Collapsed : Visibility.Visible;
        FriendsPanel.Visibility = friends ? Visibility.Visible : Visibility.Collapsed;
        ChannelHeadingRow.Height = new GridLength(friends ? 0 : 50);
        ChannelHeading.Visibility = friends ? Visibility.Collapsed : Visibility.Visible;
        // The members column is 240 pixels wide only outside the home view and only when the
        // ShowMembers setting is on; otherwise it is zero.
        MembersColumn.Width = new GridLength(!home && _settings.ShowMembers ? 240 : 0);
        MembersPanel.Visibility = home || !_settings.ShowMembers ? Visibility.Collapsed : Visibility.Visible;
        UpdateMainShell();
    }
}
