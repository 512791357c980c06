/*
 * Runs the main window's thread drawer. A directory view lists a channel's threads and opens one
 * by fetching its root message, and a form creates standalone threads. ShowThreadAsync builds a
 * ThreadReadScope that owns the open thread, and its Current and OwnSurface closures are checked
 * before any update so a stale drawer retires instead of drawing. Reply permission comes from
 * thread state, a channel permission snapshot and platform and channel checks, and
 * RefreshThreadReplyAccess pushes the result onto the editor, send button and composer controls.
 * State updates and root deletion mark the scope and revoke replies, while
 * SuspendThreadForReconnect clears the view and returns a delegate that reinitializes the new
 * connection and reopens the thread.
 */
using System.Runtime.ExceptionServices;
using System.Text.Json.Nodes;
using Cydario.Core;
using Microsoft.Win32;
using static Cydario.Core.Json;
using static Cydario.Core.Localization;

namespace Cydario.Desktop;

public partial class MainWindow {
    /// <summary>
    /// Joins locked, archived, auto-archive minutes and the comma-joined tags with colons, so a
    /// locked, unarchived thread with 60 minutes and tags a and b gives four colon-separated parts
    /// ending in "a,b". A null state gives an empty string. It is used to detect changes when a
    /// state carries no revision.
    /// </summary>
    private static string ThreadAccessFingerprint(JsonNode state) => state is null ? "" : string.Join(":",
        Json.Bool(state["locked"]), Json.Bool(state["archived"]), Json.Int(state["autoArchiveMinutes"]), string.Join(",", Json.Arr(state["tags"]).Select(t => Json.Str(t, ""))));
    /// <summary>
    /// Acts only when a live, undeleted, readable scope exists, the server has the directory
    /// feature, and the message names the open root in its channel with an object under "thread".
    /// </summary>
    private void HandleOpenThreadStateUpdate(JsonNode message) {
        var scope = _threadReadScope;
        if (scope is not { RootDeleted: false, ReadDenied: false } || !scope.Current() || !SupportsServerFeature("threadDirectory")
            || Json.Int(message["channelId"]) != scope.Channel || Json.Int(message["id"]) != scope.Root || message["thread"] is not JsonObject state)
            return;
        // A missing revision becomes -1, which selects the fingerprint comparison below.
        var revision = Json.Int(state["revision"], -1);
        var fingerprint = ThreadAccessFingerprint(state);
        // With a revision, only a strictly newer one counts: if 5 was observed, 5 is ignored and 6
        // is accepted. Without a revision, an unchanged fingerprint is ignored.
        if (revision >= 0 ? revision <= scope.ObservedThreadRevision : fingerprint == scope.ThreadAccessFingerprint)
            return;
        // Math.Max keeps a revision-less update, read as -1, from lowering the observed revision.
        scope.ObservedThreadRevision = Math.Max(scope.ObservedThreadRevision, revision);
        scope.ThreadAccessFingerprint = fingerprint;
        scope.ThreadAccessEventVersion++;
        // Revoke cached live capability immediately.
        SetThreadReplyAccess(scope.Root, false);
        // The reload runs after the revocation, so replies come back only if the reloaded access
        // grants them.
        if (_reloadThreadAccess is { } reload) Safe(reload);
    }
    /// <summary>
    /// Closes popups and menus tied to the thread composer before dropping the references they are
    /// found through, then clears every access flag and callback.
    /// </summary>
    private void ResetThreadAccess() {
        // The emoji popup is closed only when it is attached to the thread reply editor.
        if (_threadReplyEditor is not null && ReferenceEquals(_emojiEditor, _threadReplyEditor) && _emojiPopup is { } popup) popup.IsOpen = false;
        if (_threadReadScope?.ComposerActions?.ContextMenu is { } composerMenu) composerMenu.IsOpen = false;
        if (ThreadManagementButton?.ContextMenu is { } menu) menu.IsOpen = false;
        _threadReadScope = null;
        _threadReplyAccessGranted = false;
        _threadChannelPermissionDenied = false;
        _reloadThreadAccess = null;
        _reloadThreadDirectory = null;
        _threadReplyEditor = null;
        _threadReplySend = null;
    }
    /// <summary>
    /// An explicit boolean canReply wins. Otherwise a boolean locked decides: unlocked allows
    /// replies, and locked allows them only with canManage, so {locked:true, canManage:false} gives
    /// false. Anything else gives null, meaning unknown.
    /// </summary>
    private static bool? ReadThreadReplyAccess(JsonNode state) {
        if (state is not JsonObject o) return null;
        if (o["canReply"] is JsonValue v && v.TryGetValue<bool>(out var access)) return access;
        if (o["locked"] is JsonValue locked && locked.TryGetValue<bool>(out var isLocked))
            return !isLocked || Json.Bool(o["canManage"]);
        return null;
    }
    /// <summary>
    /// Unknown access counts as denied because of the == true test, and a channel permission denial
    /// overrides any grant.
    /// </summary>
    private void ApplyThreadReplyAccess(JsonNode state, int messageId) => SetThreadReplyAccess(messageId, !_threadChannelPermissionDenied && ReadThreadReplyAccess(state) == true);
    /// <summary>
    /// Calls for any thread other than the open one, or when the drawer is not in thread mode, are
    /// ignored, so late results for a closed thread change nothing.
    /// </summary>
    private void SetThreadReplyAccess(int messageId, bool allowed) {
        if (_drawerMode != "thread" || _threadId != messageId) return;
        _threadReplyAccessGranted = allowed;
        RefreshThreadReplyAccess();
    }
    /// <summary>
    /// The snapshot is keyed by the channel id as a string. It applies only while a thread with a
    /// positive id, or a private scope, is open.
    /// </summary>
    private void ApplyThreadChannelPermissionSnapshot(JsonObject snapshot) {
        if (_drawerMode != "thread" || _threadId <= 0 && _threadReadScope?.Private != true
            || snapshot[_threadChannelId.ToString()]?["permissions"] is not JsonObject permissions) return;
        // Only an explicit false counts as denied. A missing or non-boolean key does not.
        static bool Denied(JsonObject node, string key) => node[key] is JsonValue v && v.TryGetValue<bool>(out var allowed) && !allowed;
        _threadChannelPermissionDenied = Denied(permissions, "VIEW_CHANNEL") || Denied(permissions, "SEND_MESSAGES");
        // For private scopes the grant is rebuilt from SEND_MESSAGES being true and the scope
        // being neither loading nor denied. Otherwise a denial revokes the grant only when the
        // server supports the directory, and in every other case the grant is left as it was.
        if (_threadReadScope is { Private: true } privateScope)
            _threadReplyAccessGranted = !privateScope.ReadDenied && !privateScope.Loading
                && Json.Bool(permissions["SEND_MESSAGES"]);
        else if (_threadChannelPermissionDenied && SupportsServerFeature("threadDirectory"))
            _threadReplyAccessGranted = false;
        RefreshThreadReplyAccess();
    }
    private void RefreshThreadReplyAccess() {
        if (_drawerMode != "thread" || _threadId <= 0 && _threadReadScope?.Private != true) return;
        // Replies are allowed only when every source agrees: the grant, no channel denial, no
        // revoked channel, and platform and channel SEND_MESSAGES.
        _threadReplyAllowed = _threadReplyAccessGranted && !_threadChannelPermissionDenied && !MessageChannelRevoked(_threadChannelId)
            && CanPlatform("SEND_MESSAGES") && ChannelAllows(_threadChannelId, "SEND_MESSAGES");
        if (_threadReplyEditor is not null) {
            // The editor is made read-only rather than cleared, which keeps the draft text while
            // replies are blocked.
            _threadReplyEditor.IsReadOnly = !_threadReplyAllowed;
            _threadReplyEditor.ToolTip = _threadReplyAllowed ? null : T("当前无法回复此讨论，草稿已保留。");
        }
        // Sending is also blocked while a reply is in flight or its reply target is missing.
        if (_threadReplySend is not null)
            _threadReplySend.IsEnabled = _threadReplyAllowed && _threadReadScope?.ReplySending != true
                && _threadReadScope?.ReplyDraft.ReplyMissing != true;
        if (_threadReadScope?.ComposerActions is { } composer) {
            composer.IsEnabled = _threadReplyAllowed && _threadReadScope.ReplySending != true;
            // Menus and the emoji popup are closed when their buttons turn off, so no action stays
            // reachable after access is lost.
            if (!composer.IsEnabled && composer.ContextMenu is { } menu) menu.IsOpen = false;
        }
        if (_threadReadScope?.ComposerEmoji is { } emoji) {
            emoji.IsEnabled = _threadReplyAllowed && _threadReadScope.ReplySending != true;
            if (!emoji.IsEnabled && ReferenceEquals(_emojiEditor, _threadReplyEditor) && _emojiPopup is { } popup) popup.IsOpen = false;
        }
        _refreshPollEditorAccess?.Invoke();
    }
    private void RefreshThreadDirectoryButton() {
        var tooltip = T("讨论串");
        HeaderThreadsButton.ToolTip = tooltip;
        AutomationProperties.SetName(HeaderThreadsButton, tooltip);
        // Shown only for a supported server with a selected, non-voice channel whose content is
        // visible.
        HeaderThreadsButton.Visibility = SupportsServerFeature("threadDirectory") && _channelId > 0
            && !_vm.Channels.Any(c => c.Id == _channelId && c.IsVoice)
            && ChannelContent.Visibility == Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;
    }
    private async void ThreadDirectory_Click(object sender, RoutedEventArgs e) =>
        await Safe(T("查看讨论串列表"), () => ShowThreadDirectoryAsync());

