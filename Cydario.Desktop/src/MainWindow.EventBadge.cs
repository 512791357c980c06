/*
 * Refreshes the unread count for the current community's scheduled-event notifications. The badge
 * is reset to zero first, and a fetched count is applied only if nothing changed meanwhile.
 */
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using Cydario.Core;

namespace Cydario.Desktop;

public partial class MainWindow
{
    private async Task RefreshScheduledEventBadgeAsync(EventApi? supplied = null)
    {
        var connection = _server;
        int account = _ownId;
        int community = _communityId;
        // Each call bumps the version, so a response to an older call is discarded by the check
        // below.
        long version = ++_scheduledBadgeVersion;
        _scheduledBadgeCommunity = community;
        _scheduledBadgeAccount = account;
        _scheduledEventUnread = 0;
        RefreshScheduledEventEntry();
        // A supplied EventApi is queried even while the server is disconnected.
        if (!SupportsServerFeature("scheduledEvents") || community <= 0 || supplied == null && connection?.Connected != true) return;
        try
        {
            // Only unreadCount is read, so a single item is requested.
            var data = await (supplied ?? ScheduledApi()).Query("notifications",
                new JsonObject { ["communityId"] = community, ["limit"] = 1 });
            if (connection != _server || account != _ownId || community != _communityId || version != _scheduledBadgeVersion) return;
            // A negative count is clamped to zero, and a failed query leaves the badge at zero.
            _scheduledEventUnread = Math.Max(0, data is null ? 0 : Json.Int(data["unreadCount"]));
            RefreshScheduledEventEntry();
        }
        catch (Exception ex) { AppLog.Write("events-badge", ex.Message); }
    }
}
