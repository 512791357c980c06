// Left out of the build (see the README): copies of MainWindow members from MainWindow.ServerAdminActions.cs
// that another file builds. Kept here unchanged so that no line of the first commit is lost.

namespace Cydario.Desktop;

public partial class MainWindow
{

    private bool IsCurrentCommunity(JsonNode? community)
    {
        return community is not null && Json.Int(community["id"], 0) == _communityId;
    }

    /// <summary>
    /// Queries a message by id, not a channel, and returns that node. It throws TimeoutException
    /// when disconnected, and RpcException NOT_FOUND when nothing comes back or the message's
    /// channelId differs from channelId (for example, message in channel 7 while channelId is 3).
    /// If navigation is still current, beforeNavigation is set and the channel is missing from
    /// _allChannels, it refreshes the channel structure before returning.
    /// </summary>
    private async Task<JsonNode?> FetchChannelRecoverableAsync(int id)
    {
        if (connection?.Connected != true) throw new TimeoutException();
        JsonNode? channel = await connection.QueryAsync("messages.getOne", new { messageId = id });
        if (channel is null || Json.Int(channel["channelId"], 0) != channelId) throw new RpcException("", "NOT_FOUND");
        if (NavigationCurrent() && beforeNavigation is not null && !_allChannels.Any(row => Json.Int(row["id"], 0) == channelId))
        {
            if (recoverableLink)
            {
                await RefreshLinkedChannelStructureAsync(NavigationCurrent);
            }
            else
            {
                // The revision is read before the await so that an access change during the sync
                // makes the result stale and it is not applied.
                long revision = _messageChannelAccessRevision;
                var structure = await connection.QueryAsync("communities.sync");
                // The result is applied only if it has a channels array and a channelPermissions
                // object.
                if (NavigationCurrent() && revision == _messageChannelAccessRevision &&
                    (structure?["channels"] is JsonArray && structure["channelPermissions"] is JsonObject))
                {
                    ApplyMemberLinkStructure(structure);
                }
            }
        }
        return channel;
    }
}
