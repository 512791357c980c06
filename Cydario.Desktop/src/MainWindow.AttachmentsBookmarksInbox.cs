/*
 * Handles attachment downloads, bookmarks and the inbox drawer for the main window. An attachment
 * download sends a bearer-authorised GET request. If the attachment's access link has expired or
 * is rejected, the message is fetched again and its refreshed file list is passed to every view
 * that holds it. Bookmark changes go to the server one at a time through a gate, and the reply is
 * applied to the shared bookmark state with a revision check. The inbox drawer renders unread
 * entries or bookmarks into `_inboxBody`. Before each await, the async methods save the current
 * connection, generation counters or surface context, and they drop the result afterwards if any
 * of these has changed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;
using Cydario.Core;
using WinForms = System.Windows.Forms;

namespace Cydario.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Returns a response whose headers have been read but whose body has not. The caller owns the
    /// response and must dispose it. If the stored expiry has passed and the attachment carries an
    /// access token, the link is renewed before the first request.
    /// </summary>
    private async Task<HttpResponseMessage> RequestAttachmentAsync(HttpClient http, AttachmentItem attachment, Func<bool> current, CancellationToken cancellation = default)
    {
        var token = _token;
        // The expiry is a Unix time in milliseconds. A missing value parses to 0 and skips the
        // early renewal, so an expired link is then found only through the server's status code.
        var expires = Json.Long(attachment.Data["_accessTokenExpiresAt"], 0);
        if (expires > 0 && expires <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            && !string.IsNullOrEmpty(Json.Str(attachment.Data["_accessToken"])))
        {
            if (!await RenewAttachmentAsync(attachment, current, cancellation))
                throw new InvalidOperationException(Localization.T("无法刷新附件，请重新打开消息。"));
        }
        // At most two sends. The first may end in a rejection that triggers a renewal, and a
        // second rejection throws.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            cancellation.ThrowIfCancellationRequested();
            // `current()` lets the caller give up once the attachment view no longer matches, and
            // this is reported as a cancellation.
            if (!current()) throw new OperationCanceledException();
            // The address is computed again on each attempt because a renewal rewrites
            // `attachment.Data`, so the retry uses the new link.
            var address = MediaStore.FileUri(attachment.Data);
            using var request = new HttpRequestMessage(HttpMethod.Get, address);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation);
            try
            {
                if (!current()) throw new OperationCanceledException();
                var status = response.StatusCode;
                // These four statuses count as an expired link only for token-protected
                // attachments. Any other failure status goes on to `EnsureSuccessStatusCode` and
                // throws there.
                if ((status == HttpStatusCode.Unauthorized || status == HttpStatusCode.Forbidden
                    || status == HttpStatusCode.NotFound || status == HttpStatusCode.Gone)
                    && !string.IsNullOrEmpty(Json.Str(attachment.Data["_accessToken"])))
                {
                    response.Dispose();
                    // If the address has changed since this request was built, another caller has
                    // already renewed the link, so the loop just retries with the new address. On
                    // the second attempt, any rejection is final.
                    if (attempt > 0 || (address == MediaStore.FileUri(attachment.Data)
                        && !await RenewAttachmentAsync(attachment, current, cancellation)))
                        throw new InvalidOperationException(Localization.T("无法刷新附件，请重新打开消息。"));
                    continue;
                }
                response.EnsureSuccessStatusCode();
                // The request asks for the whole file, so a partial or ranged reply would leave a
                // truncated download and is rejected.
                if (response.StatusCode == HttpStatusCode.PartialContent
                    || response.Content.Headers.Contains("Content-Range"))
                    throw new IOException(Localization.T("附件下载不完整，请重试。"));
                return response;
            }
            catch
            {
                // The response is disposed on every failure path. Only a successful return hands
                // it to the caller.
                response.Dispose();
                throw;
            }
        }
        throw new InvalidOperationException(Localization.T("无法刷新附件，请重新打开消息。"));
    }

    /// <summary>
    /// Pushes a new file list everywhere it is held: the open attachment, the given message item
    /// (when one is given), the retained page for the channel, and the change journal. Later page
    /// rebuilds therefore see the same files.
    /// </summary>
    private void ApplyRefreshedAttachmentFiles(int channelId, int messageId, MessageItem? source, JsonArray files)
    {
        ReconcileOpenAttachment(channelId, messageId, files);
        source?.ReplaceAttachmentFiles(files);
        InvalidateRetainedMessagePage(channelId, true);
        _messageChanges.RecordAttachments(channelId, messageId, files);
    }

    /// <summary>
    /// The retry button carries in its Tag the image it retries.
    /// </summary>
    private async void RetryAttachmentImage_Click(object sender, RoutedEventArgs args)
    {
        if (sender is Button { Tag: RemoteImage image })
            await image.RetryAttachmentImageAsync();
    }

    /// <summary>
    /// Only the Unavailable preview state is treated as a media failure. Other state changes are
    /// ignored.
    /// </summary>
    private void AttachmentImageStateChanged(object? sender, EventArgs args)
    {
        if (sender is RemoteImage image && image.PreviewState == RemoteImage.PlainPreviewState.Unavailable)
            AttachmentMediaFailed(sender, args);
    }

    /// <summary>
    /// Starts a silent attachment refresh when inline media fails. It acts only on token-protected
    /// attachments, and at most once for each message, so a link that keeps failing cannot loop
    /// through refreshes.
    /// </summary>
    private async void AttachmentMediaFailed(object? sender, EventArgs args)
    {
        if (sender is not FrameworkElement element || element.DataContext is not AttachmentItem attachment
            || string.IsNullOrEmpty(Json.Str(attachment.Data["_accessToken"]))) return;
        DependencyObject? node = element;
        MessageItem? message = null;
        while (node != null)
        {
            if (node is FrameworkElement content && content.DataContext is MessageItem owner)
            {
                message = owner;
                break;
            }
            // `VisualTreeHelper.GetParent` accepts only visuals, so non-visual elements are walked
            // through the logical tree instead.
            node = node is Visual
                ? VisualTreeHelper.GetParent(node)
                : LogicalTreeHelper.GetParent(node);
        }
        // Stops if the message is stale, is already being refreshed, or has already had its one
        // automatic refresh.
        if (message == null || !MessageEntryCurrent(message) || _refreshingAttachments.Contains(message)
            || _autoRefreshedAttachments.TryGetValue(message, out _)) return;
        // The message is recorded before the await, so failures raised while the refresh runs do
        // not start another one.
        _autoRefreshedAttachments.Add(message, new object());
        await Safe(Localization.T("刷新消息附件"), () => RefreshMessageAttachmentsAsync(message, notify: false));
    }

    /// <summary>
    /// Fetches the full message again and replaces its attachment files.
    /// `_refreshingAttachments.Add` returns false while a refresh for the same message is running,
    /// which prevents duplicate work.
    /// </summary>
    private async Task RefreshMessageAttachmentsAsync(MessageItem message, bool notify = true)
    {
        if (!MessageEntryCurrent(message) || !_refreshingAttachments.Add(message)) return;
        var generation = _server;
        var context = CaptureSurfaceContext();
        var channelId = Json.Int(message.Data["channelId"], 0);
        var accessRevision = _messageChannelAccessRevision;
        var permissionRevision = _messageChannelPermissionRevision;
        var originalFiles = message.Data["files"]?.DeepClone();
        bool ContinueMessageOperation() => ReferenceEquals(_server, generation) && context.SameSession(this)
            && accessRevision == _messageChannelAccessRevision && permissionRevision == _messageChannelPermissionRevision
            && MessageEntryCurrent(message);
        try
        {
            if (generation?.Connected != true)
                throw new InvalidOperationException(Localization.T("尚未连接服务器。"));
            var complete = await generation.QueryAsync("messages.getOne", new { messageId = message.Id });
            // The UI may have moved on during the query. In that case the reply is dropped without
            // applying anything.
            if (!ContinueMessageOperation()) return;
            // The reply must describe the same message in the same channel. Otherwise its files
            // could be attached to the wrong message.
            if (complete == null || Json.Int(complete["id"], 0) != message.Id
                || Json.Int(complete["channelId"], 0) != Json.Int(message.Data["channelId"], 0))
                throw new InvalidOperationException(Localization.T("无法刷新附件，请重新打开消息。"));
            // A null result means the reply lacks a usable complete file list, and this is treated
            // as a failure.
            var completeFiles = MessageChangeJournal.CompleteAttachmentFiles(complete);
            if (completeFiles == null)
                throw new InvalidOperationException(Localization.T("无法刷新附件，请重新打开消息。"));
            ApplyRefreshedAttachmentFiles(channelId, message.Id, message, completeFiles);
            if (notify) Notice(Localization.T("附件链接已刷新。"), NoticeKind.Success);
        }
        catch (RpcException error) when (error.Code == "FORBIDDEN" || error.Code == "UNAUTHORIZED"
            || error.Code == "NOT_FOUND")
        {
            // When access is denied or the message is gone, an empty file list is applied, so
            // every attachment of the message is dropped from all views.
            if (!ContinueMessageOperation()) return;
            ApplyRefreshedAttachmentFiles(channelId, message.Id, message, new JsonArray());
            if (notify) Notice(Localization.T("无法刷新附件，请重新打开消息。"), NoticeKind.Warning);
        }
        finally
        {
            // The message is removed in `finally`, so a later refresh can run even after an error.
            _refreshingAttachments.Remove(message);
        }
    }

    /// <summary>
    /// Clears the state that refers to a deleted message. Drawers showing its poll voters or
    /// reactions are closed. If it was bookmarked, the bookmark list is rebuilt locally without it
    /// and applied with no expected revision.
    /// </summary>
    private void BookmarkMessageDeleted(int messageId)
    {
        InvalidateMessageSearchAccess(messageId);
        if (_drawerMode == "poll-voters" && _pollVotersMessageId == messageId)
            CloseDrawer();
        if (_drawerMode == "reactions" && _reactionDetailsMessage == messageId)
            CloseDrawer();
        if (!_bookmarks.Contains(messageId)) return;
        ApplyBookmarkState(new JsonObject
        {
            ["bookmarkMessageIds"] = new JsonArray(_bookmarks.Ids.Where(id => id != messageId)
                .Select(id => JsonValue.Create(id)).ToArray()),
        });
    }

    /// <summary>
    /// Checks the bookmark list again against the server, or against `offlineQuery` when one is
    /// supplied. An offline query allows this to run without a live connection.
    /// </summary>
    private async Task RefreshBookmarkAccessAsync(Func<Task<JsonNode?>>? offlineQuery = null)
    {
        InvalidateMessageSearchAccess();
        var connection = _server;
        if (!SupportsServerFeature("messageBookmarks")
            || (offlineQuery == null && connection?.Connected != true)) return;
        if (_drawerMode == "inbox" && _inboxTab == "bookmarks" && _inboxBody is { } placeholder)
        {
            // Advancing the view generation, which the unread renderer also uses, marks any inbox
            // render already in flight as outdated before the placeholder replaces the tab
            // content.
            ++_bookmarkLoadGeneration;
            placeholder.Children.Clear();
            placeholder.Children.Add(UiKit.Text(Localization.T("正在重新验证书签权限…"),
                13, "#F2F3F5"));
        }
        var state = _bookmarks;
        var revision = state.Revision;
        var access = ++_bookmarkAccessGeneration;
        try
        {
            var data = offlineQuery != null
                ? await offlineQuery()
                : await connection!.QueryAsync("messages.getBookmarks");
            // The result is discarded if the connection was replaced, the bookmark state object
            // was swapped, a newer access check started, or the local revision changed while the
            // query ran.
            if (!ReferenceEquals(_server, connection) || !ReferenceEquals(state, _bookmarks)
                || access != _bookmarkAccessGeneration || revision != state.Revision) return;
            if (data is not JsonArray rows) throw new InvalidOperationException(
                Localization.T("服务器返回的书签列表无效。"));
            ApplyBookmarkRows(rows, revision);
            RefreshBookmarkMenu();
            // In offline mode the tab is reloaded from a copy of the same rows instead of querying
            // again. With a live connection, null lets the tab do its own query.
            if (_drawerMode == "inbox" && _inboxTab == "bookmarks")
                await RefreshBookmarkListAsync(offlineQuery == null ? null
                    : () => Task.FromResult<JsonNode?>(rows.DeepClone()));
        }
        catch (Exception error)
        {
            AppLog.Write("bookmarks-access", error.Message);
            // After a failure, the tab is still reloaded on the same connection so the placeholder
            // does not stay on screen.
            if (ReferenceEquals(_server, connection) && _drawerMode == "inbox" && _inboxTab == "bookmarks")
                await RefreshBookmarkListAsync(offlineQuery);
        }
    }

    /// <summary>
    /// When `Apply` returns false, nothing else is refreshed. Otherwise the menu, the reminders and
    /// an open bookmark tab are updated. The tab reload is started without being awaited.
    /// </summary>
    private void ApplyBookmarkState(JsonNode? data, long? expectedRevision = null)
    {
        if (!_bookmarks.Apply(data?["bookmarkMessageIds"], expectedRevision,
            data?["bookmarkReminders"])) return;
        RefreshBookmarkMenu();
        CheckBookmarkReminders();
        if (_drawerMode == "inbox" && _inboxTab == "bookmarks") _ = RefreshBookmarkListAsync();
    }

    /// <summary>
    /// Updates the bookmark entries already in the message action menu, found by their
    /// `BookmarkMenuTag`. Each entry is disabled when the server lacks the feature or a change for
    /// that message is still pending.
    /// </summary>
    private void RefreshBookmarkMenu()
    {
        foreach (MenuItem item in _messageActionMenu?.Items.OfType<MenuItem>() ?? [])
            if (item.Tag is BookmarkMenuTag tag)
            {
                item.Header = _bookmarks.Contains(tag.MessageId)
                    ? Localization.T("取消消息书签") : Localization.T("保存消息书签");
                item.IsEnabled = SupportsServerFeature("messageBookmarks")
                    && !_bookmarkBusy.Contains(tag.MessageId);
            }
    }

    /// <summary>
    /// Adds a bookmark toggle and its reminder entries to a context menu.
    /// </summary>
    private void AddBookmarkMenu(ContextMenu menu, MessageItem message, Func<bool>? current = null)
    {
        var item = new MenuItem
        {
            Header = _bookmarks.Contains(message.Id)
                ? Localization.T("取消消息书签") : Localization.T("保存消息书签"),
            Tag = new BookmarkMenuTag(message.Id),
            IsEnabled = SupportsServerFeature("messageBookmarks") && !_bookmarkBusy.Contains(message.Id),
        };
        if (!SupportsServerFeature("messageBookmarks"))
            item.ToolTip = Localization.T("当前服务器尚不支持消息书签。");
        // The save-or-remove direction is read from the bookmark set at click time, not when the
        // menu was built.
        item.Click += async (_, _) => await Safe(Localization.T("修改消息书签"),
            () => SetMessageBookmarkAsync(message.Id, !_bookmarks.Contains(message.Id)));
        menu.Items.Add(item);
        AddBookmarkReminderMenu(menu, message.Id, current);
    }

    /// <summary>
    /// Saves or removes one bookmark on the server. The per-message busy set ignores repeat clicks
    /// while a change is pending. `_bookmarkSaveGate` makes changes run one at a time, so each one
    /// applies against the revision it started from.
    /// </summary>
    private async Task SetMessageBookmarkAsync(int messageId, bool saved)
    {
        if (!SupportsServerFeature("messageBookmarks"))
            throw new InvalidOperationException(Localization.T("当前服务器尚不支持消息书签，请更新服务器。"));
        var connection = _server;
        if (connection?.Connected != true) throw new InvalidOperationException(Localization.T("尚未连接服务器。"));
        // The busy set is saved locally so that `finally` removes the id from the same set, even
        // if `_bookmarkBusy` has been replaced in the meantime.
        var busy = _bookmarkBusy;
        if (!busy.Add(messageId)) return;
        RefreshBookmarkMenu();
        try
        {
            await _bookmarkSaveGate.WaitAsync();
            try
            {
                // The connection may have changed while this call waited at the gate.
                if (!ReferenceEquals(connection, _server)) return;
                var state = _bookmarks;
                var revision = state.Revision;
                var data = await connection.MutateAsync("messages.setBookmark",
                    new { messageId, saved });
                if (!ReferenceEquals(connection, _server) || !ReferenceEquals(state, _bookmarks)) return;
                // The reply must carry the full id list. Without it, the local state cannot be
                // confirmed.
                if (data?["bookmarkMessageIds"] is not JsonArray)
                    throw new InvalidOperationException(Localization.T("服务器未确认书签状态，请重试。"));
                // The revision read before the mutation is passed on, so the reply does not
                // overwrite a local change made while the call ran.
                ApplyBookmarkState(data, revision);
                Notice(saved ? Localization.T("消息已保存到收件箱的书签页。") : Localization.T("已取消消息书签。"),
                    NoticeKind.Success);
            }
            finally { _bookmarkSaveGate.Release(); }
        }
        catch (RpcException error) when (error.Code == "NOT_FOUND" || error.Code == "FORBIDDEN")
        {
            // Access errors are rethrown with a readable message, and the server error is kept as
            // the inner exception.
            throw new InvalidOperationException(Localization.T(
                "消息已删除、无权访问，或服务器不支持书签。请刷新后重试。"), error);
        }
        finally
        {
            // If the busy set has been replaced, the menu now reflects other state and is not
            // refreshed.
            busy.Remove(messageId);
            if (ReferenceEquals(busy, _bookmarkBusy))
                RefreshBookmarkMenu();
        }
    }

    private void ShowInboxPanel(string initialTab = "unread")
    {
        ShowInboxPanel(initialTab, null);
    }

    /// <summary>
    /// Builds the inbox drawer with two tab buttons and a shared body panel, then opens the
    /// requested tab. The saved surface context, account generation and server make later tab
    /// clicks do nothing once the surface has changed.
    /// </summary>
    private void ShowInboxPanel(string initialTab, InboxUnreadApi? unreadApi)
    {
        var panel = (Panel)OpenDrawer(Localization.T("收件箱"), "inbox");
        var context = CaptureSurfaceContext();
        var account = _cloudAccountGeneration;
        var server = _settings.Server;
        var tabs = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 14) };
        panel.Children.Add(tabs);
        var unread = new Button
        {
            Content = Localization.T("未读"),
            Padding = new Thickness(15, 7, 15, 7),
            Margin = new Thickness(0, 0, 7, 0),
        };
        var saved = new Button
        {
            Content = Localization.T("书签"),
            Padding = new Thickness(15, 7, 15, 7),
            Tag = "bookmarks",
        };
        tabs.Children.Add(unread);
        tabs.Children.Add(saved);
        _inboxTabBar = tabs;
        // The bookmark tab button is kept so that its label can be updated from outside this
        // method.
        _bookmarkTabButton = saved;
        UpdateBookmarkTabLabel();
        _inboxBody = new StackPanel();
        panel.Children.Add(_inboxBody);
        unread.Click += (_, _) => _ = SelectInboxTab("unread");
        saved.Click += (_, _) => _ = SelectInboxTab("bookmarks");
        _ = SelectInboxTab(initialTab);

        async Task SelectInboxTab(string tab)
        {
            // Also ignores clicks from a drawer that has since been replaced by another panel.
            if (!IsSurfaceCurrent(context, account, server)
                || _inboxBody == null || !ReferenceEquals(panel, (DrawerContent.Content as ScrollViewer)?.Content)) return;
            _inboxTab = tab;
            if (tab == "bookmarks") await Safe(Localization.T("加载消息书签"), () => RefreshBookmarkListAsync());
            else RenderInboxUnread(unreadApi);
        }
    }

    /// <summary>
    /// Renders the unread tab, but only while the inbox drawer shows that tab. Advancing
    /// `_bookmarkLoadGeneration` supersedes a pending bookmark load that could otherwise write into
    /// the same body.
    /// </summary>
    private void RenderInboxUnread(InboxUnreadApi? api = null)
    {
        if (_inboxBody is not { } inbox || _drawerMode != "inbox" || _inboxTab != "unread") return;
        api ??= InboxUnreadActions();
        var view = ++_bookmarkLoadGeneration;
        inbox.Children.Clear();
        var context = CaptureSurfaceContext();
        var account = _cloudAccountGeneration;
        var server = _settings.Server;
        var modal = _modalOpenVersion;
        var drawerOpen = _messageSearchDrawerOpenVersion;
        // The navigation catalog is built from copies of the conversations, a map from user id to
        // name, and the current unread counts. It is then filtered with an empty query and the
        // flag set to true.
        var entries = NavigationCatalog.Filter(NavigationCatalog.Build(_bootstrap ?? new JsonObject(),
            new JsonArray(_conversations.Select(c => c?.DeepClone()).ToArray<JsonNode?>()),
            _users.ToDictionary(p => p.Key, p => Json.Str(p.Value["name"])),
            _unread.Keys.ToDictionary(id => id, id => _unread[id]), _readState.ManualChannels), "", true);
        if (entries.Count == 0)
        {
            inbox.Children.Add(UiKit.Text(Localization.T("当前没有未读消息。"), 13, "#F2F3F5"));
            return;
        }
        foreach (var entry in entries)
        {
            var label = $"{entry.Name}  {entry.Badge}";
            var item = new Button
            {
                Content = new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap },
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 3, 0, 3),
                Padding = new Thickness(10),
                ToolTip = entry.Context + " · " + entry.BadgeHint,
            };
            AutomationProperties.SetName(item, label);
            // Closes the drawer, then opens the entry through the API while the session, account
            // and server it was clicked in are unchanged.
            item.Click += (_, _) => _ = Safe(() => api.Navigate(entry,
                () => context.SameSession(this) && _cloudAccountGeneration == account && _settings.Server == server, CloseDrawer));
            inbox.Children.Add(item);
        }
    }

    /// <summary>
    /// Opens the message behind a bookmark. Optional delegates can replace the lookup, navigation,
    /// thread opening, currency check and drawer close. For example, if reply 42 has parent 40 in
    /// channel 7, the method calls navigate(7, 40) and then opens the thread focused on 42. For
    /// top-level message 42, it calls navigate(7, 42) only.
    /// </summary>
    private async Task NavigateBookmarkedMessageAsync(int id, Func<int, Task<JsonNode?>>? lookup = null,
        Func<int, int?, Task>? navigate = null, Func<MessageItem, int?, Task>? thread = null,
        Func<bool>? stillCurrent = null, Action? closeDrawer = null)
    {
        var connection = _server;
        var generation = _drawerGeneration;
        var originalChannel = _channelId;
        var context = CaptureSurfaceContext();
        var account = _cloudAccountGeneration;
        var server = _settings.Server;
        var originalLoad = _loadGeneration;
        var originalNavigation = _socialNavigationGeneration;
        bool Continue() => stillCurrent?.Invoke() != false && context.SameSession(this)
            && _cloudAccountGeneration == account && _settings.Server == server;
        if (!Continue()) return;
        var message = lookup != null ? await lookup(id)
            : (connection?.Connected == true ? await connection.QueryAsync("messages.getOne", new { messageId = id })
                : throw new InvalidOperationException(Localization.T("尚未连接服务器。")));
        // Once the lookup returns, the method stops if the drawer, channel, page load or social
        // navigation changed meanwhile, because the user has already moved elsewhere.
        if (!Continue() || generation != _drawerGeneration || originalChannel != _channelId
            || originalLoad != _loadGeneration || originalNavigation != _socialNavigationGeneration) return;
        // A missing message, a different id or a non-positive channel means the message was
        // deleted or cannot be reached.
        if (message == null || Json.Int(message["id"], 0) != id || Json.Int(message["channelId"], 0) <= 0)
            throw new InvalidOperationException(Localization.T("消息已删除或无权访问。"));
        var channel = Json.Int(message["channelId"], 0);
        var parent = Json.Int(message["parentMessageId"], 0);
        (closeDrawer ?? CloseDrawer)();
        if (!Continue()) return;
        if (navigate != null) await navigate(channel, parent > 0 ? parent : id);
        else await NavigateToMessageAsync(channel, parent > 0 ? parent : id, Continue);
        // The thread is opened only if navigation actually ended in the message's channel.
        if (!Continue() || _channelId != channel) return;
        if (parent > 0)
        {
            var item = MakeMessage(message);
            if (thread != null) await thread(item, id);
            else await ShowThreadAsync(item, targetMessageId: id);
        }
    }

    private event Action<int>? MessageChannelAccessLost;
    private event Action<JsonObject>? MessageChannelPermissionsChanged;

    /// <summary>
    /// Keeps a set of loaded inline video previews so that retire and resume passes can reach them.
    /// Unloaded previews are removed from the set.
    /// </summary>
    internal void TrackInlineAttachment(InlineVideoPreview preview, bool loaded)
    {
        if (loaded) _inlineAttachmentPreviews.Add(preview);
        else _inlineAttachmentPreviews.Remove(preview);
    }

    internal void TrackInlineAttachmentImage(RemoteImage image, bool loaded)
    {
        if (loaded) _inlineAttachmentImages.Add(image);
        else _inlineAttachmentImages.Remove(image);
    }

    /// <summary>
    /// Iterates over a snapshot, because resuming an image may change the tracked set.
    /// </summary>
    private void ResumeInlineAttachmentImages()
    {
        foreach (var image in _inlineAttachmentImages.ToArray())
            image.ResumeAttachmentSource();
    }

    /// <summary>
    /// Retires the source of every tracked preview or image whose attachment matches, passing the
    /// unavailable flag through. Both loops use snapshots so retiring can safely change the sets.
    /// </summary>
    private void RetireInlineAttachments(Func<AttachmentItem, bool> matches, bool unavailable = true)
    {
        foreach (var preview in _inlineAttachmentPreviews.ToArray())
            if (preview.Attachment is { } attachment && matches(attachment))
                preview.RetireSource(unavailable);
        foreach (var image in _inlineAttachmentImages.ToArray())
            if (image.DataContext is AttachmentItem attachment && matches(attachment))
                image.RetireAttachmentSource(attachment, unavailable);
    }

    /// <summary>
    /// True only when the attachment came from this exact channel and message and its id is absent
    /// from the new list. For example, attachment 5 from message 9 in channel 3 is missing when the
    /// list is [{id:4}] or when the list is null. An attachment from any other message gives false.
    /// </summary>
    private static bool AttachmentMissing(AttachmentItem? attachment, int channelId,
        int messageId, JsonArray? files)
    {
        if (attachment == null || messageId <= 0 || attachment.SourceChannelId != channelId
            || attachment.SourceMessageId != messageId) return false;
        var fileId = Json.Int(attachment.Data["id"], 0);
        return !HasAttachment(files, fileId);
    }

    /// <summary>
    /// An entry without an id parses to 0. A null list never contains the id.
    /// </summary>
    private static bool HasAttachment(JsonArray? files, int fileId)
    {
        return files?.Any(file => Json.Int(file?["id"], 0) == fileId) == true;
    }
}