    private async Task ShowThreadDirectoryAsync(
        Func<JsonObject, Task<JsonNode>>? offlineQuery = null) {
        // An unsupported server throws, which Safe reports. Having no channel returns without
        // doing anything.
        if (!SupportsServerFeature("threadDirectory")) throw new InvalidOperationException(T("当前服务器尚不支持讨论串目录。"));
        if (_channelId <= 0) return;
        var channelId = _channelId;
        var panel = OpenDrawer(T("讨论串"), "thread-directory");
        // The drawer generation is captured so the create button does nothing once the drawer is
        // reopened or the channel changes.
        var generation = _drawerGeneration;
        if (CanCreateStandaloneThread(channelId))
            UiKit.Button(panel, T("创建讨论串"), () => {
                if (_drawerGeneration == generation && _channelId == channelId && CanCreateStandaloneThread(channelId))
                    ShowStandaloneThreadForm(channelId);
                return Task.CompletedTask;
            }, primary: true);
        // Rows open by message id, and the current predicate ties the view to this drawer,
        // generation and channel.
        await BuildThreadDirectoryViewAsync(panel, channelId, (message, _) => OpenDirectoryThreadAsync(Json.Int(message["id"])),
            () => _drawerMode == "thread-directory" && generation == _drawerGeneration && channelId == _channelId, offlineQuery);
    }

