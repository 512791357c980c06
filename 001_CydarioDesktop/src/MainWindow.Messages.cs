/*
 * Message actions the menus, keys and rows call: the action-current token captured when a menu
 * opens, the permission checks for reacting, pinning and deleting, the pin, delete and reaction
 * writes, and the message editor (begin, cancel, save).
 */
using System.Windows;
using System.Windows.Controls;
using Cydario.Core;

namespace Cydario.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// The token a menu hands to its actions: the surface, channel and load generation captured
    /// when the menu opened must still hold, and the message must still be a current entry that is
    /// not being edited.
    /// </summary>
    private Func<bool> CaptureMessageActionCurrent(MessageItem message)
    {
        var context = CaptureSurfaceContext();
        int channel = _channelId, load = _loadGeneration;
        return () => context.SameSession(this) && channel == _channelId && load == _loadGeneration
            && MessageEntryCurrent(message) && !message.Editing;
    }

    private static bool MessageActionCurrent(MessageItem message, Func<bool> actionCurrent) =>
        !message.Editing && actionCurrent();

    /// <summary>Stops a pending press-and-hold on a message row.</summary>
    private void CancelMessageHold()
    {
        _messageHoldTimer?.Stop();
        _messageHoldRow = null;
        _messageHoldItem = null;
        _messageHoldTouchId = 0;
    }

    /// <summary>
    /// Writing message actions (reactions, pins, deletes) needs a live connection, a channel that
    /// is not revoked and send permission both at platform level and in the channel.
    /// </summary>
    private bool CanWriteMessageActions(int channelId) =>
        _server?.Connected == true && !MessageChannelRevoked(channelId)
        && CanPlatform("SEND_MESSAGES") && ChannelAllows(channelId, "SEND_MESSAGES");

    private bool CanReactToMessage(int channelId) => CanWriteMessageActions(channelId);

    /// <summary>Own messages, or any message in a channel where the user manages messages.</summary>
    private bool CanDeleteMessage(MessageItem message) =>
        message.UserId == _ownId || CanManageChannel(Json.Int(message.Data["channelId"]), "MANAGE_MESSAGES");

    private Task<JsonNode?> MutateMessageActionAsync(string route, JsonObject input) =>
        _server is { Connected: true } connection
            ? connection.MutateAsync(route, input)
            : throw new InvalidOperationException(Localization.T("尚未连接服务器。"));

    /// <summary>
    /// Toggles the pin of a message that is still loaded; the new state arrives with the
    /// message update.
    /// </summary>
    private async Task PinMessageAsync(int messageId, int channelId, Func<bool> actionCurrent)
    {
        var message = _vm.Messages.FirstOrDefault(item => item.Id == messageId);
        if (message is null || !actionCurrent() || !CanWriteMessageActions(channelId)) return;
        await MutateMessageActionAsync("messages.togglePin",
            new JsonObject { ["messageId"] = messageId, ["pinned"] = !message.Pinned });
    }

    /// <summary>
    /// Asks before deleting. The confirmation keeps everything it checks before the delete in a
    /// DeleteConfirmation, whose lease lets it see edits made while the dialog is open.
    /// </summary>
    private Task DeleteMessageAsync(int messageId, Func<bool> actionCurrent)
    {
        var message = _vm.Messages.Concat(_threadMessages).FirstOrDefault(item => item.Id == messageId);
        if (message is null || !actionCurrent() || !CanDeleteMessage(message)) return Task.CompletedTask;
        var confirmation = new DeleteConfirmation
        {
            window = this, message = message, context = CaptureSurfaceContext(), account = _cloudAccountGeneration,
            server = _settings.Server, channel = _channelId, load = _loadGeneration, settings = _settingsFormGeneration,
            content = Json.Str(message.Data["content"], ""), lease = _messageChanges.BeginRead()
        };
        ConfirmAction(Localization.T("删除这条消息"), Localization.T("删除后无法恢复。\n") + message.Text, confirmation.DeleteAsync);
        confirmation.modal = _modalOpenVersion;
        confirmation.drawer = _drawerGeneration;
        confirmation.confirmation = _modalHost;
        confirmation.previousClose = _modalClosed;
        _modalClosed = confirmation.OnClosed;
        return Task.CompletedTask;
    }

    private async Task ToggleMessageReactionAsync(int messageId, int channelId, string emoji, Func<bool> current)
    {
        if (!current() || !CanReactToMessage(channelId)) return;
        await MutateMessageActionAsync("messages.toggleReaction", new JsonObject { ["messageId"] = messageId, ["emoji"] = emoji });
    }

    /// <summary>Opens the emoji picker in reaction mode for the message.</summary>
    private void OpenMessageReactionPicker(MessageItem message)
    {
        var channel = Json.Int(message.Data["channelId"]);
        if (!MessageEntryCurrent(message) || !CanReactToMessage(channel)) return;
        var current = CaptureMessageActionCurrent(message);
        ShowEmojiPicker(message.Id, (id, emoji) => ToggleMessageReactionAsync(id, channel, emoji, current));
    }
}
