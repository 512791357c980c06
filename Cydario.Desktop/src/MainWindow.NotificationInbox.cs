/*
 * Builds the notification inbox inside the settings panel as local functions sharing closure
 * state: loaded entries keyed by notification id, the ids known to be read, cursors already
 * consumed, a loading flag and a single action-owner token. LoadNext fetches a page through the
 * api delegates, checks it fully and only then merges it. Render rebuilds every card from that
 * state after each change, and MarkRead and openMessageAsync acknowledge notifications and
 * navigate to the message. Every await is followed by a Current() check that ties the view to the
 * connection, account, token, server and visible overlay captured at the start. Retire
 * unsubscribes the handlers, and suspend snapshots the view so a replacement connection can
 * rebuild it.
 */
using System.Windows.Controls;
using XamlAnimatedGif;
using System;
using Cydario.Core;
using Microsoft.Win32;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Packaging;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
namespace Cydario.Desktop;

public partial class MainWindow : Window
{
    // The notification inbox is server Account-private. Keep its loading,
    // read acknowledgement and immediate navigation bound to the exact
    // authenticated socket, Account, token and server that the list loaded.
    async Task RenderNotificationInboxAsync(Panel panel, ServerConnection connection, long generation,
        int? firstCursor = null, NotificationInboxView? restore = null)
    {
        // The context and server are captured once and compared with the window's live values in
        // ContextCurrent, so a later account, token or server change makes this inbox stale.
        var context = CaptureSurfaceContext();
        var server = _settings.Server;
        // Every delegate calls the captured connection rather than _server, so each reply belongs
        // to the socket the list was loaded on; Navigate's resolver returns a clone of the message
        // already fetched instead of asking the server again.
        var api = new NotificationInboxApi(
            Get: input => connection.QueryAsync("notifications.get", input),
            GetOne: messageId => connection.QueryAsync("messages.getOne",
                new { messageId }),
            Read: id => connection.MutateAsync("notifications.read",
                new { ids = new[] { id } }),
            Navigate: (raw, current) => NavigateBookmarkedMessageAsync(Json.Int(raw["id"]),
                _ => Task.FromResult<JsonNode?>(raw.DeepClone()),
                (channel, target) => NavigateToMessageAsync(channel, target, current), stillCurrent: current));

        // A restored view seeds the search text and the filter, so a rebuild after reconnecting
        // keeps what the user typed.
        var search = new TextBox { MinWidth = 360, MaxWidth = 720,
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new(14, 9, 14, 9), Margin = new(0, 6, 0, 0),
            Text = restore?.Search ?? "",
            ToolTip = Localization.T("支持频道或消息 搜索") };
        AutomationProperties.SetName(search, Localization.T("搜索消息通知"));
        var scopeText = new TextBlock { HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new(0, 5, 0, 0), Foreground = ThemeBrush("MutedBrush", Brushes.Gray),
            TextWrapping=TextWrapping.Wrap, MaxWidth=720 };
        var toolbar = new Grid(); toolbar.ColumnDefinitions.Add(new() { Width =
            new GridLength(1, GridUnitType.Star) });
        toolbar.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        toolbar.Children.Add(search);
        // Index 0 shows every loaded entry and index 1 only acknowledged ones, as checked in
        // Render.
        var filter = new ComboBox { MinWidth = 116, MaxHeight = 42,
            ItemsSource = new[] { Localization.T("全部通知"), Localization.T("已读通知") },
            SelectedIndex = restore?.Filter ?? 0,
            VerticalContentAlignment = VerticalAlignment.Center };
        Grid.SetColumn(filter, 1); toolbar.Children.Add(filter);
        var host = new StackPanel { Margin = new(0, 8, 0, 0) };
        host.Children.Add(toolbar); host.Children.Add(scopeText);
        var rows = new StackPanel { Margin = new(0, 12, 0, 0) };
        var noMatches = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new(0, 14, 0, 0), Visibility = Visibility.Collapsed,
            Text = Localization.T("不存在匹配数据。"), Foreground = ThemeBrush("MutedBrush", Brushes.Gray) };
        var status = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new(0, 18, 0, 0), Text = Localization.T("正在加载消息通知…"),
            Foreground = ThemeBrush("MutedBrush", Brushes.Gray) };
        var errors = new StackPanel { Margin = new(0, 12, 0, 0) };
        // Holds only notifications whose channel is in _allChannels, keyed by notification id.
        var entries = new Dictionary<int, JsonObject>();
        // Ids known to be read; entries are added only when the id is loaded or arriving in the
        // same page.
        var acknowledged = new HashSet<int>();
        // Cursors already loaded, used to reject a page whose next cursor would repeat one.
        var cursors = new HashSet<int>();
        // loading and actionOwner make a page load and a user action mutually exclusive;
        // actionOwner is a fresh object per action so each finally releases only its own claim.
        bool loading = false, retired = false; object? actionOwner = null;
        int? nextCursor = null, retryCursor = null;
        // Starts from the restored count and is saved in the snapshot that suspend takes.
        int loadedPages = restore?.Pages ?? 0;
        // Non-null only while a page request is in flight, collecting read events that arrive
        // meanwhile.
        HashSet<int>? readsDuringLoad = null;
        // The more button continues from nextCursor, while retry repeats the cursor of the request
        // that failed, which LoadNext stores in retryCursor.
        Button more = null!, retry = null!;
        more = PanelButton(Localization.T("加载更早的通知"), async _ => await LoadNext(nextCursor));
        retry = PanelButton(Localization.T("重试"), async _ => await LoadNext(retryCursor));
        host.Children.Add(rows); host.Children.Add(noMatches);
        host.Children.Add(status); host.Children.Add(errors);
        host.Children.Add(more); host.Children.Add(retry);
        panel.Children.Add(host);

        search.TextChanged += (_, _) => Render();
        filter.SelectionChanged += (_, _) => Render();
        // Each subscription here is undone in Retire; without that the handlers would keep
        // reacting for a retired view.
        _messageChanges.Changed += messageRemoved; MessageChannelAccessLost += accessLost;
        InboxNotificationsRead += notificationsRead;
        SettingsOverlay.IsVisibleChanged += hostChanged;
        host.Unloaded += hostUnloaded;
        // The window calls this with the outgoing connection when the connection changes.
        _suspendNotificationInbox = suspend;
        // The first load is not awaited; LoadNext catches its own errors.
        _ = LoadNext(firstCursor);

        bool ContextCurrent() => !_exit && ReferenceEquals(_server, connection) && connection.Connected
            && context.AccountId == _ownId && context.Token == _token && server == _settings.Server;
        bool InboxAttached() => SettingsBody.IsAncestorOf(panel);
        // Adds the retired flag, the overlay being visible and the host still being in the panel,
        // which a rebuild for a replacement connection removes.
        bool Current() => !retired && ContextCurrent() && InboxAttached()
            && SettingsOverlay.Visibility == Visibility.Visible && panel.Children.Contains(host);
        // Only checks a positive message id and that the channel is in _allChannels; for example
        // channel 7 missing from the list makes every notification in it invisible.
        bool MessageAnchorVisible(int channelId, int messageId)
            => messageId > 0 && _allChannels.Any(value => Json.Int(value["id"]) == channelId);

        // Only a null change is handled, dropping every notification for that channel and message;
        // a non-null change leaves entries as they are. The rebuild is queued on the dispatcher.
        void messageRemoved(int channelId, int messageId, JsonNode? change)
        {
            if (retired || !Current() || change != null) return;
            var changed = false;
            foreach (var id in entries.Where(pair => Json.Int(pair.Value["channelId"]) == channelId
                    && Json.Int(pair.Value["messageId"]) == messageId)
                .Select(pair => pair.Key).ToArray())
            {
                changed |= entries.Remove(id); acknowledged.Remove(id);
            }
            if (changed) Dispatcher.BeginInvoke((Action)Render);
        }
        // Losing access to a channel drops all of its loaded notifications and their read marks.
        void accessLost(int channelId)
        {
            if (retired || !Current()) return;
            var changed = false;
            foreach (var id in entries.Where(pair => Json.Int(pair.Value["channelId"]) == channelId)
                .Select(pair => pair.Key).ToArray())
            {
                changed |= entries.Remove(id); acknowledged.Remove(id);
            }
            if (changed) Dispatcher.BeginInvoke((Action)Render);
        }
        // Ids are also recorded for an in-flight page, whose entries are not in entries yet and
        // would otherwise miss this read event.
        void notificationsRead(int[] ids)
        {
            if (retired || !Current()) return;
            readsDuringLoad?.UnionWith(ids);
            var changed = false;
            foreach (var id in ids)
                if (entries.ContainsKey(id) && acknowledged.Add(id)) changed = true;
            if (changed) Render();
        }
        // Clears the window's suspend hook only while it still points at this instance's suspend,
        // since a newer inbox may have registered its own; delegate equality compares target and
        // method.
        void Retire()
        {
            retired = true;
            if (_suspendNotificationInbox == new Func<ServerConnection, Func<ServerConnection, Task>?>(suspend))
                _suspendNotificationInbox = null;
            _messageChanges.Changed -= messageRemoved; MessageChannelAccessLost -= accessLost;
            InboxNotificationsRead -= notificationsRead;
            SettingsOverlay.IsVisibleChanged -= hostChanged;
            host.Unloaded -= hostUnloaded;
        }
        // Returns null when the outgoing connection is not this view's or the view is stale;
        // otherwise it snapshots filter, search and page count, retires and blanks the view, and
        // returns a continuation for the replacement connection.
        Func<ServerConnection, Task>? suspend(ServerConnection previous)
        {
            if (!ReferenceEquals(previous, connection) || !Current()) return null;
            var view = new NotificationInboxView(filter.SelectedIndex, search.Text, loadedPages);
            Retire();
            host.IsEnabled = false; rows.Children.Clear(); errors.Children.Clear();
            scopeText.Text = ""; noMatches.Visibility = Visibility.Collapsed;
            status.Text = Localization.T("连接中断");
            return async replacement =>
            {
                // Current() cannot be used here because the view is already retired, so the
                // continuation checks the same conditions against the replacement connection
                // directly.
                if (_exit || !ReferenceEquals(_server, replacement) || !replacement.Connected
                    || context.AccountId != _ownId || context.Token != _token || server != _settings.Server
                    || !InboxAttached() || SettingsOverlay.Visibility != Visibility.Visible
                    || !panel.Children.Contains(host)) return;
                panel.Children.Remove(host);
                // The same first cursor is reused, so the rebuild starts from the same page with
                // the saved filter and search.
                await RenderNotificationInboxAsync(panel, replacement, generation, firstCursor, view);
            };
        }
        // Hiding the overlay retires the view for good; showing it again does not resubscribe.
        void hostChanged(object? sender, DependencyPropertyChangedEventArgs args)
        { if (SettingsOverlay.Visibility != Visibility.Visible) Retire(); }
        // Unloaded can fire while the view is still current, so it retires only when it is not.
        void hostUnloaded(object sender, RoutedEventArgs args) { if (!Current()) Retire(); }

        async Task LoadNext(int? cursor)
        {
            // A load is ignored while another load or a user action runs.
            if (!Current() || loading || actionOwner != null) return;
            loading = true; Render(); more.IsEnabled = retry.IsEnabled = false;
            retry.Visibility = Visibility.Collapsed; retryCursor = cursor; errors.Children.Clear();
            status.Text = Localization.T("正在加载消息通知…");
            // The set is also held locally, because the finally clears readsDuringLoad before the
            // merge could otherwise read it.
            var pendingReads = new HashSet<int>(); readsDuringLoad = pendingReads;
            try
            {
                var inbox = await api.Get(InboxPageInput(cursor));
                // Anything that changed during the request discards the reply without touching
                // state.
                if (!Current()) return;
                if (inbox is not JsonObject body || body["notifications"] is not JsonArray notifications)
                    throw new InvalidOperationException(Localization.T("未能读取完整的通知列表。请重新打开通知收件箱。"));
                int? next = null;
                // An absent or null nextCursor marks the last page; a present one must be a
                // positive integer.
                if (body["nextCursor"] != null)
                {
                    if (body["nextCursor"] is not JsonValue nextValue
                        || !nextValue.TryGetValue<int>(out var parsedNext) || parsedNext <= 0)
                        throw new InvalidOperationException(Localization.T("未能读取完整的通知列表。请重新打开通知收件箱。"));
                    next = parsedNext;
                }
                // Cursors must strictly decrease and never repeat: after cursor 50, a next of 50
                // or 60 fails, while the first page (null cursor) accepts any positive next. This
                // stops paging from looping.
                if (next != null && (next == cursor || cursors.Contains(next.Value)
                    || cursor != null && next >= cursor))
                    throw new InvalidOperationException(Localization.T("未能读取完整的通知列表。请重新打开通知收件箱。"));
                var page = new Dictionary<int, JsonObject>();
                foreach (var node in notifications)
                {
                    // One malformed item rejects the whole page; nothing is merged yet, so entries
                    // stay as they were.
                    if (node is not JsonObject item || Json.Int(item["id"]) <= 0 || Json.Int(item["messageId"]) <= 0
                        || Json.Int(item["channelId"]) <= 0)
                        throw new InvalidOperationException(Localization.T("未能读取完整的通知列表。请重新打开通知收件箱。"));
                    var notificationId = Json.Int(item["id"]);
                    // An id already loaded must keep its message and channel, otherwise the list
                    // is treated as inconsistent.
                    if (entries.TryGetValue(notificationId, out var existing)
                        && (Json.Int(existing["messageId"]) != Json.Int(item["messageId"])
                            || Json.Int(existing["channelId"]) != Json.Int(item["channelId"])))
                        throw new InvalidOperationException(Localization.T("未能读取完整的通知列表。请重新打开通知收件箱。"));
                    // Already-loaded ids and channels not in _allChannels are skipped; TryAdd
                    // keeps the first copy of an id repeated within the page.
                    if (MessageAnchorVisible(Json.Int(item["channelId"]), Json.Int(item["messageId"]))
                        && !entries.ContainsKey(notificationId))
                        page.TryAdd(notificationId, item.DeepClone().AsObject());
                }
                // A second pass marks read both new and already-loaded entries, from the server's
                // readAt or from read events seen during the request.
                foreach (var item in notifications.OfType<JsonObject>())
                {
                    var id = Json.Int(item["id"]);
                    if (item["readAt"] != null || pendingReads.Contains(id)) if (entries.ContainsKey(id) || page.ContainsKey(id)) acknowledged.Add(id);
                }
                // Merging happens only after every check passed, so a failed page adds nothing.
                foreach (var item in page) entries.Add(item.Key, item.Value);
                loadedPages++;
                // Only real cursors are recorded; the first page's null cursor is not.
                if (cursor is { } loadedCursor) cursors.Add(loadedCursor);
                nextCursor = next; status.Text = entries.Count == 0 ? Localization.T("当前没有消息通知。") : "";
                more.Visibility = next == null ? Visibility.Collapsed : Visibility.Visible;
            }
            catch (Exception error)
            {
                // On failure the more button is hidden and retry reuses the stored cursor of the
                // failed request.
                if (Current()) { status.Text = ""; ShowInboxError(error); retry.Visibility = Visibility.Visible; more.Visibility = Visibility.Collapsed; }
            }
            finally
            {
                readsDuringLoad = null;
                // Buttons are re-enabled and rerendered only if the view is still current.
                loading = false; if (Current()) { more.IsEnabled = retry.IsEnabled = true; Render(); }
            }
        }
        // Requests go one id at a time; the reply's ids array may name several notifications, and
        // only loaded ones are acknowledged. Ids read before an error stay acknowledged.
        async Task MarkRead(int[] ids)
        {
            if (!Current() || loading || actionOwner != null) return;
            var owner = new object(); actionOwner = owner; Render(); errors.Children.Clear();
            try
            {
                foreach (var id in ids)
                {
                    var reply = await api.Read(id);
                    if (!Current()) return;
                    if (reply?["ids"] is JsonArray readIds)
                        foreach (var readId in readIds)
                            if (entries.ContainsKey(Json.Int(readId))) acknowledged.Add(Json.Int(readId));
                }
            }
            catch (Exception error) { if (Current()) ShowInboxError(error); }
            finally { if (actionOwner == owner) { actionOwner = null; if (Current()) Render(); } }
        }
        // Rebuilds every card from entries on each call, so state changes need no incremental
        // updates.
        void Render()
        {
            if (!Current()) return; rows.Children.Clear();
            // Each space-separated term must appear, ignoring case, in the channel name joined
            // directly to the preview: "gen hello" matches channel "general" with preview "hello
            // there", and with channel "ab" and preview "cd" the term "bc" matches too.
            var terms = search.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // While a load or action runs, every card button is rendered disabled.
            var idle = !loading && actionOwner == null;
            foreach (var entry in entries.Values)
            {
                var channelName = _allChannels.FirstOrDefault(value => Json.Int(value["id"]) == Json.Int(entry["channelId"]))?["name"]?.ToString() ?? "";
                var text = $"{channelName}{entry["messagePreview"]}";
                if (!terms.All(term => text.Contains(term, StringComparison.OrdinalIgnoreCase))) continue;
                var id = Json.Int(entry["id"]); var channel = Json.Int(entry["channelId"]);
                var message = Json.Int(entry["messageId"]);
                var read = acknowledged.Contains(id);
                if (filter.SelectedIndex == 1 && !read) continue;
                ContextMenu? preferences = null;
                var messageButton = InboxButton(MessagePreview(entry["messagePreview"]?.GetValue<string>() ?? ""), openMessageAsync);
                Button notification = null!;
                notification = InboxButton(Localization.T("通知设置"), openPreferences);
                // An open preferences menu is closed when its button is hidden or disabled, for
                // example when a rerender starts an action.
                notification.IsVisibleChanged += (_, _) => { if (!notification.IsVisible && preferences != null) preferences.IsOpen = false; };
                notification.IsEnabledChanged += (_, _) => { if (!notification.IsEnabled && preferences != null) preferences.IsOpen = false; };
                // Passed to the menu as its check; every call re-verifies the context, the channel
                // and that nothing is busy.
                bool preferencesCurrent() => Current() && MessageAnchorVisible(channel, message) && !loading
                    && actionOwner == null && _allChannels.Any(value => Json.Int(value["id"]) == channel);
                Task openPreferences()
                {
                    if (!preferencesCurrent()) return Task.CompletedTask;
                    if (preferences != null) preferences.IsOpen = false;
                    preferences = new ContextMenu { PlacementTarget = notification };
                    AddNotificationMenu(preferences, channel, true);
                    preferences.IsOpen = true;
                    return Task.CompletedTask;
                }
                async Task openMessageAsync()
                {
                    // Navigation is refused while a modal host is open, besides the usual busy and
                    // context checks.
                    if (!Current() || !MessageAnchorVisible(channel, message) || loading || actionOwner != null || _modalHost != null) return;
                    var owner = new object(); actionOwner = owner; Render();
                    // Modal and search-drawer versions and the current channel are captured so
                    // navigation can tell whether the user did something else meanwhile.
                    errors.Children.Clear(); var ownClose = false; var modal = _modalOpenVersion; var drawer = _messageSearchDrawerOpenVersion; var origin = _channelId;
                    // Until the inbox has closed settings itself it requires Current(); afterwards
                    // it requires a collapsed overlay and the current channel still being the
                    // original one or the target. Any modal or drawer change cancels.
                    bool stillValidNavigation() => ContextCurrent() && InboxAttached() && MessageAnchorVisible(channel, message) && modal == _modalOpenVersion && drawer == _messageSearchDrawerOpenVersion && (!ownClose ? Current() : SettingsOverlay.Visibility == Visibility.Collapsed && (_channelId == origin || _channelId == channel));
                    try {
                        var target = await api.GetOne(message); if (!stillValidNavigation()) return;
                        // The fetched message must match both the notification's message id and
                        // its channel.
                        if (target == null || Json.Int(target["id"]) != message || Json.Int(target["channelId"]) != channel)
                            throw new InvalidOperationException(Localization.T("消息已删除或无权访问。"));
                        // An unread notification is marked read before leaving, and the reply must
                        // confirm this id.
                        if (!acknowledged.Contains(id))
                        {
                            var reply = await api.Read(id); if (!stillValidNavigation()) return;
                            if (!(reply?["ids"] is JsonArray ids && ids.Any(value => Json.Int(value) == id))) throw new InvalidOperationException(Localization.T("消息已删除或无权访问。"));
                            acknowledged.Add(id); Render();
                        }
                        // Navigation happens only if settings actually closed, after checking
                        // validity once more.
                        if (await TryCloseSettingsAsync(stillValidNavigation))
                        {
                            ownClose = true;
                            if (stillValidNavigation()) await api.Navigate(target, stillValidNavigation);
                        }
                    } catch (Exception error)
                    {
                        // While the inbox is still shown the error appears in it; after settings
                        // closed it becomes a warning notice.
                        if (Current()) ShowInboxError(error);
                        else if (stillValidNavigation()) Notice(UserError.Format(error), NoticeKind.Warning);
                    }
                    finally { if (actionOwner == owner) { actionOwner = null; if (Current()) Render(); } }
                }
                var card = new Border { BorderBrush = ThemeBrush("LineBrush", Brushes.DimGray), BorderThickness = new Thickness(1), Background = ThemeBrush("ElevatedBrush", Brushes.White), CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 0, 12, 8) };
                var grid = new Grid { Background = Brushes.Transparent, Margin = new Thickness(9) };
                // Channel names get a fixed 140-unit column, the preview takes the remaining width
                // and the actions size to content.
                grid.ColumnDefinitions.Add(new() { Width = new GridLength(140) });
                grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
                var channelText = new TextBlock { Text = channelName, Foreground = ThemeBrush("MutedBrush", Brushes.Gray),
                    VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new(0, 0, 8, 0) };
                var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                // The mark-read button is offered only for unread entries.
                if (!read) actions.Children.Add(InboxButton(Localization.T("标为已读"), () => MarkRead(new[] { id })));
                actions.Children.Add(notification);
                foreach (var button in actions.Children.OfType<Button>().Append(messageButton)) button.IsEnabled = idle;
                Grid.SetColumn(channelText, 0); grid.Children.Add(channelText);
                Grid.SetColumn(messageButton, 1); grid.Children.Add(messageButton);
                Grid.SetColumn(actions, 2); grid.Children.Add(actions);
                card.Child = grid; rows.Children.Add(card);
            }
            // The scope note appears only while search terms exist, because only loaded pages are
            // searched.
            scopeText.Text = terms.Length == 0 ? "" : Localization.T("仅搜索已加载的通知。");
            // Shown only when entries exist, no card survived and search text is present; an empty
            // result from the read filter alone shows nothing.
            noMatches.Visibility = entries.Count > 0 && rows.Children.Count == 0
                && search.Text.Trim().Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        // Replaces any earlier error so at most one message is displayed.
        void ShowInboxError(Exception error)
        {
            errors.Children.Clear();
            errors.Children.Add(new TextBlock { Text = UserError.Format(error), Foreground = ThemeBrush("DangerBrush", Brushes.DarkRed),
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new(0,8,0,0), TextWrapping = TextWrapping.Wrap });
        }
    }

    // Raised with the ids of notifications read elsewhere, so an open inbox marks them read too.
    private event Action<int[]>? InboxNotificationsRead;

    // The theme's brush under key, or fallback when the theme has none.
    Brush ThemeBrush(string key, Brush fallback) => TryFindResource(key) as Brush ?? fallback;

    // A toolbar button of the inbox; the action gets the button that was clicked.
    static Button PanelButton(string text, Func<Button, Task> click)
    {
        var button = UiKit.Button(text, null);
        button.Click += async (_, _) => await click(button);
        return button;
    }

    // A card button of the inbox; its content is text or a preview element.
    static Button InboxButton(object content, Func<Task> click)
    {
        var button = new Button { Content = content, Padding = new(10, 5, 10, 5), Margin = new(0, 0, 6, 0),
            HorizontalContentAlignment = HorizontalAlignment.Left };
        button.Click += async (_, _) => await click();
        return button;
    }

    // One line of the notified message, cut with an ellipsis when it is longer than the card.
    static TextBlock MessagePreview(string text) => new()
    {
        Text = text.ReplaceLineEndings(" "), TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis
    };

    // Closes the settings overlay as its close button does, while current still holds. False when
    // leaving was refused or the inbox went stale meanwhile.
    async Task<bool> TryCloseSettingsAsync(Func<bool> current)
    {
        if (!current() || !MayLeaveSettings()) return false;
        StopMicrophoneCheck();
        await ExitInspectionAsync();
        if (!current()) return false;
        SettingsOverlay.Visibility = Visibility.Collapsed;
        return true;
    }
}