    /// <summary>
    /// Only text channels found in _allChannels that are neither DMs nor private discussions
    /// qualify, and the user also needs platform send rights and channel view and send rights.
    /// </summary>
    private bool CanCreateStandaloneThread(int channelId) => SupportsServerFeature("standaloneThreads")
        && !MessageChannelRevoked(channelId) && CanPlatform("SEND_MESSAGES")
        && ChannelAllows(channelId, "VIEW_CHANNEL") && ChannelAllows(channelId, "SEND_MESSAGES")
        && _allChannels.Any(channel => Json.Int(channel["id"]) == channelId && Json.Str(channel["type"]) == "TEXT"
            && !Json.Bool(channel["isDm"]) && channel["privateDiscussion"] is null);

    /// <summary>
    /// The form that creates a standalone discussion in a channel; ThreadComposer (MainWindow.ThreadDirectoryScopes.cs)
    /// sends threads.create once and opens what it created.
    /// </summary>
    private void ShowStandaloneThreadForm(int channelId) {
        var panel = OpenDrawer(T("创建讨论串"), "thread-create");
        var composer = new ThreadComposer {
            Session = CaptureSurfaceContext(), Owner = this, ChannelId = channelId, Connection = _server!,
            // The per-channel key is shared with the pending-send bookkeeping, so one channel has
            // at most one creation in flight under this key.
            Key = $"standalone-thread:{channelId}"
        };
        composer.Input = UiKit.Input(panel, T("讨论主题"), "", 120);
        composer.CreateButton = UiKit.Button(panel, T("创建讨论串"), composer.CreateAsync, primary: true);
        // Creation starts disabled and turns on only for a non-blank title.
        composer.CreateButton.IsEnabled = false;
        composer.Input.TextChanged += composer.OnInputChanged;
        UiKit.Button(panel, T("返回讨论串列表"), composer.ShowDirectoryAsync);
    }

