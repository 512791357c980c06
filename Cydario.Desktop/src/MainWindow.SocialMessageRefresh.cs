/*
 * Re-fetches social data and already-loaded messages from the current server connection and stores
 * the results in the window's shared state. Each awaited query is followed by a check that
 * `_server` still refers to the same connection, and for messages that load and drawer generations
 * are unchanged, so a newer connection or view makes the older results drop out. Message batches
 * are merged through `_messageChanges` so that the re-queried rows are reconciled before they
 * replace the rows on screen.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation.Peers;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Threading;
using WF = System.Windows.Forms;
using WM = System.Windows.Media;
using Cydario.Core;
using Cydario.Core.Media;
using static Cydario.Core.Localization;

namespace Cydario.Desktop;

public partial class MainWindow : Window {
    private async Task RefreshSocialAsync(ServerConnection connection) {
        // Cleared up front so that only a set made while this pass runs triggers the repeat at the
        // end.
        _socialAgain = false;
        var relationships = new Dictionary<int, string>();
        try {
            // Pages of up to 200 are read until nextCursor is missing or not positive, for example
            // a null nextCursor becomes 0 and ends the loop. Collecting into a local dictionary
            // leaves `_relationships` untouched if paging is abandoned, and a repeated userId
            // keeps its last kind.
            for (var cursor = 0;;) {
                var page = await connection.QueryAsync("relationships.get", new { cursor, limit = 200 });
                foreach (JsonNode? row in Json.Arr(page?["items"])) {
                    if (row != null) relationships[Json.Int(row["userId"])] = Json.Str(row["kind"]);
                }
                cursor = page?["nextCursor"] == null ? 0 : Json.Int(page["nextCursor"]);
                if (cursor <= 0 || connection != _server) break;
            }
            if (connection != _server) return;
            _socialAvailable = true;
            _relationships.Clear();
            foreach (var row in relationships) _relationships[row.Key] = row.Value;
        } catch (RpcException error) when (error.Code == "NOT_FOUND") {
            _socialAvailable = false;
            _relationships.Clear();
        }
        var dms = await connection.QueryAsync("dms.get");
        if (connection != _server) return;
        _conversations = Json.Arr(dms).DeepClone().AsArray();
        RefreshSocialRows();
        // The refresh repeats only while the same connection is current and still connected.
        if (_socialAgain && connection == _server && _server?.Connected == true) await RefreshSocialAsync(connection);
    }

    private async Task RefreshMessageItemsAsync(ObservableCollection<MessageItem> target, int channel, int? parent) {
        if (_server == null || target.Count == 0) return;
        var connection = _server;
        // These snapshots let each batch stop if a newer message load or thread drawer replaced
        // the view mid-refresh.
        var load = _loadGeneration;
        var drawer = _drawerGeneration;
        var loadedIds = target.Select(message => message.Id).ToArray();
        // The read scope spans every batch, and its revision is passed to each Reconcile call.
        using var changes = _messageChanges.BeginRead();
        // Ids are sent in chunks, so 650 loaded ids make batches of 300, 300 and 50.
        foreach (var batch in loadedIds.Chunk(300)) {
            JsonNode? payload = new JsonObject {
                ["channelId"] = channel,
                ["ids"] = new JsonArray(batch.Select(id => JsonValue.Create(id)).ToArray())
            };
            if (parent.HasValue) payload["parentMessageId"] = parent.Value;
            JsonNode? result;
            // NOT_FOUND ends the refresh, and any batches already applied stay applied.
            try { result = await connection.QueryAsync("messages.refreshWindow", payload); } catch (RpcException error) when (error.Code == "NOT_FOUND") { return; }
            if (connection != _server || load != _loadGeneration) return;
            if (parent.HasValue && (drawer != _drawerGeneration || parent != _threadId)) return;
            var selected = batch.ToHashSet();
            var fallback = result == null ? [] : Json.Arr(result["messages"])
                .Where(row => row != null).Select(row => row!);
            var refreshed = _messageChanges
                .Reconcile(channel, changes.Revision, fallback, parent, false)
                .Select(MakeMessage);
            // Rows of this batch are replaced by the reconciled ones, then all rows are ordered by
            // createdAt, with the id breaking ties.
            var items = target.Where(row => !selected.Contains(row.Id))
                .Concat(refreshed)
                .OrderBy(row => Json.Long(row.Data["createdAt"])).ThenBy(row => row.Id)
                .ToArray();
            if (ReferenceEquals(target, _vm.Messages)) {
                var viewport = CaptureMessageViewport();
                var restore = BeginMessageViewportRestore();
                try {
                    ApplyMessageItems(items);
                    await RestoreMessageViewportAsync(viewport, channel, load, restore);
                }
                finally {
                    // The flag is cleared only if no newer viewport restore has started since.
                    if (restore == _messageViewportRestore) _restoringMessageViewport = false;
                }
            }
            else {
                target.Clear(); foreach (var item in items) target.Add(item);
            }
        }
    }

}
