// Left out of the build (see the README): MainWindow members from MainWindow.Threads.cs that nothing calls and that
// need more than small mends (names no file holds). Kept here unchanged so that no line of the first commit is lost.

namespace Cydario.Desktop;

public partial class MainWindow
{
    private Func<ServerConnection, Task>? SuspendThreadForReconnect() {
        var scope = _threadReadScope;
        // Returns null when there is nothing to restore. A scope already suspended returns its
        // stored delegate, so repeated calls share one restore.
        if (scope is null || scope.RootDeleted || scope.ReadDenied || !scope.OwnSurface())
            return null;
        if (scope.Reconnect is not null) return scope.Reconnect;
        if (!scope.Current()) return null;
        var session = CaptureSurfaceContext()!;
        // A detached reader resumes at its viewport, else at the target or the oldest loaded reply.
        var anchor = !_threadHistoryDetached ? null
            : CaptureThreadViewport(scope, null) is { } viewport ? viewport.MessageId
            : scope.Target ?? _threadMessages.FirstOrDefault()?.Id;
        // The reply quote is stored before the panel and editor are torn down.
        if (scope.ReplyEditor is not null) StoreThreadReplyQuote(scope);
        SetThreadReplyAccess(scope.Root, false);
        // Marking the scope retired and bumping its version happens before the placeholder, so
        // nothing keeps drawing into the old view.
        scope.Retired = true;
        scope.Version++;
        _threadMessages.Clear(); _threadCursor = null;
        _reloadThreadAccess = null;
        scope.Panel.Children.Clear();
        scope.Panel.Children.Add(UiKit.Text(T("正在加载讨论…"), 13));
        // The read delegate is built on the first run and reused, so a retried restore reopens the
        // thread the same way.
        Func<Task>? reading = null;
        return scope.Reconnect = async connected => {
            // JournalGate serializes initialization with other journal users, and the finally
            // releases it even when a stale check throws.
            await JournalGate.WaitAsync();
            try {
                _hideKeyboardOnLoadFailure = false;
                ResetConnectionActivityTimer();
                await ResetLoadFailureNoticeAsync();
                await ReconnectInitialize(connected, session, true, () => CanLoad(session), s => InitSession = s);
                if (!ReferenceEquals(connected, _server)) throw DisconnectedDuringChannelLoad();
                if (!CanLoad(session)) throw StaleReconnectInitialization();
                await EnsureJournalDeltaAsync();
                // Over SSH, TCP endpoints ping on the thread pool and other SSH endpoints skip the
                // ping. All other connections ping directly.
                var connectivity = connected switch {
                    SshServerConnection { Endpoint.Protocol: ProtocolMode.Tcp } => Task.Run(connected.Ping),
                    SshServerConnection => Task.FromResult(0),
                    _ => connected.Ping()
                };
                await connectivity;
            } finally {
                JournalGate.Release();
            }
            // There are three resume paths. A target reopens at that target; an unchanged entry
            // parent with the same channel generation reopens normally; anything else resumes as a
            // foreign jump at the anchor, or 0.
            if (scope.Target is not null) {
                // Composer surfaces are retired without being destroyed before the reload.
                RetireNativeComposerSurfaces(scope, destroy: false);
                connected.ThrowIfStaleChannelLoad();
                _threadMessages.Clear(); _threadCursor = null;
                _threadId = 0;
                scope.Panel.Children.Clear();
                scope.Panel.Children.Add(UiKit.Text(T("正在加载回复…"), 13));
                reading ??= () => ShowThreadAsync(scope.RootMessage, scope.Target, opener: scope.Opener);
                await reading();
            } else if (ReferenceEquals(_threadEntryParent, scope.RootMessage.OriginMessage)
                       && _threadEntryParentGeneration == Json.Int(scope.RootMessage.OriginMessage?.Data["_channelGeneration"], -1)) {
                _threadMessages.Clear(); _threadCursor = null;
                scope.Panel.Children.Clear();
                scope.Panel.Children.Add(UiKit.Text(T("正在加载回复…"), 13));
                reading ??= () => ShowThreadAsync(scope.RootMessage, opener: scope.Opener);
                await reading();
            } else {
                _threadId = scope.Root;
                connected.ThrowIfStaleChannelLoad();
                _threadMessages.Clear(); _threadCursor = null;
                scope.Panel.Children.Clear();
                scope.Panel.Children.Add(UiKit.Text(T("正在加载回复…"), 13));
                reading ??= () => ResumeForeignThreadJumpAsync(scope.Root, anchor ?? 0,
                    scope.RootMessage.OriginMessage, scope.RootMessage, RetainedEpoch(scope.RootMessage.OriginMessage),
                    scope.Opener);
                await reading();
            }
        };
    }