    private async Task BuildThreadDirectoryViewAsync(
        Panel panel,
        int channelId,
        Func<JsonNode, bool, Task> choose,
        Func<bool> current,
        Func<JsonObject, Task<JsonNode>>? offlineQuery = null,
        bool selection = false) {
        var connection = _server;
        var filters = new[] {
            new ThreadDirectoryFilter("active", T("活跃")),
            new ThreadDirectoryFilter("archived", T("已归档")),
            new ThreadDirectoryFilter("all", T("全部"))
        };
        var filter = new System.Windows.Controls.ListBox {
            Style = (Style)FindResource("DiscussionStateSegments"),
            ItemsSource = filters,
            SelectedIndex = 0
        };
        var rows = new StackPanel();
        var status = UiKit.Text("", 12);
        var more = new Button { Content = T("加载更多讨论"), Margin = new Thickness(0, 10, 0, 0), Visibility = Visibility.Collapsed };
        var refresh = new Button { Content = T("刷新讨论"), Margin = new Thickness(0, 8, 0, 0) };
        AutomationProperties.SetName(filter, T("讨论状态"));
        panel.Children.Add(filter);
        panel.Children.Add(rows);
        panel.Children.Add(status);
        panel.Children.Add(more);
        panel.Children.Add(refresh);
        // Paging and request state stay in this view's ThreadDirectory, so each built view keeps
        // its own cursor and seen set.
        var directory = new ThreadDirectory {
            Current = current, Connection = connection!, Owner = this, Status = status, Seen = [],
            ChannelId = channelId, DeletedRoots = [], Rows = rows, More = more, Filter = filter,
            OfflineQuery = offlineQuery, Selection = selection, Choose = choose
        };

        // Every change goes to HandleOpenThreadStateUpdate first, which does its own filtering.
        // The list refreshes only for changes in this channel.
        void OnChanged(int ChannelId, int id, JsonNode? m) {
            if (m is not null) HandleOpenThreadStateUpdate(m);
            if (ChannelId != channelId) return;
            Safe(() => directory.LoadAsync(false), false);
        }

        // True only while the "all" segment, index 2, is selected.
        bool descending() => filter.SelectedIndex == Array.FindIndex(filters, f => f.Value == "all");

        // Subscribing on Loaded and unsubscribing on Unloaded stops a discarded panel from
        // receiving changes. The check below covers a panel that is already loaded when built,
        // because Loaded has already fired for it.
        panel.Loaded += (_, _) => _messageChanges.Changed += OnChanged;
        panel.Unloaded += (_, _) => _messageChanges.Changed -= OnChanged;
        if (panel.IsLoaded) _messageChanges.Changed += OnChanged;

        filter.SelectionChanged += (_, _) => Safe(() => directory.LoadAsync(false));
        more.Click += (_, _) => Safe(() => directory.LoadAsync(true));
        refresh.Click += (_, _) => Safe(() => directory.LoadAsync(false));
        // Only the browsing view registers the shared reload, and that reload reloads only under
        // the "all" filter.
        if (!selection)
            _reloadThreadDirectory = async () => {
                if (descending()) await directory.LoadAsync(false);
            };
        await directory.LoadAsync(false);
    }

    private async Task OpenDirectoryThreadAsync(
        int id,
        Func<Task<JsonNode>>? lookup = null,
        Func<MessageItem, Task>? open = null,
        Func<bool>? current = null) {
        var connection = _server;
        var generation = _drawerGeneration;
        var channelId = _channelId;
        // A supplied lookup replaces the messages.getOne query. Without one, a missing or
        // disconnected connection throws.
        var item = lookup is not null ? await lookup()
            : await (connection?.Connected == true ? connection.QueryAsync("messages.getOne", new { messageId = id })
                : throw new InvalidOperationException(T("尚未连接服务器。")));
        // After the await, the result is dropped silently if the connection, drawer generation,
        // channel or caller predicate changed.
        if (!ReferenceEquals(connection, _server) || generation != _drawerGeneration || channelId != _channelId
            || current?.Invoke() == false) return;
        // Only roots open: a missing item, a mismatched id or channel, or a reply with a parent
        // all raise the deleted-or-denied error.
        if (item is not JsonObject || Json.Int(item["id"]) != id || Json.Int(item["channelId"]) != channelId
            || Json.Int(item["parentMessageId"]) > 0) throw new InvalidOperationException(T("讨论已删除或无权访问。"));
        if (open is not null) await open(MakeMessage(item));
        else await ShowThreadAsync(MakeMessage(item));
    }

