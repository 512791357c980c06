/*
 * Builds the bookmark list in the inbox drawer. It queries the server, or an offline hook, for
 * bookmarked messages and throws the reply away if the drawer, connection or bookmark store
 * changed in the meantime. It then renders a search box, a reminder filter, a match counter and
 * one card per message. The local Filter function shows and hides the cards and stores the query
 * and filter choice in fields, so both survive the rebuild that follows every removal or retry.
 * Load errors replace the list with a message and a retry button that calls this method again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Cydario.Core;
using Microsoft.Win32;

namespace Cydario.Desktop;

public partial class MainWindow
{
    // MARK: Bookmark identifiers and response application
    private async Task RefreshBookmarkListAsync(Func<Task<JsonNode?>>? offlineQuery = null)
    {
        // Rendering happens only while the bookmarks tab of the inbox drawer is open.
        if (!(_drawerMode == "inbox" && _inboxTab == "bookmarks") || _inboxBody is not { } body) return;
        // Each call takes a new load generation, so IsActiveDrawer rejects replies to earlier,
        // slower loads.
        var generation = ++_bookmarkLoadGeneration;
        var drawer = _drawerGeneration;
        var connection = _server;
        var owner = _bookmarks;
        var context = CaptureSurfaceContext();
        // A different bookmark store object means a different account or session, so the saved
        // search text and filter are reset.
        if (_bookmarkFilterOwner != owner)
        {
            _bookmarkFilterOwner = owner;
            _bookmarkFilterQuery = "";
            _bookmarkFilterIndex = 0;
        }
        body.Children.Clear();
        if (!SupportsServerFeature("messageBookmarks"))
        {
            body.Children.Add(UiKit.Text(Localization.T("当前服务器尚不支持消息书签。"), 13, "#F2F3F5"));
            return;
        }
        body.Children.Add(UiKit.Text(Localization.T("正在加载书签…"), 13, "#F2F3F5"));
        try
        {
            // The store revision taken before the query shows whether a local bookmark change
            // happened while the request was in flight.
            var beforeRevision = owner.Revision;
            // With no offline hook and no live connection this throws, and the catch below shows
            // the error with a retry button.
            var result = offlineQuery is not null
                ? await offlineQuery()
                : connection?.Connected == true
                    ? await connection.QueryAsync("messages.getBookmarks")
                    : throw new InvalidOperationException(Localization.T("尚未连接服务器。"));
            if (!IsActiveDrawer(generation, drawer, context, connection, owner, "inbox", 0))
            {
                return;
            }
            // A changed revision means the reply may lack that change, so the load fails rather
            // than show an outdated list.
            if (beforeRevision != owner.Revision) throw new InvalidOperationException(Localization.T("书签已在其他设备更新，请重试。"));
            if (result is not JsonArray messages) throw new InvalidOperationException(Localization.T("服务器返回的书签列表无效。"));
            ApplyBookmarkRows(messages, beforeRevision);
            RefreshBookmarkMenu();
            body.Children.Clear();
            if (messages.Count == 0) body.Children.Add(UiKit.Text(Localization.T("还没有书签。在消息菜单中选择“保存消息书签”，即可稍后回来阅读。"), 13, "#F2F3F5"));
            var dueReminders = _bookmarks.Reminders.Values.Count(reminder => reminder.Due(StatusNow));
            if (dueReminders > 0)
            {
                body.Children.Add(UiKit.Text(Localization.F("待处理提醒 · {0}", dueReminders), 14, "#F2F3F5"));
            }
            var search = UiKit.Input(body, Localization.T("搜索已保存消息"), _bookmarkFilterQuery, 200);
            var filters = SupportsServerFeature("bookmarkReminders")
                ? new[] { Localization.T("全部"), Localization.T("待处理提醒"), Localization.T("已设提醒"), Localization.T("无提醒") }
                : new[] { Localization.T("全部") };
            // The saved index may come from the four-option list; when reminders are unsupported
            // only one option exists, so a saved index of 3 is clamped to 0.
            _bookmarkFilterIndex = Math.Clamp(_bookmarkFilterIndex, 0, filters.Length - 1);
            var filter = UiKit.Select(body, Localization.T("筛选已保存消息"), filters, filters[_bookmarkFilterIndex]);
            // The focus move waits one yield so the change handlers run first, and it happens only
            // if both fields still hold the cleared values.
            UiKit.Button(body, Localization.T("清除搜索"), async () => { search.Text = ""; if (filter.SelectedIndex != 0) filter.SelectedIndex = 0; await UiKit.Yield(); if (ReferenceEquals(search.Text, "") && filter.SelectedIndex == 0) search.Focus(); });
            var count = UiKit.Text("", 12, "#F2F3F5");
            body.Children.Add(count);
            var empty = UiKit.Text(Localization.T("没有匹配的已保存消息，请更换筛选或搜索词。"), 13, "#F2F3F5");
            empty.TextWrapping = TextWrapping.Wrap;
            body.Children.Add(empty);
            var cards = new List<(int Id, string SearchText, StackPanel Card)>();
            // Entries are grouped by whether their reminder is due; OrderByDescending is stable,
            // so each group keeps the server's order.
            foreach (var item in messages.OrderByDescending(entry => _bookmarks.Reminders.TryGetValue(Json.Int(entry?["message"]?["id"], 0), out var reminder) && reminder.Due(StatusNow)))
            {
                // Entries without a positive message id and channel id cannot be opened, so they
                // get no card.
                if (item?["message"] is not JsonObject message || Json.Int(message["id"], 0) <= 0 || Json.Int(message["channelId"], 0) <= 0) continue;
                var id = Json.Int(message["id"], 0);
                var channel = Json.Int(message["channelId"], 0);
                var content = MessageItem.PlainText(Json.Str(message["content"], ""));
                if (string.IsNullOrWhiteSpace(content)) content = Localization.T("附件消息");
                var card = new StackPanel { Margin = new Thickness(0, 5, 0, 10) };
                var open = new Button { Content = new TextBlock { Text = UserName(Json.Int(message["userId"], 0)) + " · " + content, TextWrapping = TextWrapping.Wrap, MaxHeight = 100 }, Padding = new Thickness(10), HorizontalContentAlignment = HorizontalAlignment.Left, ToolTip = Localization.T("打开原消息") };
                open.Click += (_, _) => _ = Safe(() => NavigateBookmarkedMessageAsync(id), false);
                card.Children.Add(open);
                // A bookmark whose save is still running starts with its remove button disabled.
                var remove = new Button { Content = Localization.T("取消书签"), HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(7, 4, 7, 4), IsEnabled = !_bookmarkBusy.Contains(id) };
                // After unbookmarking, the whole list is rebuilt; errors go to a toast and the
                // button is always re-enabled.
                remove.Click += async (_, _) => { remove.IsEnabled = false; try { await SetMessageBookmarkAsync(id, false); await RefreshBookmarkListAsync(); } catch (Exception error) { await Toast(UserError.Format(error)); } finally { remove.IsEnabled = true; } };
                card.Children.Add(remove);
                AddBookmarkReminderControls(card, id);
                body.Children.Add(card);
                // The search text joins message text, author name and channel name, so a query
                // matches any of the three.
                cards.Add((id, content + " " + UserName(Json.Int(message["userId"], 0)) + " " + (_allChannels.FirstOrDefault(item => Json.Int(item["id"], 0) == channel) is { } found ? Json.Str(found["name"], "") : ""), card));
            }
            void Filter()
            {
                var needle = search.Text.Trim();
                var due = _bookmarks.Reminders.Values.Count(reminder => reminder.Due(StatusNow));
                // Only a changed query updates the tab's last text block. It shows search matches
                // over the total, then the due count, for example "2/7 · 1", and this count
                // ignores the reminder filter.
                if (needle != _bookmarkFilterQuery)
                {
                    var tabBar = _inboxTabBar;
                    var tab = tabBar is null ? null : tabBar.Children.OfType<Button>().FirstOrDefault(button => ReferenceEquals(button.Tag, "bookmarks"));
                    if (tab?.Content is StackPanel content && content.Children.OfType<TextBlock>().LastOrDefault() is { } elapsed)
                    {
                        elapsed.Text = $"{cards.Count(item => item.SearchText.Contains(needle, StringComparison.CurrentCultureIgnoreCase))}/{cards.Count} · {due}";
                    }
                }
                _bookmarkFilterQuery = needle;
                _bookmarkFilterIndex = filter.SelectedIndex;
                var pending = filter.SelectedIndex == 1;
                var any = filter.SelectedIndex == 2;
                var visible = 0;
                foreach (var item in cards)
                {
                    _bookmarks.Reminders.TryGetValue(item.Id, out var reminder);
                    // Index 0 shows all cards, 1 only due reminders, 2 any reminder, and 3 only
                    // bookmarks without a reminder.
                    var matchesFilter = filter.SelectedIndex == 0 || pending && reminder?.Due(StatusNow) == true || any && reminder is not null || !any && !pending && reminder is null;
                    var match = matchesFilter && (needle.Length == 0 || item.SearchText.Contains(needle, StringComparison.CurrentCultureIgnoreCase));
                    item.Card.Visibility = match ? Visibility.Visible : Visibility.Collapsed;
                    if (match) visible++;
                }
                count.Text = Localization.F("{0} / {1}", visible, cards.Count);
                // The no-match text appears only when cards exist, because an empty list already
                // shows its own message.
                empty.Visibility = cards.Count > 0 && visible == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            search.TextChanged += (_, _) => Filter();
            filter.SelectionChanged += (_, _) => Filter();
            // Runs once so the restored query and filter apply before the user types.
            Filter();
        }
        catch (Exception error)
        {
            // A stale load leaves the UI alone, because a newer load or another drawer now owns
            // it.
            if (!IsActiveDrawer(generation, drawer, context, connection, owner, "inbox", 0))
            {
                return;
            }
            body.Children.Clear();
            body.Children.Add(UiKit.Text(Localization.T("书签暂时无法加载：") + UserError.Format(error), 13, "#F2F3F5"));
            UiKit.Button(body, Localization.T("重试"), () => RefreshBookmarkListAsync());
            AppLog.Write("bookmarks-load", error.Message);
        }
    }
}