    // Another version's standalone discussion form (stamped sends, pending-send halts); the
    // built form runs on ThreadComposer (MainWindow.ThreadDirectoryScopes.cs).
    private void ShowStandaloneThreadForm(int channelId) {
        var panel = OpenDrawer(T("创建讨论串"), "thread-create");
        var session = CaptureSurfaceContext();
        var connection = _server;
        var input = UiKit.Input(panel, T("讨论主题"), "", 120);
        // The per-channel key is shared with the pending-send bookkeeping, so one channel has at
        // most one creation in flight under this key.
        var key = $"standalone-thread:{channelId}";
        var created = 0;
        Button create = null!;
        create = UiKit.Button(panel, T("创建讨论串"), async () => {
            // Stops when the local data was cleared, the connection was replaced or dropped, a
            // creation already started, permission was lost, or a pending send for this key is
            // halted.
            if (session!.Epoch != _localClearEpoch || connection is null || !ReferenceEquals(connection, _server)
                || !connection.Connected || created > 0 || !CanCreateStandaloneThread(channelId)
                || KeepsPendingMessageHalt(connection, key, session)) return;
            var title = input.Text.Trim();
            if (title.Length == 0) { ShowToast(T("讨论主题为空。")); return; }
            // Counting before the await makes a second click during the send return at the guard.
            created++;
            create.IsEnabled = false;
            var (done, result) = await connection.SendStampedResultAsync("channels.createThread", title, channelId, key);
            // On an incomplete send the counter resets. If the send must halt, the button follows
            // current permission; otherwise a toast says the result will sync, and the button
            // stays disabled.
            if (!done) {
                created = 0;
                if (PendingMessageSendMustHalt(connection, key, session))
                    create.IsEnabled = CanCreateStandaloneThread(channelId);
                else ShowToast(T("讨论串创建未完成，将自动同步结果。"));
                return;
            }
            if (ServerConnection.TryRequestResult(result, out var requestError)) {
                _pending.Remove(key);
                OnThreadChanged(Int(result["parentMessageId"]));
                MessageItem? message = null;
                // Follow-up UI runs only while the session is current. A result with a parent id
                // opens as a thread, and anything else reopens the directory.
                if (session.Current()) {
                    FireAndForget(RefreshThreadAccessAsync());
                    if (Int(result["parentMessageId"]) > 0)
                        message = MakeMessage(result);
                    else await ShowThreadDirectoryAsync();
                }
                if (message is not null) await ShowThreadAsync(message);
            } else {
                // A rejected request clears both pending entries so the key can be used again.
                _pending.Remove(key);
                _pendingIds.Remove(key);
                ShowToast(requestError!.Message);
            }
        }, fill: true);
        // Creation starts disabled and turns on only for a non-blank trimmed title.
        create.IsEnabled = false;
        input.TextChanged += (_, _) => create.IsEnabled = input.Text.Trim().Length > 0;
        UiKit.Button(panel, T("返回讨论串列表"), () => ShowThreadDirectoryAsync());
    }
}