    private void HandleOpenThreadRootDeletion(int channel, int id) {
        var scope = _threadReadScope;
        // Only the current scope showing this exact root in this channel reacts.
        if (scope is null || !scope.Current() || scope.Channel != channel || scope.Root != id) return;
        scope.RootDeleted = true;
        scope.ReadDenied = true;
        // The version bump and the cleared messages, cursor, new-reply ids and typing users leave
        // nothing of the deleted thread on screen.
        scope.Version++;
        scope.Loading = false;
        scope.Error = T("讨论已删除或无权访问。");
        _threadMessages.Clear();
        _threadCursor = null; _threadEntryParent = null;
        _threadNewReplyIds.Clear();
        UpdateThreadNewReplies();
        scope.TypingUsers.Clear();
        if (scope.TypingStatus is { } typing) typing.Visibility = Visibility.Collapsed;
        if (scope.SlowModeHint is { } slowMode) UpdateSlowModeHint(slowMode, channel);
        if (scope.ParentPreview is { } parentPreview) parentPreview.Visibility = Visibility.Collapsed;
        SetThreadReplyAccess(id, false);
        // A scope without a status line yet has its panel replaced by the error text. Otherwise
        // UpdateThreadReadUi shows the error and hides the buttons.
        if (scope.Status is null) {
            scope.Panel.Children.Clear();
            scope.Panel.Children.Add(UiKit.Text(scope.Error, 13));
        } else UpdateThreadReadUi(scope);
    }

    private void RetireThreadRead(ThreadReadScope scope) {
        // Runs once, and only for a scope that still owns the drawer but is no longer current,
        // such as after an account, server, modal or channel change.
        if (scope.Retired || !scope.OwnSurface() || scope.Current()) return;
        scope.Retired = true;
        _threadId = 0;
        _threadMessages.Clear(); _threadCursor = null; _threadEntryParent = null; _threadEntryParentGeneration = -1;
        ResetThreadAccess();
        scope.Panel.Children.Clear();
        scope.Panel.Children.Add(UiKit.Text(T("账号或连接已改变，请关闭后重新打开讨论。"), 13));
    }


    private async Task ShowThreadAsync(MessageItem source, int? targetMessageId = null, ThreadJumpPage? prepared = null,
        FrameworkElement? opener = null) {
        if (source.SpoilerCurrent?.Invoke() == false || Json.Int(source.Data["channelId"]) != _channelId) return;
        // A reply opens its parent's thread, so reply 42 under parent 10 gives root 10. A
        // non-reply is its own root.
        var rootId = Json.Int(source.Data["parentMessageId"]) is > 0 and var parent ? parent : source.Id;
        if (rootId <= 0) return;
        // If the same root and target are already resolving in a live scope, its floating window
        // is activated instead of building a second drawer.
        if (_threadReadScope is { Resolving: true } prebound && prebound.Root == rootId && prebound.Channel == _channelId
            && prebound.Target == targetMessageId && prebound.Current())
        {
            if (_floatingSurfaces.TryGetValue(DrawerPanel, out var bound)) bound.Activate();
            return;
        }
        var sourceSession = CaptureSurfaceContext();
        var sourceAccount = _cloudAccountGeneration;
        var sourceServer = _settings.Server;
        var sourceChannel = _channelId;
        var sourceModal = _modalOpenVersion;
        var sourceSettings = _settingsFormGeneration;
        var origin = CaptureDiscussionOrigin(sourceChannel, rootId, source, opener);
        var panel = OpenDrawer(T("讨论串"), "thread");
        var generation = _drawerGeneration;
        _discussionOrigin = origin;
        _threadId = rootId;
        _threadChannelId = sourceChannel;
        _threadMessages.Clear();
        _threadCursor = null;
        // The scope starts as null so its closures can compare the live scope to this instance by
        // reference.
        ThreadReadScope? scope = null;
        // OwnSurface checks only drawer, panel, generation, root and channel. Current also
        // requires the same account, server, modal, settings form and channel identity that were
        // captured above.
        scope = new ThreadReadScope {
            Current = () => DrawerPanel.Visibility == Visibility.Visible && _threadReadScope is { } active
                && ReferenceEquals(active, scope) && active.Panel == panel && active.Generation == generation
                && active.Root == rootId && active.Channel == sourceChannel && _threadId == rootId && _threadChannelId == sourceChannel
                && CloudAccountCurrent(sourceAccount, sourceServer)
                && _modalOpenVersion == sourceModal && _settingsFormGeneration == sourceSettings
                && CurrentChannelIdentity(sourceChannel, sourceSession),
            OwnSurface = () => DrawerPanel.Visibility == Visibility.Visible && _threadReadScope is { } active
                && ReferenceEquals(active, scope) && active.Panel == panel && active.Generation == generation
                && active.Root == rootId && active.Channel == sourceChannel,
            Query = CaptureThreadQuery(),
            Panel = panel, Root = rootId, Channel = sourceChannel, Generation = generation,
            Target = targetMessageId, Resolving = true,
        };
        // The scope is published before resolving so state updates and deletions arriving during
        // the load find it.
        _threadReadScope = scope;
        // The discussion's state (reply access, follow, archive, lock, tags) loads beside the
        // replies; access changes reload it through _reloadThreadAccess.
        if (_server is { } stateConnection) {
            var threadState = new ThreadStateScope { window = this, scope = scope, connection = stateConnection, messageId = rootId, channelId = sourceChannel };
            _reloadThreadAccess = threadState.RefreshAsync;
            _ = Safe(threadState.RefreshAsync, false);
        }
        try {
            await InitializeThreadReadAsync(scope, source.Id == rootId ? source : _vm.Messages.FirstOrDefault(m => m.Id == rootId),
                targetMessageId, prepared);
        } finally { scope.Resolving = false; }
    }

