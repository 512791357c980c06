// Left out of the build (see the README): copies of MainWindow members from MainWindow.ShareStatsModal.cs
// that another file builds. Kept here unchanged so that no line of the first commit is lost.

namespace Cydario.Desktop;

public partial class MainWindow
{

    sealed class ChannelCommunityMatch
    {
        public int channelId;
        public JsonNode channel;

        internal bool Matches(JsonNode item) => Json.Int(item["id"], 0) == channelId;

        internal bool IsCommunity(JsonNode? item)
        {
            // A null item gives a null id, which never equals an int, so the result is false.
            int? id = item == null ? null : Json.Int(item["id"], 0);
            return id == Json.Int(channel["communityId"], 0);
        }
    }
}
