// Left out of the build (see the README): MainWindow members from MainWindow.AccessRevocation.cs that nothing calls and that
// need more than small mends (names no file holds). Kept here unchanged so that no line of the first commit is lost.

namespace Cydario.Desktop;

public partial class MainWindow
{
    void ApplyImmediateDiscussionPermissions(JsonNode? permissions)
    {
        // A snapshot that is not a JSON object is ignored entirely, and no revision is bumped.
        if (permissions is not JsonObject snapshot) return;
        _messageChannelPermissionRevision++;
        // The snapshot is applied to thread and private-discussion edit state and announced before
        // any of the denial checks below run.
        ApplyThreadChannelPermissionSnapshot(snapshot);
        ApplyPrivateDiscussionEditPermissions(snapshot);
        MessageChannelPermissionsChanged?.Invoke(snapshot);
        // A channel counts as denied when ChannelAllows rejects VIEW_CHANNEL or its row is flagged
        // denied, resync-required or archived. Absent flags count as unset.
        bool MessageDenied(int id)
        {
            var discussion = ChannelFrom(id);
            return !ChannelAllows(id, "VIEW_CHANNEL") ||
                (discussion?["isDenied"] is { } denied && Json.Bool(denied, false)) ||
                (discussion?["isResyncRequired"] is { } stale && Json.Bool(stale, false)) ||
                (discussion?["isArchived"] is { } archived && Json.Bool(archived, false));
        }

        foreach (var key in snapshot)
        {
            // Only keys that parse as integers are checked. RevokeMessageChannel below may raise
            // the same access-lost event again for a channel on its first revocation.
            if (!int.TryParse(key.Key, out var id) || !MessageDenied(id)) {
                continue;
            }
            MessageChannelAccessLost?.Invoke(id);
        }
        ApplyChannelTopicPermissions(snapshot);
        if (_drawerMode == "pinned" && _channelId > 0 && MessageDenied(_channelId)) {
            CloseDrawer();
        }
        CloseDeniedAttachmentOperations(MessageDenied);
        // Ids are collected with ToArray first because RevokeMessageChannel removes rows from
        // _allChannels while the loop runs.
        foreach (var id in _allChannels.Where(row => !CanRetainChannel(row, snapshot))
            .Select(row => Json.Int(row["id"], 0)).ToArray()) {
            RevokeMessageChannel(id);
        }
        // The open channel may already be missing from _allChannels, so the retention pass cannot
        // reach it, and it is revoked directly when denied.
        if (_channelId > 0 && MessageDenied(_channelId) &&
            !_allChannels.Any(row => Json.Int(row["id"], 0) == _channelId)) {
            RevokeMessageChannel(_channelId);
        }
    }
}