    /// <summary>
    /// The channel a discussion was opened from is still listed, in the session and community
    /// captured with it.
    /// </summary>
    private bool CurrentChannelIdentity(int channel, SurfaceContext session) =>
        session.SameScope(this) && _vm.Channels.Any(item => item.Id == channel);

    /// <summary>
    /// Opens the message's discussion and makes the message the thread reply's target.
    /// </summary>
    private void PrepareThreadReplyTo(MessageItem message) => _ = Safe(async () =>
    {
        await ShowThreadAsync(message);
        TrySetThreadReply(message);
    });

    /// <summary>
    /// Replies in a private discussion are blocked where the channel denies sending.
    /// </summary>
    private bool IsPrivateDiscussionEditBlocked(int channel) => !ChannelAllows(channel, "SEND_MESSAGES");
    /// <summary>
    /// Keeps the latest channel permission snapshot together with the surface it arrived on.
    /// </summary>
    private void ApplyPrivateDiscussionEditPermissions(JsonObject snapshot) =>
        _privateDiscussionEditPermissions = (CaptureSurfaceContext(), snapshot);

    private void UpdateThreadReadUi(ThreadReadScope scope) {
        if (!scope.Current()) { RetireThreadRead(scope); return; }
        if (scope.Status is not null) {
            // Loading takes priority over an error, an error over an empty list, and a non-empty
            // list shows nothing.
            scope.Status.Text = scope.Loading ? T("正在加载回复…")
                : scope.Error.Length > 0 ? scope.Error
                : _threadMessages.Count == 0 ? T("还没有讨论回复。") : "";
        }
        ThreadManagementButton.IsEnabled = !scope.ReadDenied && !scope.RootDeleted;
        if (!ThreadManagementButton.IsEnabled && ThreadManagementButton.ContextMenu is { } menu)
            menu.IsOpen = false;
        if (scope.Older is not null) {
            // The older-replies button shows only while a cursor remains.
            scope.Older.Visibility = _threadCursor is null ? Visibility.Collapsed : Visibility.Visible;
            scope.Older.IsEnabled = !scope.Loading;
        }
        if (scope.Latest is not null) {
            // Latest shows when the history is detached or an older page is loading, never for
            // denied or deleted threads.
            var show = _threadHistoryDetached || scope.Loading && scope.Mode == "older";
            scope.Latest.Visibility = show && !scope.ReadDenied && !scope.RootDeleted
                ? Visibility.Visible : Visibility.Collapsed;
            scope.Latest.IsEnabled = !scope.RootDeleted && (!scope.Loading || scope.Mode == "older");
        }
        if (scope.Retry is not null) {
            // Retry shows for any error except a deleted root.
            scope.Retry.Visibility = !scope.RootDeleted && scope.Error.Length > 0
                ? Visibility.Visible : Visibility.Collapsed;
            scope.Retry.IsEnabled = !scope.Loading;
        }
    }

    private Button ThreadReadButton(ThreadReadScope scope, string label, Func<Task> action) {
        var button = new Button {
            Content = T(label), Margin = new Thickness(0, 3, 0, 7), HorizontalAlignment = HorizontalAlignment.Center,
            Style = (Style)FindResource("ChannelActionButton")
        };
        // Both the automation action and the click check Current, so a stale scope retires instead
        // of running the action.
        UiKit.Actions.Add(button, async () => {
            if (!scope.Current()) RetireThreadRead(scope);
            else await action();
        });
        button.Click += (_, _) => {
            if (!scope.Current()) RetireThreadRead(scope);
            else Safe(action);
        };
        scope.Panel.Children.Add(button);
        return button;
    }

