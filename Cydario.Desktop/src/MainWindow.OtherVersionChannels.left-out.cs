// Left out of the build (see the README): copies of MainWindow members from MainWindow.OtherVersionChannels.cs
// that another file builds. Kept here unchanged so that no line of the first commit is lost.

namespace Cydario.Desktop;

public partial class MainWindow
{

    private void RememberSyncEvent(JsonNode? n)
    {
        var type = Json.Str(n?["type"]);
        switch (type)
        {
            case "message.replace":
            case "message.edit":
            case "message.transcript":
            case "reaction.add":
            case "reaction.remove":
            case "poll.vote":
                var messageId = Json.Int(n?["messageId"]);
                // Events without a positive message id are not logged, so the sync log only holds
                // entries that can be matched to a message.
                if (messageId <= 0) break;
                // Falls back to the open channel when the event carries no channel id.
                var channelId = Json.Int(n?["channelId"], _channelId);
                // Records a baseline before the first change so later merges can tell what the
                // message looked like before this event.
                _messageChanges.EnsureBaseline(channelId, messageId);
                _syncLog.Enqueue(new JsonObject
                {
                    ["channelId"] = channelId,
                    ["id"] = messageId,
                    ["data"] = n?["message"]?.DeepClone()
                });
                // Caps the sync log at 8192 entries by dropping the oldest; the TryDequeue check
                // stops the loop if another thread empties the queue first.
                while (_syncLog.Count > 8192 && _syncLog.TryDequeue(out _)) { }
                break;
        }
    }

    private async Task RecoverVoiceAsync(ChannelItem channel, bool force)
    {
        // Nothing is done unless forced, voice was wanted for this channel, or a voice session is
        // still held.
        if (!force && !IsVoiceDesired(channel) && _voiceHandle is null) return;
        var connection = _server;
        try
        {
            if (!ReferenceEquals(connection, _server) || _exit) return;
            await JoinVoiceAsync(channel, false, GetVoiceStream());
        }
        catch (Exception error)
        {
            // Failures after a server switch or during exit are ignored so they do not leave the
            // new session or report errors.
            if (!ReferenceEquals(connection, _server) || _exit) return;
            await LeaveVoiceAsync();
            Notice($"{Localization.T("语音重连失败：")}{error.Message}");
        }
    }
}
