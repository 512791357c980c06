// Left out of the build (see the README): copies of MainWindow members from MainWindow.Threads.cs
// that another file builds. Kept here unchanged so that no line of the first commit is lost.
using System.Runtime.ExceptionServices;
using System.Text.Json.Nodes;
using Cydario.Core;
using Microsoft.Win32;
using static Cydario.Core.Json;
using static Cydario.Core.Localization;

namespace Cydario.Desktop;

public partial class MainWindow
{
    // Another version's standalone discussion form (stamped sends, pending-send halts); the
    // built form runs on ThreadComposer (MainWindow.15.cs).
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