	// The loaded state of an open public discussion (threads.getState): its reply access and its
	// management menu. The classes below come from MainWindow.ThreadStateMenus.cs; this part holds their
	// state and the checks they call.
	private sealed partial class ThreadStateScope {
		public MainWindow window = default!;
		public ThreadReadScope scope = default!;
		public ServerConnection connection = default!;
		public int messageId;
		public int channelId;
		public JsonNode? state;
		public bool updating;
		public int readVersion;
		public Action? retryAction;
		public Action? followAction;
		public Func<JsonNode, bool>? forumMatcher;
		// Still the open discussion of this scope, on the connection the state was read from.
		internal bool IsCurrent() => scope.Current() && ReferenceEquals(connection, window._server);
		// A state answer must be an object.
		internal static bool IsValidState(JsonNode? current) => current is JsonObject;
		// Applies loaded state: reply access from it, and the management menu built from it.
		internal void ApplyState() {
			window.ApplyThreadReplyAccess(state!, messageId);
			scope.PopulateManagement = new ThreadManagementMenu{thread=this,archived=Json.Bool(state!["archived"]),locked=Json.Bool(state["locked"])}.Populate;
		}
		// Shows a load failure in the discussion's status line.
		internal void ShowErrorText(string text) { scope.Error = text; window.UpdateThreadReadUi(scope); }
		// Follows or unfollows the discussion, then reloads its state.
		internal async void ToggleFollow() => await window.Safe(async () => {
			await connection.MutateAsync("threads.follow", new { id = messageId, enabled = !Json.Bool(state!["following"]) });
			if (IsCurrent()) await RefreshAsync();
		});
		// The forum channel whose tags the discussion can carry.
		internal bool IsForumChannel(JsonNode c) => c != null && Json.Int(c["id"]) == channelId;
	}

	private sealed partial class ThreadStateScope {
		internal async Task RefreshAsync() {
			// Skipped while an update is running, because UpdateAsync refreshes on its own once it
			// clears updating.
			if(!IsCurrent()||updating)return;
			// Bumping the counter makes any earlier read that is still running discard its result.
			// If reads 4 and 5 overlap, only read 5's response is applied.
			readVersion++;
			int version=readVersion;long permissionRevision=window._messageChannelPermissionRevision;
			// State is replaced only if no newer read has started, the permission revision is
			// unchanged and IsCurrent still holds. A response that IsValidState rejects is turned into an error
			// and shown through the catch.
			try{var current=await scope.Query("threads.getState",new JsonObject{["messageId"]=messageId});if(version!=readVersion||permissionRevision!=window._messageChannelPermissionRevision||!IsCurrent())return;if(!IsValidState(current))throw new InvalidOperationException(T("讨论暂时无法加载。"));state=current;ApplyState();}
			catch(Exception error){if(version!=readVersion||permissionRevision!=window._messageChannelPermissionRevision||!IsCurrent())return;ShowError(error);}
		}
		internal async Task UpdateAsync(JsonObject changes) {
			if(!IsCurrent()||updating)return;
			updating=true;
			// Changing the lock bumps readVersion so that a read already in flight with the old
			// lock state is dropped. Reply access stays off until the refresh.
			if(changes.ContainsKey("locked")){readVersion++;window.SetThreadReplyAccess(messageId,false);}
			// Requires loaded state. The server is sent the revision this client last saw.
			changes["messageId"]=messageId;changes["expectedRevision"]=Json.Int(state!["revision"]);
			Exception? failure=null;
			try{await connection.MutateAsync("threads.updateState",changes);}
			catch(Exception error){failure=error;}
			// updating must be cleared first, because RefreshAsync returns early while it is set.
			// A failure is rethrown only after the refresh, keeping its original stack trace.
			updating=false;if(IsCurrent())await RefreshAsync();if(failure!=null)ExceptionDispatchInfo.Capture(failure).Throw();
		}
		internal void ShowError(Exception error) {
			// A deleted thread is handed to root-deletion handling instead of showing error text
			// or a retry item.
			if(error is RpcException rpc&&rpc.Code=="NOT_FOUND"&&error.Message=="Thread not found"){window.HandleOpenThreadRootDeletion(channelId,messageId);return;}
			window.SetThreadReplyAccess(messageId,false);ShowErrorText(UserError.Format(error));
			// After an error, the management menu offers only a retry.
			scope.PopulateManagement=AddRetryMenu;
		}
		/// <summary>
		/// The delegate is cached in retryAction, so the same instance is reused on every menu build.
		/// </summary>
		internal void AddRetryMenu(ContextMenu menu) {AddMenu(menu,T("重试"),retryAction??=Retry);}
		internal async void Retry() {await window.Safe(RefreshAsync);}
	}

