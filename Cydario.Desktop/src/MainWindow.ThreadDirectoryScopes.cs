/*
 * Holds small state objects that the main window's handlers bind to, each keeping values captured
 * when a piece of work began. After an await, those values are compared with the owner window's
 * live fields, such as connection identity, revisions, generations and channel id, so a late
 * result is dropped rather than applied to a view that has changed. Sync requests layer their
 * checks from cursor to access to structure. The thread composer creates one thread and then opens
 * it. The thread directory loads pages into button rows, and message-change events remove deleted
 * roots from it. Each row's ThreadDirectoryEntry checks again that the directory is current before calling the
 * Choose callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Cydario.Core;

namespace Cydario.Desktop;

public partial class MainWindow : Window
{


    private sealed class SyncScope
    {
        public MainWindow Owner;
        public ServerConnection Connection;

        /// <summary>
        /// A null node and a node without "sequence" both map to 0, so either counts as unseen
        /// unless 0 is in the set; for example, sequence 42 with a seen set of {41, 42} gives
        /// false.
        /// </summary>
        internal bool IsUnseen(JsonNode? node) =>
            !Owner._seenSyncEvents.Contains(node != null ? Json.Long(node["sequence"], 0L) : 0L);

        /// <summary>
        /// GetValueOrDefault yields 0 for an id absent from _unread, so an unknown id counts as
        /// having no unread messages.
        /// </summary>
        internal bool HasNoUnread(int id) => Owner._unread.GetValueOrDefault(id) == 0;
    }

    /// <summary>
    /// Snapshot of the owner's sync position and revisions taken when a request was sent.
    /// SameAccess and SameStructure both build on SameCursor, and each added field must also still
    /// match.
    /// </summary>
    private sealed class SyncRequest
    {
        public string RequestedCursor;
        public long RequestedResetRevision;
        public long AccessRevision;
        public long PermissionRevision;
        public long StructureRequest;
        public long Through;
        public SyncScope Scope;

        /// <summary>
        /// ReferenceEquals compares connection identity, so if _server is replaced by a new object
        /// after a reconnect, this fails even when the cursor string and reset revision happen to
        /// match.
        /// </summary>
        internal bool SameCursor() =>
            ReferenceEquals(Scope.Owner._server, Scope.Connection)
            && Scope.Owner._syncCursor == RequestedCursor
            && Scope.Owner._syncResetRevision == RequestedResetRevision;

        internal bool SameStructure() =>
            SameCursor()
            && Scope.Owner._messageChannelAccessRevision == AccessRevision
            && Scope.Owner._messageChannelPermissionRevision == PermissionRevision
            && Scope.Owner._structureRefreshRequest == StructureRequest;

        internal bool SameAccess() =>
            SameCursor()
            && Scope.Owner._messageChannelAccessRevision == AccessRevision
            && Scope.Owner._messageChannelPermissionRevision == PermissionRevision;

        /// <summary>
        /// Inclusive bound: with Through = 10, sequence 10 is covered and 11 is not.
        /// </summary>
        internal bool IsThrough(long sequence) => sequence <= Through;
    }

    private sealed class TacticsBoardOpening
    {
        public Grid Surface;
        public TacticsBoardView View;
        public bool OpeningChanged;
        public SurfaceContext Scope;
        public MainWindow Owner;
        public long Account;
        public string Server;
        public long Modal;
        public int Drawer;
        public int Channel;

        internal void OnVisibilityChanged(object sender, DependencyPropertyChangedEventArgs args)
        {
            // Nothing here clears OpeningChanged, so a surface that is hidden and later shown
            // again still fails IsStillOpen.
            if (!Surface.IsVisible || !Surface.IsEnabled || !View.IsVisible)
                OpeningChanged = true;
        }

        /// <summary>
        /// Every snapshot field must equal the owner's live value and the surface must still be
        /// visible and enabled. The visual-tree walk comes last, so &amp;&amp; short-circuiting
        /// skips it whenever a cheaper check already fails.
        /// </summary>
        internal bool IsStillOpen() =>
            !OpeningChanged
            && Scope.SameSession(Owner)
            && Account == Owner._cloudAccountGeneration
            && Server == Owner._settings.Server
            && Modal == Owner._modalOpenVersion
            && Drawer == Owner._drawerGeneration
            && Channel == Owner._channelId
            && Surface.IsVisible
            && Surface.IsEnabled
            && View.IsVisible
            && Owner.TopFixedSurface is null
            && VisualDescendants(Surface).Contains(View);
    }

    private sealed class ThemeCards
    {
        public MainWindow Owner;
        public Dictionary<string, Border> Cards;

        internal void Highlight()
        {
            // The card whose key equals the current theme gets the accent border and all others
            // turn transparent; if the setting matches no key, every card is transparent.
            foreach (var card in Cards)
                card.Value.BorderBrush = card.Key == Owner._settings.Theme ? UiKit.Brush("#5865F2") : Brushes.Transparent;
        }
    }

    private sealed class ThemeCardChoice
    {
        public string Key;
        public ThemeCards Themes;

        internal void OnClick(object sender, RoutedEventArgs args)
        {
            // The setting is assigned before Highlight runs, which compares against
            // _settings.Theme; highlighting first would mark the previous card.
            Themes.Owner._settings.Theme = Key;
            ThemePalette.Apply(Key);
            Themes.Owner._settings.Save();
            Themes.Highlight();
        }
    }

    private sealed class ThreadComposer
    {
        public SurfaceContext Session;
        public MainWindow Owner;
        public int ChannelId;
        public ServerConnection Connection;
        public int Created;
        public TextBox Input;
        public string Key;
        public Button CreateButton;

        /// <summary>
        /// Both the drawer session and the owner's open channel must still match what the composer
        /// was built for.
        /// </summary>
        internal bool IsCurrent() => Session.DrawerCurrent(Owner) && Owner._channelId == ChannelId;

        internal async Task CreateAsync()
        {
            // A stale composer returns quietly, while a missing connection or permission throws a
            // localized InvalidOperationException for the caller to show.
            if (!IsCurrent())
                return;
            if (Connection?.Connected != true)
                throw new InvalidOperationException(Localization.T("尚未连接服务器。"));
            if (!Owner.CanCreateStandaloneThread(ChannelId))
                throw new InvalidOperationException(Localization.T("你没有在此频道发送消息的权限。"));
            // A positive Created means an earlier call already made the thread, so a further click
            // opens it instead of creating a second one.
            if (Created > 0)
            {
                await Owner.OpenDirectoryThreadAsync(Created, null, null, null);
                return;
            }
            var content = Input.Text.Trim();
            if (content.Length == 0)
                return;
            var request = new JsonObject
            {
                ["channelId"] = ChannelId,
                ["content"] = content
            };
            // The id is added to the request only after Identify has seen it, and the same Key and
            // id are passed to Complete once the server's answer has been accepted.
            var clientMessageId = Owner._sendAttempts.Identify(Key, request);
            request["clientMessageId"] = clientMessageId;
            // Locking the input keeps the sent text fixed during the call. The finally block
            // leaves it locked after a success (Created > 0) and unlocks it after a failure.
            Input.IsReadOnly = true;
            try
            {
                var result = await Connection.MutateAsync("threads.create", request);
                // If the view moved on during the await, nothing is recorded and the method leaves
                // before opening anything.
                if (!IsCurrent())
                    return;
                // The answer must belong to this channel and carry a positive parentMessageId,
                // which becomes Created.
                if (result == null
                    || Json.Int(result["channelId"], 0) != ChannelId
                    || Json.Int(result["parentMessageId"], 0) <= 0)
                    throw new InvalidOperationException(Localization.T("服务器返回的消息列表无效。"));
                Created = Json.Int(result["parentMessageId"], 0);
                Owner._sendAttempts.Complete(Key, clientMessageId);
                Owner.QueuePublicDiscussionRefresh(ChannelId);
                // The embedded message is shown directly only when it is the root just created,
                // with an id equal to Created, the same channel and no parent; otherwise the
                // thread is opened by id.
                if (result["message"] is JsonObject message
                    && Json.Int(message["id"], 0) == Created
                    && Json.Int(message["channelId"], 0) == ChannelId
                    && Json.Int(message["parentMessageId"], 0) <= 0)
                    await Owner.ShowThreadAsync(Owner.MakeMessage(message), null, null, null);
                else
                    await Owner.OpenDirectoryThreadAsync(Created, null, null, null);
            }
            finally
            {
                Input.IsReadOnly = Created > 0;
            }
        }

        internal void OnInputChanged(object sender, TextChangedEventArgs args)
        {
            // Enabled only while the input is editable and holds non-blank text, so the button
            // stays off after a thread has been created.
            CreateButton.IsEnabled = !Input.IsReadOnly && !string.IsNullOrWhiteSpace(Input.Text);
        }

        internal Task ShowDirectoryAsync() => IsCurrent() ? Owner.ShowThreadDirectoryAsync(null) : Task.CompletedTask;
    }

    private sealed class ThreadDirectory
    {
        public Func<bool> Current;
        public ServerConnection Connection;
        public MainWindow Owner;
        public long RequestVersion;
        public TextBlock Status;
        public HashSet<int> Seen;
        public JsonNode? Cursor;
        public int ChannelId;
        public HashSet<int> DeletedRoots;
        public StackPanel Rows;
        public bool Loading;
        public bool Failed;
        public Button More;
        public ListBox Filter;
        public Func<JsonObject, Task<JsonNode>>? OfflineQuery;
        public bool Selection;
        public Func<JsonNode, bool, Task> Choose;

        /// <summary>
        /// RequestVersion grows with every load, so an answer whose version is not the latest is
        /// ignored even if the view is otherwise unchanged.
        /// </summary>
        internal bool IsCurrent(long version) =>
            Current() && ReferenceEquals(Connection, Owner._server) && version == RequestVersion;

        internal void UpdateStatus()
        {
            // The empty message appears only when nothing is shown and no further page exists;
            // zero rows with a pending cursor show the count 0.
            Status.Text = Seen.Count == 0 && Cursor == null
                ? Localization.T("这里还没有符合条件的讨论。")
                : Localization.F("已显示 {0} 个讨论", new object[] { Seen.Count });
        }

        internal void OnMessageChanged(int source, int id, JsonNode? message)
        {
            // Only deletions (a null message) in this channel on the current connection are
            // handled.
            if (source != ChannelId || message != null || !Current() || !ReferenceEquals(Connection, Owner._server))
                return;
            // The id is recorded before the Seen check, so a root deleted before its page arrives
            // is still filtered out when that page loads.
            DeletedRoots.Add(id);
            if (!Seen.Remove(id))
                return;
            // Rows are matched by their int Tag, which holds the message id.
            var row = Rows.Children.OfType<Button>().FirstOrDefault(button => button.Tag is int tag && tag == id);
            if (row != null)
                Rows.Children.Remove(row);
            // While loading or after a failure the status shows that state's text, so it is left
            // alone.
            if (!Loading && !Failed)
                UpdateStatus();
        }

        internal void OnLoaded(object sender, RoutedEventArgs args)
        {
            // Removing first keeps a repeated Loaded event from subscribing the handler twice.
            Owner._messageChanges.Changed -= OnMessageChanged;
            Owner._messageChanges.Changed += OnMessageChanged;
        }

        internal void OnUnloaded(object sender, RoutedEventArgs args)
        {
            Owner._messageChanges.Changed -= OnMessageChanged;
        }

        internal async Task LoadAsync(bool append)
        {
            // Appends are dropped while a load runs, but a full reload proceeds and bumps the
            // version so the older load's results are discarded.
            if (append && Loading)
                return;
            var version = ++RequestVersion;
            Loading = true;
            Failed = false;
            More.IsEnabled = false;
            // A full reload resets rows, Seen and the cursor but keeps DeletedRoots, so known
            // deletions stay hidden.
            if (!append)
            {
                Rows.Children.Clear();
                Seen.Clear();
                Cursor = null;
                More.Visibility = Visibility.Collapsed;
            }
            Status.Text = Localization.T("正在加载讨论…");
            // Pages hold at most 25 threads, filtered by the state value of the selected
            // ThreadDirectoryFilter.
            var request = new JsonObject
            {
                ["channelId"] = ChannelId,
                ["state"] = ((ThreadDirectoryFilter)Filter.SelectedItem).Value,
                ["limit"] = 25
            };
            var requestedCursor = append ? Cursor : null;
            // System.Text.Json lets a node have only one parent, so cloning keeps the stored
            // Cursor unattached and comparable after it is placed in the request.
            if (requestedCursor != null)
                request["cursor"] = requestedCursor.DeepClone();
            try
            {
                try
                {
                    JsonNode? answer;
                    // An offline query takes precedence over the live connection.
                    if (OfflineQuery != null)
                        answer = await OfflineQuery(request);
                    else if (Connection?.Connected == true)
                        answer = await Connection.QueryAsync("threads.list", request);
                    else
                        throw new InvalidOperationException(Localization.T("尚未连接服务器。"));
                    // Stale answers are discarded before any row or field changes.
                    if (!IsCurrent(version))
                        return;
                    if (answer?["threads"] is not JsonArray threads)
                        throw new InvalidOperationException(Localization.T("服务器返回的讨论列表无效。"));
                    foreach (var thread in threads)
                    {
                        if (thread?["message"] is not JsonObject message)
                            continue;
                        var id = Json.Int(message["id"], 0);
                        // Skips invalid ids, other channels, replies, deleted roots and ids
                        // already shown on an earlier page. Seen.Add comes last, so a row filtered
                        // for another reason is never marked seen.
                        if (id <= 0
                            || Json.Int(message["channelId"], 0) != ChannelId
                            || Json.Int(message["parentMessageId"], 0) > 0
                            || DeletedRoots.Contains(id)
                            || !Seen.Add(id))
                            continue;
                        var canReply = Json.Bool(thread["canReply"], false);
                        var archived = thread["state"] is { } archivedState && Json.Bool(archivedState["archived"], false);
                        var locked = thread["state"] is { } lockedState && Json.Bool(lockedState["locked"], false);
                        var preview = MessageItem.PlainText(Json.Str(message["content"], ""), null);
                        // A 200-character text becomes its first 180 characters plus an ellipsis;
                        // an empty text, such as one with only attachments, gets a fixed label.
                        if (preview.Length > 180)
                            preview = preview.Substring(0, 180) + "…";
                        if (preview.Length == 0)
                            preview = Localization.T("附件消息");
                        // Empty parts are dropped before joining, so an active, unlocked,
                        // replyable thread shows just two labels around one separator.
                        var detail = string.Join(" · ", new[]
                        {
                            archived ? Localization.T("已归档") : Localization.T("活跃"),
                            locked ? Localization.T("已锁定") : "",
                            canReply ? Localization.T("可回复") : Localization.T("只读")
                        }.Where(part => part.Length > 0));
                        var content = new StackPanel();
                        content.Children.Add(UiKit.Text(preview, 13d, "#F2F3F5", false));
                        content.Children.Add(UiKit.Text(detail, 11d, "#949BA4", false));
                        var button = new Button
                        {
                            Content = content,
                            Tag = Json.Int(message["id"], 0),
                            HorizontalContentAlignment = HorizontalAlignment.Left,
                            Margin = new Thickness(0d, 5d, 0d, 5d),
                            Padding = new Thickness(9d)
                        };
                        // Disabled only in selection mode for a thread that cannot be replied to;
                        // outside selection mode every row stays clickable.
                        button.IsEnabled = !Selection | canReply;
                        button.ToolTip = Selection && !canReply ? Localization.T("此讨论目前不能回复或接收转发。") : detail;
                        var entry = new ThreadDirectoryEntry
                        {
                            Directory = this,
                            Message = message,
                            Id = id,
                            CanReply = canReply,
                            Row = button
                        };
                        entry.Row.Click += async (_, _) => await Owner.Safe(entry.ChooseAsync);
                        Rows.Children.Add(entry.Row);
                    }
                    var next = answer["nextCursor"] as JsonObject;
                    // A next cursor identical to the one just sent, by message id and last
                    // activity time, would page forever, so paging stops instead.
                    var repeated = requestedCursor != null
                        && next != null
                        && Json.Int(requestedCursor["messageId"], 0) == Json.Int(next["messageId"], 0)
                        && Json.Long(requestedCursor["lastActivityAt"], 0L) == Json.Long(next["lastActivityAt"], 0L);
                    Cursor = repeated ? null : next?.DeepClone();
                    More.Content = Localization.T("加载更多讨论");
                    More.Visibility = Cursor == null ? Visibility.Collapsed : Visibility.Visible;
                    UpdateStatus();
                }
                catch (Exception failure)
                {
                    if (!IsCurrent(version))
                        return;
                    Failed = true;
                    // Forbidden or missing channels clear the list; other errors keep the rows
                    // already shown and turn More into a retry button.
                    if (failure is RpcException { Code: "FORBIDDEN" or "NOT_FOUND" })
                    {
                        Rows.Children.Clear();
                        Seen.Clear();
                        Cursor = null;
                    }
                    Status.Text = Localization.T("讨论暂时无法加载：") + UserError.Format(failure);
                    More.Content = Localization.T("重试");
                    More.Visibility = Visibility.Visible;
                }
            }
            finally
            {
                // A superseded load leaves Loading and the button to the newer load that replaced
                // it.
                if (IsCurrent(version))
                {
                    Loading = false;
                    More.IsEnabled = true;
                }
            }
        }

        internal async void OnFilterChanged(object sender, SelectionChangedEventArgs args)
        {
            await LoadAsync(false);
        }

        internal async void OnMoreClick(object sender, RoutedEventArgs args)
        {
            // With a cursor this appends the next page. Without one, for example after a
            // first-page failure, it reloads from the start.
            await LoadAsync(Cursor != null);
        }

        internal async void OnRefreshClick(object sender, RoutedEventArgs args)
        {
            await LoadAsync(false);
        }

        internal Task ReloadIfCurrentAsync() => Current() ? LoadAsync(false) : Task.CompletedTask;
    }

    private sealed partial class ThreadDirectoryEntry
    {
        public Button Row;
        public int Id;
        public JsonObject Message;
        public bool CanReply;
        public ThreadDirectory Directory;

        internal async Task ChooseAsync()
        {
            // Choosing proceeds only if, since the row was built, the directory is still current
            // on the same connection, the root was not deleted and a reload has not removed the
            // row.
            if (Directory.Current()
                && ReferenceEquals(Directory.Connection, Directory.Owner._server)
                && !Directory.DeletedRoots.Contains(Id)
                && Directory.Rows.Children.Contains(Row))
                await Directory.Choose(Message, CanReply);
        }
    }
}
