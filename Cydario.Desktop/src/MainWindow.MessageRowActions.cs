/*
 * Builds the right-click menu for a chat message and opens channels linked from threads,
 * rechecking before each action that the window still shows the context the action was started
 * from. A captured SurfaceContext records a generation number, server, token, channel and thread
 * root. The menu's handlers compare the current view against that record and the clicked row
 * before acting. Menus tied to a row close when that row unloads or is rebound to different data.
 * Linked voice channels open through a voice URL, and other channels are opened by navigating to
 * them.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using Cydario.Core;
namespace Cydario.Desktop;
public partial class MainWindow
{

    private static MessageItem? MessageFrom(FrameworkElement element)
    {
        return InteractionMessage(element.DataContext);
    }

    /// <summary>
    /// Uses the DataContext first and falls back to an element named ViewModel inside the element's
    /// name scope.
    /// </summary>
    private static MemberItem? MemberFrom(FrameworkElement element)
    {
        if (element.DataContext is MemberItem member) return member;
        return element.FindName("ViewModel") is MemberItem viewModel ? viewModel : null;
    }

    /// <summary>
    /// Only a message in edit mode blocks actions; a null message passes, because null?.Editing !=
    /// true is true.
    /// </summary>
    private bool MessageActionAllowed(MessageItem? message)
    {
        return message?.Editing != true;
    }

    private bool MessageActionAllowed(FrameworkElement? element)
    {
        return MessageActionAllowed(element is null ? null : MessageFrom(element));
    }

    /// <summary>
    /// Gives up at once if the message entry is no longer current.
    /// </summary>
    internal async Task OpenThreadChannelLinkAsync(MessageItem message, int channelId)
    {
        if (!MessageEntryCurrent(message)) return;
        // A channel without a reference name is treated as gone or inaccessible.
        if (MessageChannelReferenceName(channelId) is null)
        {
            Notice(Localization.T("这个频道已不存在或无法访问。"));
            return;
        }
        var target = _allChannels.FirstOrDefault(c => Json.Int(c["id"], 0) == channelId);
        // Voice channels, identified by the type field of the cached channel, open by URL; the
        // delegate rechecks the message and channel before the open goes ahead.
        if (Json.Str(target?["type"], "") == "VOICE")
        {
            await OpenMemberVoiceUrlAsync(
                new Uri(VoiceLink.Create(_settings.Server, channelId)),
                _memberVoiceApi,
                () => MessageEntryCurrent(message) && MessageChannelReferenceName(channelId) is not null);
            return;
        }
        // Navigates only when the link points to another channel or the thread drawer is showing;
        // otherwise the channel is already in view.
        if (channelId != _channelId || (DrawerPanel.IsVisible && _drawerMode == "thread"))
            await NavigateToMessageAsync(channelId, null, () => MessageChannelReferenceName(channelId) is not null);
    }
}