	private sealed class ThreadManagementMenu {
		public ThreadStateScope thread = default!;
		public bool archived;
		public bool locked;
		public Func<Task>? archiveTask;
		public Action? archiveAction;
		public Func<Task>? lockTask;
		public Action? lockAction;
		public ThreadManagementMenu() {
		}

		internal void Populate(ContextMenu menu) {
			var tagMenu = new ThreadTagMenu{owner=this};
			// No thread items are added while an update runs or when IsCurrent fails.
			if(!thread.IsCurrent()||thread.updating)return;
			menu.Items.Add(new Separator());
			AddMenu(menu,Json.Bool(thread.state!["following"])?T("取消关注讨论"):T("关注讨论"),thread.followAction??=thread.ToggleFollow);
			// Archive and tags need canManage or canEdit. Locking needs canManage.
			if(!Json.Bool(thread.state!["canManage"])&&!Json.Bool(thread.state["canEdit"]))return;
			AddMenu(menu,archived?T("恢复讨论"):T("归档讨论"),archiveAction??=ToggleArchive);
			if(Json.Bool(thread.state["canManage"]))AddMenu(menu,locked?T("解除锁定"):T("锁定讨论"),lockAction??=ToggleLock);
			var selected = Json.Arr(thread.state["tags"]).Select(t=>Json.Str(t)).ToHashSet();
			var forum = thread.window._allChannels.FirstOrDefault(thread.forumMatcher??=thread.IsForumChannel);
			var tags = new MenuItem{Header=T("帖子标签")};
			tagMenu.boxes = new List<(string id, MenuItem item)>();
			// Moderated tags stay disabled unless the user can manage. Items remain open on click
			// so that several tags can be toggled before saving.
			foreach(var t in (forum==null?null:Json.Arr(forum["forumTags"]))??new JsonArray()){if(t==null)continue;var id=Json.Str(t["id"]);var item=new MenuItem{Header=Json.Str(t["name"]),IsCheckable=true,IsChecked=selected.Contains(id),StaysOpenOnClick=true,IsEnabled=Json.Bool(thread.state!["canManage"])||!Json.Bool(t["moderated"])};tags.Items.Add(item);tagMenu.boxes.Add((id,item));}
			// A forum with no tags gets no tag submenu.
			if(tagMenu.boxes.Count==0)return;
			var save = new MenuItem{Header=T("保存帖子标签")};save.Click+=tagMenu.OnSaveClick;
			tags.Items.Add(new Separator());tags.Items.Add(save);
			menu.Items.Add(tags);
		}
		internal async void ToggleArchive() {await thread.window.Safe(archiveTask??=ToggleArchiveAsync);}
		internal Task ToggleArchiveAsync() {
			// The request asks for the opposite of the archived flag the menu was built with.
			return thread.UpdateAsync(new JsonObject{["archived"]=!archived});
		}
		internal async void ToggleLock() {await thread.window.Safe(lockTask??=ToggleLockAsync);}
		internal Task ToggleLockAsync() {
			return thread.UpdateAsync(new JsonObject{["locked"]=!locked});
		}
	}

	private sealed class ThreadTagMenu {
		public List<(string id, MenuItem item)> boxes = default!;
		public ThreadManagementMenu owner = default!;
		public Func<Task>? saveTask;
		public ThreadTagMenu() {
		}

		internal async void OnSaveClick(object sender, RoutedEventArgs e) {
			await owner.thread.window.Safe(saveTask??=SaveAsync);
		}

		internal Task SaveAsync() {
			// Sends the full set of checked tag ids, which is an empty array when nothing is
			// checked.
			return owner.thread.UpdateAsync(new JsonObject{["tags"]=new JsonArray(boxes.Where(b=>b.item.IsChecked).Select(b=>(JsonNode?)JsonValue.Create(b.id)).ToArray())});
		}
	}
}
