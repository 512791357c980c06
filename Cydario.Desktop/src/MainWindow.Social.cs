/*
 * Reloads friend relationships and the direct-message list. The whole pass repeats while a rerun
 * is requested and the session is still current. Relationship pages are collected locally and
 * swapped into _relationships only after the last page. The conversation list is replaced only if
 * channel access did not change during its query.
 */
using Cydario.Core;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Interop;

namespace Cydario.Desktop;

public partial class MainWindow
{
    private async Task RefreshSocialStateAsync(Func<string, object?, Task<JsonNode>>? offlineQuery, ServerConnection connection)
    {
        var context = CaptureSurfaceContext();
        long accountGeneration = _cloudAccountGeneration;
        var server = _settings.Server;
        // Becomes false once the view, account generation or configured server changes. Every
        // await is followed by this check so that stale results are discarded.
        bool current() => context.IsCurrent() && accountGeneration == _cloudAccountGeneration && server == _settings.Server;
        try
        {
            do
            {
                _socialAgain = false;
                var relationships = new Dictionary<int, string>();
                int cursor = 0;
                try
                {
                    do
                    {
                        var query = new { afterId = cursor, limit = 200 };
                        // A supplied offline query takes precedence over the live connection.
                        var page = await (offlineQuery?.Invoke("relationships.get", query) ?? connection.QueryAsync("relationships.get", query));
                        if (!current()) return;
                        // A repeated userId keeps the kind from the last item that named it.
                        foreach (var item in Json.Arr(page?["items"]) ?? []) if (item != null) relationships[Json.Int(item["userId"])] = Json.Str(item["kind"]);
                        // A missing or zero nextCursor ends paging. For example, nextCursor 57
                        // makes the next request use afterId 57.
                        cursor = page?["nextCursor"] is { } next ? Json.Int(next) : 0;
                    } while (cursor > 0 && current());
                    if (!current()) return;
                    _socialAvailable = true; _relationships.Clear();
                    foreach (var pair in relationships) _relationships[pair.Key] = pair.Value;
                }
                catch (RpcException ex) when (ex.Code == "NOT_FOUND")
                {
                    if (!current()) return;
                    // NOT_FOUND marks social features unavailable and empties the list instead of
                    // keeping old entries.
                    _socialAvailable = false; _relationships.Clear();
                }
                long accessRevision = _messageChannelAccessRevision;
                var result = await (offlineQuery?.Invoke("dms.get", null) ?? connection.QueryAsync("dms.get", null));
                if (!current()) return;
                // Channel access changed while dms.get was in flight, so the result may be
                // outdated and the outer loop queries again.
                if (accessRevision != _messageChannelAccessRevision)
                    _socialAgain = true;
                else
                {
                    _conversations = Json.Arr(result).DeepClone().AsArray();
                    RefreshSocialRows();
                }
            }
            while (_socialAgain && current() && (_server?.Connected ?? false));
        }
        catch (Exception) when (!current()) { }
    }
}
