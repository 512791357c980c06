// Left out of the build (see the README): MainWindow members from MainWindow.Threads.cs that nothing calls and that
// need more than small mends (names no file holds). Kept here unchanged so that no line of the first commit is lost.
using System.Text.Json.Nodes;
using Cydario.Core;
using Microsoft.Win32;
using static Cydario.Core.Json;
using static Cydario.Core.Localization;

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
}
