// Left out of the build (see the README): MainWindow members from MainWindow.ThreadDrawer.cs that nothing calls and that
// need more than small mends (names no file holds). Kept here so that no line of the first commit is lost.

namespace Cydario.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Loads the first page from firstCursor, then keeps loading further pages until the count
    /// saved in restore is reached. Filter and search also come from restore, and panel controls
    /// are built only if the surface is still current.
    /// </summary>
    private async Task RestoreNotificationInboxPageAsync(
        ServerConnection connection, int generation, Panel panel,
        int? firstCursor, NotificationInboxView? restore)
    {
        // The API receives five delegates: load a page, fetch one item, delete one item (falling
        // back to an empty object when the response has no notification), react to a delete, and
        // mark indices read on the server.
        var api = new NotificationInboxApi(
            body => connection.ExchangePinned(HttpMethod.Post, "/notifications", null, body),
            index => connection.ExchangePinned(HttpMethod.Get, $"/notifications/{index}", null),
            async index => (await connection.ExchangePinned(HttpMethod.Delete, $"/notifications/{index}", null))["notification"] ?? new JsonObject(),
            async (notification, applied) =>
            {
                // The delete is broadcast only while this connection is still current and
                // applied() confirms it, and the broadcast runs on the dispatcher.
                if (!ServerConnectionCurrent(connection) || !applied()) return;
                await Dispatcher.InvokeAsync(() => Messaging.ServerDataChanged(connection, "notification-deleted", Obj(("notification", notification))));
            },
            indices => connection.ExchangePinned(HttpMethod.Post, "/notifications/read", null, new JsonObject { ["indices"] = new JsonArray(indices.Select(index => (JsonNode?)JsonValue.Create(index)).ToArray()) }));
        // Captures the surface, account generation and server so PanelCurrent can reject
        // continuations that resume after any of them changed. CheckAccess also makes calls from
        // off the UI thread count as not current.
        var context = CaptureSurfaceContext();
        var account = _cloudAccountGeneration;
        var server = _settings.Server;
        var retired = false;
        bool PanelCurrent() => !retired && Dispatcher.CheckAccess() &&
            context.Current(this) && account == _cloudAccountGeneration &&
            server == _settings.Server && ServerConnectionCurrent();
        if (!PanelCurrent()) return;
        var host = new StackPanel();
        panel.Children.Add(host);
        UiKit.Label(host, Localization.T("账号消息通知（同步到其他设备）"));
        var filters = new[] { Localization.T("全部"), Localization.T("未读"), Localization.T("提及"), Localization.T("私信"), Localization.T("回复"), Localization.T("讨论串") };
        // Index 1 of this list is the unread filter, which MarkInboxIndicesReadLocally checks to
        // remove rows that become read.
        var filter = UiKit.Select(host, Localization.T("筛选通知"), filters, filters[restore?.Filter ?? 0]);
        var search = UiKit.Input(host, Localization.T("搜索已加载通知：作者、频道、摘要"), restore?.Search ?? "", 200);
        AutomationProperties.SetName(search, Localization.T("搜索已加载通知：作者、频道、摘要"));
        var clearSearch = new Button { Content = Localization.T("清除搜索"), HorizontalAlignment = HorizontalAlignment.Left, Visibility = Visibility.Collapsed };
        host.Children.Add(clearSearch);
        var scopeText = UiKit.Text("", 13, "#F2F3F5"); scopeText.TextWrapping = TextWrapping.Wrap; host.Children.Add(scopeText);
        var noMatches = UiKit.Text(Localization.T("已加载通知中没有匹配项，可加载更早通知或更换筛选。"), 13, "#F2F3F5"); noMatches.TextWrapping = TextWrapping.Wrap; noMatches.Visibility = Visibility.Collapsed; host.Children.Add(noMatches);
        var rows = new StackPanel(); host.Children.Add(rows);
        var status = UiKit.Text("", 13, "#F2F3F5"); host.Children.Add(status);
        var errors = new StackPanel(); host.Children.Add(errors);
        // nextCursor feeds the load-more button. retryCursor remembers the cursor of the last
        // attempted load so retry repeats that same page. Both restart at firstCursor on reset.
        int? nextCursor = firstCursor;
        int? retryCursor = firstCursor;
        var loading = false;
        // Set when a reload is asked for while a page is loading; the load runs it when it ends.
        var reloadPending = false;
        var loadedPages = 0;
        Button? actionOwner = null;
        // entries maps notification index to its JSON and also rejects duplicates, and the control
        // dictionaries below use the same keys. cursors collects every cursor returned so that a
        // repeated one stops paging.
        var entries = new Dictionary<int, JsonObject>();
        var acknowledged = new HashSet<int>();
        var cursors = new HashSet<int>();
        // Indices reported read while a page is still loading, but not yet in entries, are held
        // here and replayed once the load ends, so rows that page adds still show as read.
        HashSet<int>? readsDuringLoad = null;
        var deletedSources = new HashSet<(int Channel, int Message)>();
        var revokedChannels = new HashSet<int>();
        var readControls = new Dictionary<int, Button>();
        var baseCaptions = new Dictionary<int, string>();
        var rowContainers = new Dictionary<int, Panel>();
        var markControls = new Dictionary<int, Button>();
        var notificationControls = new Dictionary<int, Button>();
        Button? markLoaded = null, more = null, retry = null;
        // Uses the known channel's name when the source matches a channel, the confirmation label
        // when the source is 0, and a generic label otherwise.
        string ChannelName(int source)
        {
            var channelName = Localization.T("通知频道");
            if (_vm.Channels.FirstOrDefault(item => item.Id == source) is { } channel)
                channelName = Localization.T("频道 {0}", channel.Name);
            else if (source == 0) channelName = Localization.T("确认通知");
            return channelName;
        }
        // Example: indices [3,3,7,9], where entry 3 is unread, entry 7 is read and 9 is not
        // loaded. Then requested is [3,7,9], changed is [3] and missing is [9]. Only entry 3's
        // JSON gets read=true, and 9 is queued only if a load is running.
        void MarkInboxIndicesReadLocally(IEnumerable<int> indices)
        {
            var requested = indices.Distinct().ToArray();
            var changed = requested.Where(index =>
                entries.TryGetValue(index, out var notification) && !Cydario.Core.Json.B(notification["read"], false)).ToArray();
            var missing = requested.Where(index => !entries.ContainsKey(index)).ToArray();
            foreach (var index in changed)
                if (entries.TryGetValue(index, out var notification)) notification["read"] = true;
            // Under the unread filter a newly read row no longer matches, so its row and button
            // mappings are dropped. The JSON stays in entries, so a later page cannot add it
            // again.
            if (filter.SelectedIndex == 1)
                foreach (var index in changed)
                {
                    markControls.Remove(index);
                    notificationControls.Remove(index);
                    if (rowContainers.Remove(index, out var container)) rows.Children.Remove(container);
                    else if (readControls.Remove(index, out var control)) rows.Children.Remove(control);
                }
            if (missing.Length > 0 && loading) (readsDuringLoad ??= new()).UnionWith(missing);
            foreach (var index in changed)
                if (markControls.TryGetValue(index, out var mark))
                {
                    mark.Content = Localization.T("已读");
                    mark.IsEnabled = false;
                }
            // markLoaded must already be assigned, which happens before any load starts. It stays
            // enabled only while some remaining mark button is still enabled.
            markLoaded!.IsEnabled = markControls.Values.Any(button => button.IsEnabled);
        }
        // Does nothing for an empty list or a stale panel. The server call and the local update
        // both go through ChannelMessageTracking, and errors reach the status line only if the
        // panel is still current.
        async Task MarkReadAsync(int[] indices)
        {
            if (indices.Length == 0 || !PanelCurrent()) return;
            try { await ChannelMessageTracking.MarkInboxIndicesReadAsync(connection, indices, api, MarkInboxIndicesReadLocally); }
            catch (Exception ex) { if (PanelCurrent()) status.Text = ex.Message; }
        }
        // actionOwner allows one open at a time. Clicks on any row are ignored until the current
        // open finishes, and the finally block clears it even when the open fails.
        async Task OpenAsync(Button owner, JsonObject item)
        {
            if (actionOwner is not null || !PanelCurrent()) return;
            actionOwner = owner;
            try { await OpenInboxNotificationAsync(item); }
            catch (Exception ex) { if (PanelCurrent()) status.Text = ex.Message; }
            finally { actionOwner = null; }
        }
        // Skips items whose index is missing, non-integer or negative, and indices already loaded,
        // so overlapping pages never duplicate rows. The caption is the localized kind followed by
        // the snippet.
        void AddEntry(JsonObject item)
        {
            if (item["index"] is not JsonValue indexValue || !indexValue.TryGetValue<int>(out var index) ||
                index < 0 || entries.ContainsKey(index)) return;
            entries[index] = item;
            var source = Cydario.Core.Json.I(item["source"]);
            var caption = Localization.T(Cydario.Core.Json.Str(item["kind"], "")) + Cydario.Core.Json.Str(item["snippet"], "");
            var row = new DockPanel { Margin = new Thickness(0, 3, 0, 6) };
            var button = UiKit.Button(row, Localization.T("标记已读"), () => MarkReadAsync(new[] { index }), false);
            DockPanel.SetDock(button, Dock.Right);
            button.FontSize = 13; button.FontWeight = FontWeights.Normal; button.HorizontalAlignment = HorizontalAlignment.Right;
            // An item that is already read starts with a disabled button and the read label. An
            // enabled button is what markLoaded and the local read update treat as unread.
            button.IsEnabled = !Cydario.Core.Json.B(item["read"], false);
            if (!button.IsEnabled) button.Content = Localization.T("已读");
            AutomationProperties.SetName(button, source == 0
                ? Localization.T("标记确认通知已读")
                : FormattableString.Invariant($"{Localization.T("标记已读")}：{source}"));
            readControls[index] = button; markControls[index] = button; baseCaptions[index] = caption;
            // open is declared first so the click lambda can capture the variable and pass the
            // button itself once it is assigned.
            Button? open = null;
            open = UiKit.Button(row, caption, () => OpenAsync(open!, item), true);
            open.FontSize = 13; open.FontWeight = FontWeights.Normal;
            open.HorizontalAlignment = HorizontalAlignment.Stretch; open.HorizontalContentAlignment = HorizontalAlignment.Left;
            AutomationProperties.SetName(open, $"{Localization.T("打开")}{ChannelName(source)}：{caption}");
            notificationControls[index] = open;
            if (source == 0) acknowledged.Add(index);
            rowContainers[index] = row; rows.Children.Add(row);
        }
        // Clears every index-keyed map and the seen-cursor set and restarts paging at firstCursor.
        // markLoaded stays disabled until a page arrives.
        void ResetEntries()
        {
            entries.Clear(); readControls.Clear(); baseCaptions.Clear(); rowContainers.Clear();
            markControls.Clear(); notificationControls.Clear(); acknowledged.Clear(); cursors.Clear();
            rows.Children.Clear();
            loadedPages = 0;
            nextCursor = firstCursor; retryCursor = firstCursor;
            scopeText.Text = ""; noMatches.Visibility = Visibility.Collapsed;
            markLoaded!.IsEnabled = false;
        }
        // Runs only one load at a time. A second call only makes sure the loading message is
        // visible. retryCursor is set before the request so a failure can retry the same page.
        async Task LoadAsync(int? cursor)
        {
            if (!PanelCurrent()) return;
            if (loading)
            {
                status.Text = string.IsNullOrEmpty(status.Text) ? Localization.T("正在加载账号通知。") : status.Text;
                return;
            }
            loading = true;
            retryCursor = cursor;
            status.Text = Localization.T("正在加载账号通知。"); errors.Children.Clear();
            more!.IsEnabled = false; retry!.IsEnabled = false;
            try
            {
                // Filter and search text are read when the request is made, so the server returns
                // results for the current selection.
                var document = await api.LoadAsync(filter.SelectedIndex, search.Text ?? "", cursor);
                if (!PanelCurrent()) return;
                var page = (document?["notifications"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToArray();
                foreach (var item in page) AddEntry(item);
                int? next = null;
                // The next cursor must be an integer JSON value; anything else ends paging.
                // Example: pages returning cursors 20, 40, then 20 again fail on the third add.
                // That shows the duplicate message, sets next to null and hides load more.
                if (document?["cursor"] is JsonValue cursorValue && cursorValue.TryGetValue<int>(out var parsed)) next = parsed;
                if (next.HasValue && !cursors.Add(next.Value))
                { status.Text = Localization.T("服务器返回了重复的通知分页游标；已停止继续加载。"); next = null; }
                else status.Text = "";
                nextCursor = next;
                loadedPages++;
                scopeText.Text = Localization.T("已显示保存筛选的 {0} 页通知，当前页 {1} 项。", loadedPages, page.Length);
                // The no-matches text appears whenever no rows are shown, including when the
                // unread filter has removed every row.
                noMatches.Visibility = rows.Children.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                retry!.Visibility = Visibility.Collapsed;
                more!.Visibility = nextCursor.HasValue ? Visibility.Visible : Visibility.Collapsed;
                markLoaded!.IsEnabled = markControls.Values.Any(button => button.IsEnabled);
            }
            catch (Exception ex)
            {
                if (!PanelCurrent()) return;
                status.Text = ex.Message;
                retry!.Visibility = Visibility.Visible;
            }
            finally
            {
                // loading is always cleared. Re-enabling buttons, replaying deferred reads and
                // running a deferred reload happen only while the panel is current. The replay runs
                // after loading is false, so indices still missing are dropped instead of queued
                // again.
                loading = false;
                if (PanelCurrent())
                {
                    more!.IsEnabled = true; retry!.IsEnabled = true;
                    if (readsDuringLoad is not null) { var changed = readsDuringLoad; readsDuringLoad = null; MarkInboxIndicesReadLocally(changed); }
                    if (reloadPending) { reloadPending = false; Reload(); }
                }
            }
        }
        // A reload asked for while a page is loading is deferred until that load ends. Otherwise
        // it resets all state and loads the first page as a background task tied to this
        // connection and generation.
        void Reload()
        {
            if (!PanelCurrent()) return;
            if (loading) { reloadPending = true; return; }
            ResetEntries();
            ObserveBackgroundTask(connection, generation, () => LoadAsync(firstCursor));
        }
        // Updates every loaded notification that points at the changed message. It rebuilds the
        // snippet, caption and accessible name in the same way AddEntry does. Rows already removed
        // by the unread filter have no control, so only their JSON and caption change.
        void MessageChanged(int eventChannel, int eventMessage, JsonNode _)
        {
            if (!PanelCurrent()) return;
            foreach (var (index, notification) in entries)
            {
                if (Cydario.Core.Json.I(notification["store_channel_id"]) != eventChannel ||
                    Cydario.Core.Json.I(notification["store_message_id"]) != eventMessage) continue;
                notification["snippet"] = Messaging.MessageSearchText(eventChannel, eventMessage);
                var caption = Localization.T(Cydario.Core.Json.Str(notification["kind"], "")) + Cydario.Core.Json.Str(notification["snippet"], "");
                baseCaptions[index] = caption;
                if (notificationControls.TryGetValue(index, out var notificationControl))
                {
                    notificationControl.Content = caption;
                    AutomationProperties.SetName(notificationControl,
                        $"{Localization.T("打开")}{ChannelName(Cydario.Core.Json.I(notification["source"]))}：{caption}");
                }
            }
        }
        void ChannelAccessLost(int channel) { if (PanelCurrent()) revokedChannels.Add(channel); }
        void NotificationsRead(int[] indices) { if (PanelCurrent()) MarkInboxIndicesReadLocally(indices); }
        // The panel retires when the overlay becomes hidden or the host unloads. retired makes
        // PanelCurrent false, so pending loads and events stop touching the UI.
        void OverlayVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e) { if (e.NewValue is false) Retire(); }
        void HostUnloaded(object sender, RoutedEventArgs e) => Retire();
        // Removes each handler subscribed below, so a discarded panel no longer receives message,
        // access, read or visibility events.
        void Retire()
        {
            retired = true;
            _messageChanges.Changed -= MessageChanged;
            MessageChannelAccessLost -= ChannelAccessLost;
            InboxNotificationsRead -= NotificationsRead;
            SettingsOverlay.IsVisibleChanged -= OverlayVisibilityChanged;
            host.Unloaded -= HostUnloaded;
        }
        // Sends only indices whose button is still enabled, that is, loaded rows not yet read.
        markLoaded = UiKit.Button(host, Localization.T("将已加载的筛选结果标为已读"),
            () => MarkReadAsync(markControls.Where(pair => pair.Value.IsEnabled).Select(pair => pair.Key).ToArray()), false);
        markLoaded.IsEnabled = false;
        filter.SelectionChanged += (_, _) => Reload();
        // Every text change, including the clear button setting the text to empty, toggles the
        // clear button and triggers a reload.
        search.TextChanged += (_, _) => { clearSearch.Visibility = search.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible; Reload(); };
        clearSearch.Click += (_, _) => { search.Text = ""; search.Focus(); };
        // Load more reads nextCursor and retry reads retryCursor when clicked, not when the button
        // is created.
        more = UiKit.Button(host, Localization.T("加载更多"), () => LoadAsync(nextCursor), false);
        more.Visibility = Visibility.Collapsed;
        retry = UiKit.Button(host, Localization.T("重试"), () => LoadAsync(retryCursor), false);
        retry.Visibility = Visibility.Collapsed;
        _messageChanges.Changed += MessageChanged;
        MessageChannelAccessLost += ChannelAccessLost;
        InboxNotificationsRead += NotificationsRead;
        SettingsOverlay.IsVisibleChanged += OverlayVisibilityChanged;
        host.Unloaded += HostUnloaded;
        // Suspending marks the panel retired and returns a resume function. The panel stays
        // retired if it was retired before, if the host is unloaded, or if the resumed connection
        // is a different object. Otherwise loading continues from nextCursor, or from firstCursor
        // when there is none. Handlers stay subscribed but are ignored while retired.
        _suspendNotificationInbox = suspendedConnection =>
        {
            var wasRetired = retired;
            retired = true;
            return resumedConnection =>
            {
                retired = wasRetired || !host.IsLoaded || !ReferenceEquals(resumedConnection, connection);
                return retired ? Task.CompletedTask : LoadAsync(nextCursor ?? firstCursor);
            };
        };
        // Example: restore.Pages is 3 and the pages return cursors 20 and 40, giving three loads.
        // If the second load throws, retry becomes visible and the loop stops after one page. A
        // deferred reload that is loading the first page of a new filter or search also stops it.
        await LoadAsync(firstCursor);
        while (restore is not null && PanelCurrent() && loadedPages < restore.Pages && nextCursor is { } cursor &&
            retry.Visibility != Visibility.Visible && !loading)
            await LoadAsync(cursor);
    }
}
