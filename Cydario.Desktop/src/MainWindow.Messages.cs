/*
 * The message side of the window that the menus, keys, rows and server events call: the
 * action-current token captured when a menu opens, the permission checks and the pin, delete and
 * reaction writes, message items and spoiler display, the inline editor, history pages and live
 * message events, the search drawer, the pinned drawer, the forward form, the mention popup, the
 * composer's after-send steps, and attachment renewal, download and preview helpers.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using Cydario.Core;

namespace Cydario.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// The token a menu hands to its actions: the surface, channel and load generation captured
    /// when the menu opened must still hold, and the message must still be a current entry that is
    /// not being edited.
    /// </summary>
    private Func<bool> CaptureMessageActionCurrent(MessageItem message)
    {
        var context = CaptureSurfaceContext();
        int channel = _channelId, load = _loadGeneration;
        return () => context.SameSession(this) && channel == _channelId && load == _loadGeneration
            && MessageEntryCurrent(message) && !message.Editing;
    }

    private static bool MessageActionCurrent(MessageItem message, Func<bool> actionCurrent) =>
        !message.Editing && actionCurrent();

    /// <summary>Stops a pending press-and-hold on a message row.</summary>
    private void CancelMessageHold()
    {
        _messageHoldTimer?.Stop();
        _messageHoldRow = null;
        _messageHoldItem = null;
        _messageHoldTouchId = 0;
    }

    /// <summary>
    /// Writing message actions (reactions, pins, deletes) needs a live connection, a channel that
    /// is not revoked and send permission both at platform level and in the channel.
    /// </summary>
    private bool CanWriteMessageActions(int channelId) =>
        _server?.Connected == true && !MessageChannelRevoked(channelId)
        && CanPlatform("SEND_MESSAGES") && ChannelAllows(channelId, "SEND_MESSAGES");

    private bool CanReactToMessage(int channelId) => CanWriteMessageActions(channelId);

    /// <summary>Own messages, or any message in a channel where the user manages messages.</summary>
    private bool CanDeleteMessage(MessageItem message) =>
        message.UserId == _ownId || CanManageChannel(Json.Int(message.Data["channelId"]), "MANAGE_MESSAGES");

    private Task<JsonNode?> MutateMessageActionAsync(string route, JsonObject input) =>
        _server is { Connected: true } connection
            ? connection.MutateAsync(route, input)
            : throw new InvalidOperationException(Localization.T("尚未连接服务器。"));

    /// <summary>
    /// Toggles the pin of a message that is still loaded; the new state arrives with the
    /// message update.
    /// </summary>
    private async Task PinMessageAsync(int messageId, int channelId, Func<bool> actionCurrent)
    {
        var message = _vm.Messages.FirstOrDefault(item => item.Id == messageId);
        if (message is null || !actionCurrent() || !CanWriteMessageActions(channelId)) return;
        await MutateMessageActionAsync("messages.togglePin",
            new JsonObject { ["messageId"] = messageId, ["pinned"] = !message.Pinned });
    }

    /// <summary>
    /// Asks before deleting. The confirmation keeps everything it checks before the delete in a
    /// DeleteConfirmation, whose lease lets it see edits made while the dialog is open.
    /// </summary>
    private Task DeleteMessageAsync(int messageId, Func<bool> actionCurrent)
    {
        var message = _vm.Messages.Concat(_threadMessages).FirstOrDefault(item => item.Id == messageId);
        if (message is null || !actionCurrent() || !CanDeleteMessage(message)) return Task.CompletedTask;
        var confirmation = new DeleteConfirmation
        {
            window = this, message = message, context = CaptureSurfaceContext(), account = _cloudAccountGeneration,
            server = _settings.Server, channel = _channelId, load = _loadGeneration, settings = _settingsFormGeneration,
            content = Json.Str(message.Data["content"], ""), lease = _messageChanges.BeginRead()
        };
        ConfirmAction(Localization.T("删除这条消息"), Localization.T("删除后无法恢复。\n") + message.Text, confirmation.DeleteAsync);
        confirmation.modal = _modalOpenVersion;
        confirmation.drawer = _drawerGeneration;
        confirmation.confirmation = _modalHost;
        confirmation.previousClose = _modalClosed;
        _modalClosed = confirmation.OnClosed;
        return Task.CompletedTask;
    }

    private async Task ToggleMessageReactionAsync(int messageId, int channelId, string emoji, Func<bool> current)
    {
        if (!current() || !CanReactToMessage(channelId)) return;
        await MutateMessageActionAsync("messages.toggleReaction", new JsonObject { ["messageId"] = messageId, ["emoji"] = emoji });
    }

    /// <summary>Opens the emoji picker in reaction mode for the message.</summary>
    private void OpenMessageReactionPicker(MessageItem message)
    {
        var channel = Json.Int(message.Data["channelId"]);
        if (!MessageEntryCurrent(message) || !CanReactToMessage(channel)) return;
        var current = CaptureMessageActionCurrent(message);
        ShowEmojiPicker(message.Id, (id, emoji) => ToggleMessageReactionAsync(id, channel, emoji, current));
    }

    /// <summary>
    /// Wraps a message node for the lists: author, reply author and avatars come from the user
    /// cache, the name colour from the author's role in the channel's community, and the spoiler
    /// callbacks follow the channel the message belongs to.
    /// </summary>
    private MessageItem MakeMessage(JsonNode data)
    {
        int channel = Json.Int(data["channelId"]), replyUser = Json.Int(data["replyTo"]?["userId"]);
        return new MessageItem
        {
            Data = data,
            Author = UserName(Json.Int(data["userId"])),
            ReplyAuthor = data["replyTo"] is null ? "" : UserName(replyUser),
            OwnId = _ownId,
            Avatar = _users.GetValueOrDefault(Json.Int(data["userId"]))?["avatar"],
            ReplyAvatar = _users.GetValueOrDefault(replyUser)?["avatar"],
            NameColor = MessageRoleColor(data),
            ReactionUserName = UserName,
            SpoilerCurrent = () => MayRevealSpoilerSource(channel),
            SpoilerAutomatic = () => AutomaticallyRevealSpoilers(channel)
        };
    }

    /// <summary>The author's role colour in the community of the message's channel.</summary>
    private string MessageRoleColor(JsonNode data)
    {
        var channel = _allChannels.FirstOrDefault(row => Json.Int(row["id"]) == Json.Int(data["channelId"]));
        return CommunityRoleColor(Json.Int(data["userId"]), Json.Int(channel?["communityId"]));
    }

    /// <summary>
    /// Raised when spoilers must be drawn again; the argument asks every view to hide what it
    /// revealed (a session or access change) instead of only re-evaluating automatic reveal.
    /// </summary>
    internal event Action<bool>? SpoilerDisplayChanged;

    private void RefreshSpoilerDisplays(bool conceal = false)
    {
        if (conceal)
            foreach (var file in _vm.Messages.Concat(_threadMessages).SelectMany(message => message.Files)) file.Conceal();
        SpoilerDisplayChanged?.Invoke(conceal);
    }

    /// <summary>
    /// Spoilers of a source may be shown only while the channel is known, visible and not revoked.
    /// </summary>
    internal bool MayRevealSpoilerSource(int channelId) =>
        channelId > 0 && !MessageChannelRevoked(channelId) && ChannelAllows(channelId, "VIEW_CHANNEL")
        && _allChannels.Any(row => Json.Int(row["id"]) == channelId);

    /// <summary>
    /// Applies the spoiler setting: always, or moderated in a channel (not a direct message) where
    /// the user manages messages.
    /// </summary>
    internal bool AutomaticallyRevealSpoilers(int channelId) =>
        SpoilerDisplayPolicy.Automatic(_settings.SpoilerDisplay, MayRevealSpoilerSource(channelId),
            _allChannels.Any(row => Json.Int(row["id"]) == channelId && Json.Bool(row["isDm"])),
            CanManageChannel(channelId, "MANAGE_MESSAGES"));

    /// <summary>The editor of the message being edited, so the emoji picker may insert into it.</summary>
    private TextBox? _editingMessageEditor;

    /// <summary>
    /// Opens the inline editor of an own message. A kept edit text (and its mentions) is reused,
    /// otherwise the message content is imported into composer text; the message data is kept to
    /// compare with on save. The editor is focused once the row has laid out.
    /// </summary>
    private void BeginMessageEdit(MessageItem message, FrameworkElement? row = null)
    {
        if (!MessageEntryCurrent(message) || !message.CanEdit || message.Editing) return;
        foreach (var other in _vm.Messages.Concat(_threadMessages).Where(item => item.Editing).ToList())
            CancelMessageEdit(other, null);
        if (_messageEdits.TryGetValue(message.Id, out var kept))
            message.EditText = kept;
        else
        {
            var (text, mentions) = ImportComposer(Json.Str(message.Data["content"], ""));
            message.EditText = text;
            _messageEditMentions[message.Id] = mentions;
        }
        _messageEditExpected[message.Id] = (JsonObject)message.Data.DeepClone();
        message.Editing = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            var container = row ?? MessageList.ItemContainerGenerator.ContainerFromItem(message) as FrameworkElement;
            if (!message.Editing || container is null
                || VisualDescendants(container).OfType<TextBox>().FirstOrDefault(box => ReferenceEquals(box.DataContext, message) && box.IsVisible) is not { } editor)
                return;
            _editingMessageEditor = editor;
            var scope = new MessageEditMentions { box = editor, owner = this };
            var refresh = ComposerMentionHighlight.Bind(editor, scope.GetMentions);
            var previous = editor.Text;
            editor.TextChanged += (_, _) =>
            {
                if (!scope.IsEditing()) return;
                scope.SetMentions(ComposerMention.AfterEdit(previous, editor.Text, scope.GetMentions()));
                previous = editor.Text;
                _messageEdits[message.Id] = editor.Text;
                refresh();
            };
            editor.Focus();
            editor.CaretIndex = editor.Text.Length;
        });
    }

    /// <summary>Leaves edit mode and drops the kept edit; focus goes back to the row or the composer.</summary>
    private void CancelMessageEdit(MessageItem message, FrameworkElement? source)
    {
        message.Editing = false;
        message.EditText = "";
        _messageEdits.Remove(message.Id);
        _messageEditMentions.Remove(message.Id);
        _messageEditExpected.Remove(message.Id);
        if (ReferenceEquals(_editingMessageEditor?.DataContext, message)) _editingMessageEditor = null;
        if (MessageEditorRow(source, message) is { } row && row.Focus()) return;
        if (Composer.IsVisible && Composer.IsEnabled) Composer.Focus();
    }

    /// <summary>The "MessageRow" element around source that shows the message.</summary>
    private static FrameworkElement? MessageEditorRow(FrameworkElement? source, MessageItem message)
    {
        for (DependencyObject? node = source; node is not null; node = VisualTreeHelper.GetParent(node))
            if (node is FrameworkElement { Name: "MessageRow" } row && ReferenceEquals(row.DataContext, message)) return row;
        return null;
    }

    /// <summary>The message row the key event came from, if any.</summary>
    private static FrameworkElement? FocusedMessageRow(KeyEventArgs e)
    {
        for (DependencyObject? node = e.OriginalSource as DependencyObject; node is not null; node = VisualTreeHelper.GetParent(node))
            if (node is FrameworkElement { Name: "MessageRow", DataContext: MessageItem } row) return row;
        return null;
    }

    private static MessageItem? InteractionMessage(object? context) => context as MessageItem;

    /// <summary>
    /// Any change of access (a role, permission or deleted message) retires what an open message
    /// search shows: messageId names a deleted message, null a change of access.
    /// </summary>
    private void InvalidateMessageSearchAccess(int? messageId = null)
    {
        _messageSearchAccessVersion++;
        _invalidateMessageSearch?.Invoke(messageId);
    }

    /// <summary>
    /// Opens the message search drawer. Without an api it searches through the server's search
    /// endpoint and opens results through the message navigation and attachment preview. With
    /// currentChannelOnly the search stays in the open conversation; reopen keeps the focus on
    /// the query box when the drawer is rebuilt from inside itself.
    /// </summary>
    private void ShowSearch(MessageSearchApi? api, bool currentChannelOnly = false, bool reopen = false)
    {
        _cancelMessageSearch?.Invoke();
        var connection = _server;
        api ??= new MessageSearchApi(
            SearchMessagesAsync,
            async id => connection?.Connected == true
                ? await connection.QueryAsync("messages.getOne", new { messageId = id }) ?? throw new InvalidOperationException(Localization.T("消息已删除或无权访问。"))
                : throw new InvalidOperationException(Localization.T("尚未连接服务器。")),
            (target, current, close) => NavigateBookmarkedMessageAsync(Json.Int(target["id"]),
                _ => Task.FromResult<JsonNode?>(target), stillCurrent: current, closeDrawer: close),
            PreviewAttachmentAsync);
        var panel = OpenDrawer(Localization.T(IsHome && _channelId > 0 ? "搜索这段私信" : "搜索消息和文件"), "message-search");
        _messageSearchDrawerOpenVersion++;
        var search = new MessageSearchScope
        {
            Window = this, api = api, context = CaptureSurfaceContext(), accountGeneration = _cloudAccountGeneration,
            server = _settings.Server, currentChannelOnly = currentChannelOnly, conversationId = _channelId > 0 ? _channelId : null,
            ownRoles = _users.GetValueOrDefault(_ownId)?["roleIds"]?.ToJsonString()
        };
        search.query = UiKit.Input(panel, Localization.T("搜索关键词或使用筛选条件"), "", 200);
        search.kind = UiKit.Select(panel, Localization.T("搜索类型"),
            new[] { Localization.T("全部"), Localization.T("消息"), Localization.T("文件") }, Localization.T("全部"));
        if (!currentChannelOnly && search.conversationId is not null)
            search.scope = UiKit.Select(panel, Localization.T("搜索范围"),
                new[] { Localization.T("全部会话"), Localization.T("当前会话") }, Localization.T("全部会话"));
        var actions = new WrapPanel();
        panel.Children.Add(actions);
        search.search = UiKit.Button(actions, Localization.T("搜索"), search.NewSearchAsync, true);
        search.status = UiKit.Text("", 12, "#B5BAC1");
        panel.Children.Add(search.status);
        search.error = UiKit.Text("", 13, "#F2A6A6");
        var errors = new StackPanel { Visibility = Visibility.Collapsed };
        errors.Children.Add(search.error);
        search.retry = UiKit.Button(errors, Localization.T("重试"), search.RetryAsync);
        search.errors = errors;
        panel.Children.Add(errors);
        search.results = new StackPanel();
        panel.Children.Add(search.results);
        search.more = UiKit.Button(panel, Localization.T("加载更多结果"), search.NextPageAsync);
        search.query.KeyDown += search.OnQueryKeyDown;
        search.query.TextChanged += search.OnQueryChanged;
        search.kind.SelectionChanged += search.OnKindChanged;
        if (search.scope is not null) search.scope.SelectionChanged += search.OnScopeChanged;
        search.timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        search.timer.Tick += search.OnTimerTick;
        search.timer.Start();
        _messageChanges.Changed += search.OnMessageChanged;
        _messageChanges.AttachmentsChanged += search.OnAttachmentsChanged;
        _invalidateMessageSearch = search.InvalidateResults;
        _cancelMessageSearch = search.Cancel;
        search.UpdateButtons();
        if (reopen) search.query.Focus();
    }

    /// <summary>
    /// The server's search endpoint: a page of 20 message results before the message cursor and
    /// of file results before the file cursor, files grouped under items.files or flat under files
    /// with their data under attachment. A full page leaves a cursor at its last row.
    /// </summary>
    private async Task<JsonNode> SearchMessagesAsync(JsonObject input)
    {
        var address = _settings.Server + "/search?q=" + Uri.EscapeDataString(Json.Str(input["query"], ""))
            + (input["channelId"] is { } channel ? "&channel=" + Json.Int(channel) : "")
            + (input["fileCursor"] is JsonObject fileCursor ? "&fileBeforeMessageId=" + Json.Int(fileCursor["messageId"]) + "&fileBeforeId=" + Json.Int(fileCursor["id"]) : "")
            + (input["cursor"] is JsonObject cursor ? "&before=" + Json.Int(cursor["id"]) : "") + "&limit=20";
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        using var request = new HttpRequestMessage(HttpMethod.Get, address);
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _token);
        using var response = await http.SendAsync(request);
        response.EnsureSuccessStatusCode();
        var body = JsonNode.Parse(await response.Content.ReadAsStringAsync());
        var messages = new JsonArray(Json.Bool(input["includeMessages"], true)
            ? Json.Arr(body?["results"]).Where(row => row is not null).Select(row => row!.DeepClone()).ToArray() : []);
        var files = new JsonArray();
        if (Json.Bool(input["includeFiles"], true))
            foreach (var item in Json.Obj(body?["items"]) is { } grouped ? Json.Arr(grouped["files"]) : Json.Arr(body?["files"]))
            {
                var file = Json.Obj(item?["attachment"]) ?? item;
                var messageId = Json.Int(item?["messageId"], Json.Int(file?["messageId"]));
                if (file is null || messageId == 0) continue;
                files.Add(new JsonObject
                {
                    ["messageId"] = messageId, ["channelId"] = Json.Int(item?["channelId"], Json.Int(file["channelId"])),
                    ["file"] = file.DeepClone()
                });
            }
        return new JsonObject
        {
            ["messages"] = messages, ["files"] = files,
            ["nextCursor"] = messages.Count >= 20 ? new JsonObject { ["id"] = Json.Int(messages[^1]!["id"]) } : null,
            ["nextFileCursor"] = files.Count >= 20
                ? new JsonObject { ["messageId"] = Json.Int(files[^1]!["messageId"]), ["id"] = Json.Int(files[^1]!["file"]!["id"]) } : null
        };
    }

    /// <summary>The state one message search drawer keeps between its handlers.</summary>
    private sealed partial class MessageSearchScope
    {
        public MainWindow Window;
        public MessageSearchApi api;
        public SurfaceContext context;
        public long accountGeneration;
        public string server;
        public bool alive = true, currentChannelOnly, scopeChanged, retryAppend;
        public int? conversationId;
        public string? ownRoles;
        public string searched = "";
        public TextBox query;
        public ComboBox kind;
        public ComboBox? scope;
        public Button search, retry, more;
        public TextBlock status, error;
        public FrameworkElement errors;
        public Panel results;
        public DispatcherTimer timer;
        public int pending, request, viewVersion, queryVersion;
        public object? actionOwner;
        public JsonNode? next, nextFile;
        public readonly HashSet<string> seen = [];
        public readonly HashSet<int> messageIds = [];
        public readonly Dictionary<(int Channel, int Message, int File), Action> fileRows = [];
    }

    /// <summary>
    /// Renews the access of an attachment by fetching its message again. Returns false when the
    /// message no longer carries the file or the caller stopped wanting it; the refreshed file
    /// list is applied to every view of the message either way.
    /// </summary>
    internal async Task<bool> RenewAttachmentAsync(AttachmentItem attachment, Func<bool> current, CancellationToken cancellation = default)
    {
        var connection = _server;
        if (connection?.Connected != true || attachment.SourceMessageId <= 0) return false;
        var complete = await connection.QueryAsync("messages.getOne", new { messageId = attachment.SourceMessageId }, cancellation);
        if (!current() || !ReferenceEquals(connection, _server) || complete is null
            || Json.Int(complete["id"]) != attachment.SourceMessageId
            || MessageChangeJournal.CompleteAttachmentFiles(complete) is not { } files) return false;
        var file = files.FirstOrDefault(row => Json.Int(row?["id"]) == Json.Int(attachment.Data["id"]));
        if (file is not null) attachment.UpdateAccess(file);
        var source = _vm.Messages.Concat(_threadMessages).FirstOrDefault(item => item.Id == attachment.SourceMessageId);
        ApplyRefreshedAttachmentFiles(attachment.SourceChannelId, attachment.SourceMessageId, source, files);
        return file is not null;
    }

    private StackPanel? _inboxTabBar;

    /// <summary>
    /// A bookmark load still owns the drawer: same load generation, drawer, session, connection
    /// and bookmark store, the drawer in the given mode, and (when channel is positive) the same
    /// channel open.
    /// </summary>
    private bool IsActiveDrawer(long generation, long drawer, SurfaceContext context, ServerConnection? connection,
        MessageBookmarks? owner, string mode, int channel) =>
        generation == _bookmarkLoadGeneration && drawer == _drawerGeneration && context.SameSession(this)
        && ReferenceEquals(connection, _server) && ReferenceEquals(owner, _bookmarks) && _drawerMode == mode
        && (channel <= 0 || channel == _channelId);
    /// <summary>
    /// After a send, the composer keeps only what was typed or attached meanwhile: the draft is
    /// completed against what was sent, stored and shown again, and the composer takes focus when
    /// the channel still grants the permission it needs.
    /// </summary>
    private Task RestoreComposerAsync(ComposerDraft sent, string permission)
    {
        var remaining = CaptureComposerDraft().CompleteSend(sent);
        StoreComposerDraft(_channelId, remaining);
        RestoreComposerDraft(remaining);
        RefreshComposerAccess();
        if (CanPlatform(permission) && ChannelAllows(_channelId, permission) && Composer.IsVisible) Composer.Focus();
        return Task.CompletedTask;
    }

    private void ClearComposerAttachments()
    {
        _attachmentPaths.Clear();
        RenderPendingAttachments();
        RememberComposerDraft();
    }

    /// <summary>The mentions of a sent text were confirmed by the server; the composer keeps none.</summary>
    private void RemoveConfirmedPlainMention()
    {
        _composerMentions = [];
        _refreshPrimaryMentionHighlight?.Invoke();
        RememberComposerDraft();
    }

    private void SendStatusAfterLoad(string status) => _vm.Status = status;
    /// <summary>
    /// Loads a page of the open channel through messages.get: the newest page, the page around
    /// anchorId, or with preserveHistory the next older page before the kept cursor (taken from
    /// the prefetch when it matches). Rows are reconciled with the changes recorded while the page
    /// was in flight; a newer open or load drops the reply. A saved viewport is restored after a
    /// fresh page.
    /// </summary>
    private async Task LoadMessagesAsync(int? anchorId = null, MessageViewport? saveInitialViewport = null, bool preserveHistory = false)
    {
        int channel = _channelId, generation = _loadGeneration;
        if (channel <= 0 || !CanReadMessagePage(channel) || preserveHistory && _olderCursor is null) return;
        var cursor = preserveHistory ? _olderCursor!.DeepClone() : null;
        JsonObject input = new() { ["channelId"] = channel, ["limit"] = MessageHistoryPageLimit };
        if (cursor is not null) input["cursor"] = cursor.DeepClone();
        else if (anchorId is int anchor) input["targetMessageId"] = anchor;
        bool Current() => channel == _channelId && generation == _loadGeneration;
        JsonNode? page;
        if (cursor is not null)
            page = MatchingOlderMessagePage(channel, cursor) is { } prefetched ? await prefetched.Result
                : await FetchOlderMessagePageAsync(channel, input, CaptureMessagePageQuery(), Current);
        else
        {
            using var read = _messageChanges.BeginRead();
            try { page = await CaptureMessagePageQuery()(input); }
            catch (RpcException error) when (error.Code is "FORBIDDEN" or "NOT_FOUND")
            {
                if (Current()) RevokeMessageChannel(channel);
                return;
            }
            if (!Current()) return;
            if (!IsValidMessagePage(page, channel, anchorId))
                throw new InvalidOperationException(Localization.T("服务器返回的消息列表无效。"));
            page = new JsonObject
            {
                ["messages"] = new JsonArray(_messageChanges.Reconcile(channel, read.Revision,
                    Json.Arr(page!["messages"]).OfType<JsonObject>()).ToArray()),
                ["nextCursor"] = page["nextCursor"]?.DeepClone(), ["hasNewer"] = page["hasNewer"]?.DeepClone()
            };
        }
        if (!Current() || page is null) return;
        var rows = Json.Arr(page["messages"]).OfType<JsonObject>()
            .OrderBy(row => Json.Long(row["createdAt"])).ThenBy(row => Json.Int(row["id"])).Select(MakeMessage).ToList();
        if (preserveHistory)
        {
            var known = _vm.Messages.Select(item => item.Id).ToHashSet();
            var older = rows.Where(item => !known.Contains(item.Id)).ToList();
            for (var i = older.Count - 1; i >= 0; i--) _vm.Messages.Insert(0, older[i]);
            RefreshMessageGroups();
        }
        else
        {
            ApplyMessageItems(rows);
            _messageHistoryDetached = anchorId is not null && Json.Bool(page["hasNewer"]);
        }
        _olderCursor = page["nextCursor"]?.DeepClone();
        OlderButton.Visibility = _olderCursor is null ? Visibility.Collapsed : Visibility.Visible;
        UpdateEmpty();
        PrefetchOlderMessagePage();
        if (saveInitialViewport is not null)
            await RestoreMessageViewportAsync(saveInitialViewport, channel, generation, BeginMessageViewportRestore());
        else if (!preserveHistory) UpdateLatestIndicator();
    }

    /// <summary>
    /// Keeps the loaded page of a channel for a later open: in memory always, and on disk when the
    /// disk cache may hold it. The disk copy keeps only the anchor message, never the offset.
    /// </summary>
    private Task RetainMessagePage(int channel, MessageViewport viewport)
    {
        var snapshot = new JsonObject
        {
            ["messages"] = new JsonArray(_vm.Messages.Select(item => item.Data.DeepClone()).ToArray()),
            ["nextCursor"] = _olderCursor?.DeepClone(), ["hasNewer"] = _messageHistoryDetached
        };
        _messagePages.Put(channel, snapshot.DeepClone());
        if (!CanUseDiskMessagePage(channel)) return Task.CompletedTask;
        snapshot["anchorMessageId"] = viewport.AtLatest ? null : viewport.MessageId;
        return _diskMessagePages.WriteAsync(_messageAccount, channel, snapshot);
    }

    /// <summary>
    /// A message created or changed on the server (messages.onNew / onUpdate): it is recorded in
    /// the change journal that open views and pending pages reconcile with, alerts are decided,
    /// thread replies go to the thread view, and the open channel's list takes it in place or at
    /// its end; while the reader is away from the latest page it is counted as arrived.
    /// </summary>
    private void OnMessage(JsonNode? data, bool update)
    {
        if (data is not JsonObject || Json.Int(data["id"]) <= 0 || Json.Int(data["channelId"]) <= 0) return;
        int channel = Json.Int(data["channelId"]), id = Json.Int(data["id"]);
        if (MessageChannelRevoked(channel)) return;
        _messageChanges.Record(channel, id, data, !update);
        InvalidateRetainedMessagePage(channel, false);
        if (!update) NotifyMessage(data);
        if (Json.Int(data["parentMessageId"]) > 0)
        {
            ReceiveThreadMessage(data, update);
            return;
        }
        if (update) RefreshOpenDiscussionTitle(data);
        if (channel != _channelId) { ReceiveThreadMessage(data, update); return; }
        var existing = _vm.Messages.FirstOrDefault(item => item.Id == id);
        if (existing is not null)
            _vm.Messages[_vm.Messages.IndexOf(existing)] = ReplaceLiveMessage(existing, MessageChangeJournal.MergeAttachmentUpdate(existing.Data, data));
        else if (!update && !_messageHistoryDetached) _vm.Messages.Add(MakeMessage(data));
        else if (!update)
        {
            if (!_arrivedWhileReading.TryGetValue(channel, out var arrived)) _arrivedWhileReading[channel] = arrived = [];
            arrived.Add(id);
            UpdateLatestIndicator();
            return;
        }
        RefreshMessageGroups();
        UpdateEmpty();
        if (!update && _atLatest) MessageScrollViewer()?.ScrollToEnd();
    }

    /// <summary>
    /// A fresh item for changed message data that keeps what the reader had open on the old one:
    /// the editor and its text, and a shown translation.
    /// </summary>
    private MessageItem ReplaceLiveMessage(MessageItem existing, JsonNode data)
    {
        var item = MakeMessage(data);
        item.Editing = existing.Editing;
        item.EditText = existing.EditText;
        item.TranslationText = existing.TranslationText;
        item.TranslationTarget = existing.TranslationTarget;
        item.TranslationSource = existing.TranslationSource;
        item.TranslationVisible = existing.TranslationVisible;
        item.Translating = existing.Translating;
        return item;
    }
    /// <summary>
    /// Shows the mention popup above the editor with the choices matching query: names that start
    /// with it before names that merely contain it, then alphabetical, at most 8. The popup and
    /// list are built once; a pick (click, Tab or Enter) goes to choose.
    /// </summary>
    private void ShowMentionSuggestions(TextBox editor, IEnumerable<MentionChoice> choices, string query, Action<MentionChoice> choose)
    {
        var matches = choices.Where(choice => choice.Name.Contains(query, StringComparison.OrdinalIgnoreCase))
            .OrderBy(choice => !choice.Name.StartsWith(query, StringComparison.OrdinalIgnoreCase)).ThenBy(choice => choice.Name)
            .Take(8).ToArray();
        if (matches.Length == 0) { CloseMentionSuggestions(); return; }
        if (_mentionPopup is null)
        {
            _mentionChoices = new() { MinWidth = 240, MaxHeight = 250, DisplayMemberPath = nameof(MentionChoice.DisplayName), Focusable = false };
            _mentionChoices.PreviewMouseLeftButtonDown += (_, args) =>
            {
                // Choosing happens on mouse down and the event is handled there, so the editor
                // keeps keyboard focus and the popup is not closed by focus loss first.
                if (ItemsControl.ContainerFromElement(_mentionChoices, args.OriginalSource as DependencyObject) is ListBoxItem { DataContext: MentionChoice member })
                {
                    args.Handled = true;
                    _chooseMention?.Invoke(member);
                }
            };
            _mentionPopup = new()
            {
                Placement = System.Windows.Controls.Primitives.PlacementMode.Top, StaysOpen = true,
                Child = new Border { Background = (Brush)FindResource("SurfaceBrush"), Padding = new Thickness(6), CornerRadius = new CornerRadius(8), Child = _mentionChoices }
            };
        }
        _chooseMention = choose;
        _mentionPopup.PlacementTarget = editor;
        var previous = _mentionChoices!.SelectedItem as MentionChoice;
        _mentionChoices.ItemsSource = matches;
        // The highlight stays on the same (Id, Kind) choice when the list changes; otherwise the
        // first row is chosen.
        _mentionChoices.SelectedIndex = Math.Max(0, Array.FindIndex(matches, item => previous is not null && item.Id == previous.Id && item.Kind == previous.Kind));
        _mentionPopup.IsOpen = true;
    }
    /// <summary>The width-to-height ratio the open modal's media asked for; 0 for other modals.</summary>
    private double _modalMediaRatio;

    /// <summary>
    /// The size a download should have: the stored size when the attachment carries one, else the
    /// length the response declares, else unknown.
    /// </summary>
    private static long? GetAttachmentDownloadSize(AttachmentItem attachment, HttpResponseMessage response) =>
        Json.Long(attachment.Data["size"], -1) is >= 0 and var size ? size : response.Content.Headers.ContentLength;

    private static void PlayPreview(MediaPlayer player) => player.Play();
    /// <summary>
    /// Opens the pinned drawer of the open channel. Its state lives in a pinned-drawer scope:
    /// messages.getPinned (or the given query) fills it, message changes keep it in step, unpins
    /// go through messages.togglePin, and a reconnect suspends and resumes it.
    /// </summary>
    private async Task ShowPinnedAsync(Func<Task<JsonNode>>? query = null, Func<int, int, Task>? navigate = null)
    {
        if ((_server is null && query is null) || _channelId == 0) return;
        _stopPinnedUpdates?.Invoke();
        var panel = OpenDrawer(Localization.T("置顶消息"), "pinned");
        var pinned = new PinnedDrawerScope
        {
            window = this, connection = _server, account = _ownId, channel = _channelId, generation = _drawerGeneration,
            session = CaptureSurfaceContext(), server = _settings.Server, query = query, navigate = navigate,
            pins = [], pendingUnpins = [], rows = new StackPanel(), status = UiKit.Text("", 13, "#F2F3F5"),
            refresh = new Button { Content = Localization.T("刷新"), Margin = new Thickness(0, 10, 0, 0) }
        };
        pinned.suspend = pinned.Suspend;
        panel.Children.Add(pinned.status);
        panel.Children.Add(pinned.refresh);
        panel.Children.Add(pinned.rows);
        pinned.refresh.Click += pinned.Refresh_Click;
        _messageChanges.Changed += pinned.OnMessageChanged;
        _suspendPinnedDrawer = pinned.suspend;
        _stopPinnedUpdates = pinned.Detach;
        await pinned.LoadPinsAsync();
    }
    /// <summary>
    /// A translation belongs to a message entry that is still shown, not being edited and whose
    /// source may still be read.
    /// </summary>
    private bool TranslationEntryCurrent(MessageItem message) =>
        MessageEntryCurrent(message) && !message.Editing && message.SpoilerCurrent?.Invoke() != false;

    /// <summary>A message the server returned after a reaction change, applied like a live update.</summary>
    private void ApplyReactionSnapshot(JsonNode message, bool isNew) => OnMessage(message, !isNew);

    /// <summary>
    /// A reaction change reported for one message: with an emoji, that emoji's reactions become
    /// the listed users; without one, the message is read again through messages.getOne.
    /// </summary>
    private async void ApplyReactionsFromGateway(int channelId, string messageId, string payload)
    {
        if (!int.TryParse(messageId, out var id) || id <= 0) return;
        var change = JsonNode.Parse(payload);
        var loaded = _vm.Messages.Concat(_threadMessages).FirstOrDefault(item => item.Id == id);
        if (Json.Str(change?["emoji"]) is { Length: > 0 } emoji && loaded is not null)
        {
            var data = loaded.Data.DeepClone();
            var reactions = new JsonArray(Json.Arr(data["reactions"]).Where(row => Json.Str(row?["emoji"]) != emoji)
                .Select(row => row!.DeepClone())
                .Concat(Json.Arr(change!["users"]).Select(user => (JsonNode)new JsonObject { ["emoji"] = emoji, ["userId"] = Json.Int(user) }))
                .ToArray());
            data["reactions"] = reactions;
            OnMessage(data, true);
            return;
        }
        var connection = _server;
        if (connection?.Connected != true) return;
        try
        {
            if (await connection.QueryAsync("messages.getOne", new { messageId = id }) is JsonObject message
                && ReferenceEquals(connection, _server) && Json.Int(message["channelId"]) == channelId)
                OnMessage(message, true);
        }
        catch (Exception error) { AppLog.Write("reactions", error.GetType().Name); }
    }
    /// <summary>
    /// Fills the forward modal: the message excerpt, a searchable list of the text channels and
    /// direct chats the user can reach (threads through the thread directory), the chosen targets
    /// as removable chips, a note and the send button. The session behind it sends the batch and
    /// follows deletions, lost access, permission changes and reconnects until the modal closes.
    /// </summary>
    private void RenderForwardMessageForm(StackPanel panel, Border modal, MessageItem message, JsonNode channels, JsonNode directs)
    {
        panel.Children.Clear();
        var entries = NavigationCatalog.Build(channels, directs, _users.Keys.ToDictionary(id => id, UserName), new Dictionary<int, int>())
            .Where(entry => entry.Kind is not ("server" or "voice")).ToList();
        var session = new ForwardSession
        {
            window = this, message = message, sourceChannel = Json.Int(message.Data["channelId"]), channel = _channelId,
            load = _loadGeneration, navigation = _socialNavigationGeneration, account = _cloudAccountGeneration,
            server = _settings.Server, context = CaptureSurfaceContext(), connection = _server, host = modal, entries = entries,
            forums = Json.Arr(channels["channels"]).Where(row => Json.Str(row?["type"]) == "FORUM").Select(row => Json.Int(row!["id"])).ToHashSet(),
            targets = new StackPanel(), selectedPanel = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) },
            status = UiKit.Text("", 12, "#B5BAC1")
        };
        session.excerpt = UiKit.Text(message.Author + "：" + message.Text, 13, "#B5BAC1");
        panel.Children.Add(session.excerpt);
        session.search = UiKit.Input(panel, Localization.T("搜索"), "", 100);
        panel.Children.Add(new ScrollViewer { Content = session.targets, MaxHeight = 260, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        panel.Children.Add(session.selectedPanel);
        session.note = UiKit.Input(panel, Localization.T("转发附言"), "", 1000, true);
        panel.Children.Add(session.status);
        session.send = UiKit.Button(panel, Localization.T("转发"), () =>
        {
            if (!session.IsCurrent() || _modalBusy) return;
            try { session.batch ??= new MessageForwardBatch(message.Id, session.selected.ToArray(), session.note.Text.Trim()); }
            catch (ArgumentException error)
            {
                session.status.Text = error.Message;
                return;
            }
            session.RunBatch(session.batch);
        }, true);
        session.search.TextChanged += session.OnSearchChanged;
        session.AttachHandlers();
        var registration = new SuspendRegistration { session = session, suspend = session.SuspendFor };
        _suspendForwardBatch = registration.suspend;
        var previousClose = _modalClosed;
        _modalClosed = () =>
        {
            registration.Release();
            session.OnUnloaded(session, new RoutedEventArgs());
            previousClose?.Invoke();
        };
        session.Render();
        session.RenderChips();
    }
    /// <summary>
    /// Saves the inline edit of a message. An edit that leaves the text as imported closes the
    /// editor. A changed text is composed as the composer sends it (with the edit's mentions) and
    /// saved through messages.edit; the new content arrives with the message update. The editor
    /// closes once the save succeeds, unless the text was changed again meanwhile.
    /// </summary>
    private async Task SaveMessageEditAsync(MessageItem message)
    {
        if (!message.Editing || !MessageEntryCurrent(message)) return;
        var (original, _) = ImportComposer(Json.Str(message.Data["content"], ""));
        var text = message.EditText;
        if (text.TrimEnd() == original.TrimEnd())
        {
            CancelMessageEdit(message, _editingMessageEditor);
            return;
        }
        var html = ComposeHtml(text, _messageEditMentions.GetValueOrDefault(message.Id));
        var context = CaptureSurfaceContext();
        await Safe(async () =>
        {
            await MutateMessageActionAsync("messages.edit", new JsonObject { ["messageId"] = message.Id, ["content"] = html });
            // The update may have replaced the item (with its editor) before the reply came.
            var current = _vm.Messages.Concat(_threadMessages).FirstOrDefault(item => item.Id == message.Id);
            if (context.SameSession(this) && current is { Editing: true } && current.EditText == text && MessageEntryCurrent(current))
                CancelMessageEdit(current, _editingMessageEditor);
        }, false);
    }
    /// <summary>
    /// The main timeline runs oldest to newest except in a forum, whose posts list newest first.
    /// </summary>
    private bool MessageTimelineIsChronological() => !_vm.Channels.Any(row => row.Id == _channelId && row.IsForum);

    /// <summary>
    /// Work started from a message view is still wanted: same session, account generation, server,
    /// channel, load and modal, and the caller's own check for the channel.
    /// </summary>
    private bool StillCurrent(SurfaceContext origin, long account, string server, int channel, int generation, long modal, Func<int, bool> current) =>
        origin.SameSession(this) && account == _cloudAccountGeneration && server == _settings.Server && channel == _channelId
        && generation == _loadGeneration && modal == _modalOpenVersion && current(channel);
    /// <summary>
    /// Saves an attachment to a file the user picks. The transfer is registered under the
    /// attachment's download key, so a second click on the button cancels it and access changes
    /// cancel it as unavailable; the button shows its progress until it ends. A file that did not
    /// arrive whole is removed.
    /// </summary>
    private async Task DownloadAttachmentToFileAsync(AttachmentItem attachment, Button button)
    {
        if (!CanViewAttachmentSource(attachment, attachment.SourceChannelId) || attachment.RevealCurrent?.Invoke() == false) return;
        var key = DownloadKey(attachment);
        using var cancellation = new CancellationTokenSource();
        var transfer = new AttachmentDownloadTransfer(cancellation);
        _attachmentDownloads[key] = transfer;
        transfer.Attach(button, attachment);
        var context = CaptureSurfaceContext();
        bool Current() => context.SameSession(this) && attachment.IsCurrent() && !cancellation.IsCancellationRequested;
        string? path = null;
        try
        {
            var dialog = new SaveFileDialog { FileName = Json.Str(attachment.Data["originalName"], Json.Str(attachment.Data["name"], "")) };
            if (dialog.ShowDialog(this) != true || !Current()) return;
            transfer.Picking = false;
            path = dialog.FileName;
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
            using var response = await RequestAttachmentAsync(http, attachment, Current, cancellation.Token);
            var expected = GetAttachmentDownloadSize(attachment, response);
            await using (var stream = await response.Content.ReadAsStreamAsync(cancellation.Token))
            await using (var output = File.Create(path))
            {
                var buffer = new byte[65536];
                long received = 0;
                int read;
                while ((read = await stream.ReadAsync(buffer, cancellation.Token)) > 0)
                {
                    if (!Current()) throw new OperationCanceledException();
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellation.Token);
                    received += read;
                    transfer.Report(received, expected);
                }
                if (expected.HasValue && received != expected.Value)
                    throw new IOException(Localization.T("附件下载不完整，请重试。"));
            }
            path = null;
        }
        catch (OperationCanceledException) when (transfer.SourceUnavailable)
        {
            throw new InvalidOperationException(Localization.T("消息已删除或无权访问。"));
        }
        catch (OperationCanceledException) { }
        finally
        {
            if (path is not null) try { File.Delete(path); } catch (IOException) { }
            if (_attachmentDownloads.TryGetValue(key, out var registered) && ReferenceEquals(registered, transfer))
                _attachmentDownloads.Remove(key);
            transfer.Restore();
        }
    }
    /// <summary>Asks for one line of text in a prompt over the window; false when it is cancelled.</summary>
    private bool AskText(string title, string label, string initial, out string value)
    {
        var answer = Dialogs.Prompt(this, title, label, initial);
        value = answer ?? "";
        return answer is not null;
    }
    /// <summary>A byte count for people: 512 B, 1.5 KB, 3.0 MB, 1.20 GB.</summary>
    private static string FileSize(long bytes) => bytes switch
    {
        < 1024 => bytes + " B",
        < 1024 * 1024 => (bytes / 1024.0).ToString("0.0", CultureInfo.CurrentCulture) + " KB",
        < 1024L * 1024 * 1024 => (bytes / 1048576.0).ToString("0.0", CultureInfo.CurrentCulture) + " MB",
        _ => (bytes / 1073741824.0).ToString("0.00", CultureInfo.CurrentCulture) + " GB"
    };
    /// <summary>
    /// The preview's player and the surface it draws on: a MediaPlayer shown through a
    /// VideoDrawing in an image added to the panel (an audio file leaves the image empty).
    /// </summary>
    private static void AddPlatformPlayerHost(Panel panel, out MediaPlayer player)
    {
        player = new MediaPlayer();
        var drawing = new VideoDrawing { Player = player, Rect = new Rect(0, 0, 16, 9) };
        panel.Children.Add(new Image { Source = new DrawingImage(drawing), Stretch = Stretch.Uniform, MaxHeight = 540 });
    }
    /// <summary>
    /// A message deleted on the server (messages.onDelete): the change journal records it, the
    /// open list drops it, replies quoting it lose their preview, a bookmark of it goes, and an
    /// open thread it belonged to reloads its latest page.
    /// </summary>
    private void OnMessageDeleted(JsonNode? data)
    {
        int id = Json.Int(data?["messageId"]), channel = Json.Int(data?["channelId"]);
        if (id <= 0) return;
        if (channel <= 0) channel = Json.Int(_vm.Messages.Concat(_threadMessages).FirstOrDefault(item => item.Id == id)?.Data["channelId"]);
        _messageChanges.Record(channel, id, null);
        if (channel > 0) InvalidateRetainedMessagePage(channel, false);
        if (channel > 0) RemoveSidebarDiscussion(channel, id);
        if (_vm.Messages.FirstOrDefault(item => item.Id == id) is { } removed) _vm.Messages.Remove(removed);
        foreach (var item in _vm.Messages.Concat(_threadMessages)) item.ClearDeletedReplyPreview(id);
        MarkDeletedReplyTarget(channel, id);
        BookmarkMessageDeleted(id);
        RefreshMessageGroups();
        UpdateEmpty();
        if (Json.Int(data?["threadId"]) == _threadId) _ = LoadThreadAsync(false);
    }
}
