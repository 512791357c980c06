/*
 * Switches the window to a chosen channel and lets the user open or close the post form on forum
 * channels. SelectChannelAsync first saves the outgoing channel's viewport and draft. It then sets
 * up the header, composer, voice stage and forum controls for the new channel and saves it as the
 * last visited channel. After that it restores the viewport, loads messages and marks the channel
 * read. Each call takes a new _loadGeneration value, and after every await it stops if a later
 * switch has begun or another channel is shown. Title drafts for forum posts are kept per channel
 * id in _forumTitles.
 */
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Text.Json.Nodes;
using Cydario.Core;
using Microsoft.Win32;

namespace Cydario.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Opens a channel. With targetMessageId, it anchors on that message instead of the saved
    /// viewport and skips restoring the cached page. explicitRead marks an open the user asked
    /// for, whose read also clears a manual unread marker.
    /// </summary>
    private async Task SelectChannelAsync(ChannelItem channel, int? targetMessageId = null, bool explicitRead = false)
    {
        // Setting SelectedItem from code can raise the list's selection-changed event, so the flag
        // is up only around this one assignment.
        _loadingChannels = true;
        ChannelList.SelectedItem = channel;
        _loadingChannels = false;
        // The outgoing channel's scroll position and draft (with an open forum post's title) must
        // be saved before _channelId changes below, or they would be filed under the new channel.
        RememberMessageViewport();
        RememberComposerDraft();
        if (IsForumPostOpen) _forumTitles[_channelId] = ForumTitleInput.Text;
        _switchingChannel = true;
        // The captured generation is compared against _loadGeneration after each await, so a
        // slower earlier switch gives up once a newer one starts.
        var loadGeneration = ++_loadGeneration;
        var editorSnapshot = BeginMessageViewportRestore();
        // Without a target, the channel's saved viewport is used, or a new viewport at the latest
        // messages. With a target such as message 42, the viewport is detached from latest and
        // anchored on 42.
        var messageViewport = targetMessageId is null
            ? _messageViewports.GetValueOrDefault(channel.Id) ?? new(true)
            : new MessageViewport(false, targetMessageId);
        // While history is being replayed, the visit is not recorded again, so back and forward do
        // not push duplicate entries.
        if (!_replayingHistory) _channelHistory.Visit(channel.Id);
        SetHomeShell(channel.IsDm);
        HomePanel.Visibility = System.Windows.Visibility.Collapsed;
        ChannelContent.Visibility = System.Windows.Visibility.Visible;
        CloseDrawer();
        CloseModal();
        _atLatest = messageViewport.AtLatest;
        _messageHistoryDetached = messageViewport.Detached;
        JumpLatest.Visibility = System.Windows.Visibility.Collapsed;
        _channelId = channel.Id;
        _settings.LastChannel = channel.Id;
        _vm.ChannelName = channel.Name;
        _vm.ChannelTopic = channel.Topic.Length > 0 ? channel.Topic : channel.IsVoice ? Localization.T("点击加入语音，屏幕共享与应用声音独立控制") : Localization.T("和朋友分享日常");
        _vm.ChannelSymbol = channel.Symbol;
        HeaderCallButton.Visibility = channel.IsDm ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        // Group DMs and server channels show the members button. Only a one-to-one DM shows the
        // peer's avatar instead.
        HeaderMembersButton.Visibility = channel.IsDm && GroupConversation(channel.Id) is null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        HeaderDmAvatar.Visibility = channel.IsDm && GroupConversation(channel.Id) is null ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        if (channel.IsDm)
        {
            // The peer is the conversation whose channelId matches, and its userId selects the
            // avatar from _users.
            var peer = _conversations.FirstOrDefault(item => Json.Int(item?["channelId"]) == channel.Id);
            var userId = Json.Int(peer?["userId"]);
            HeaderDmAvatar.OwnerId = userId;
            HeaderDmAvatar.File = _users.GetValueOrDefault(userId)?["avatar"];
        }
        if (channel.IsDm)
        {
            _settings.LastWorkspace = "dm";
            _settings.LastDirectChannel = channel.Id;
        }
        else
        {
            _settings.LastWorkspace = "server";
            // The last channel is remembered per community, keyed by the community being shown.
            _settings.LastCommunityChannels[_communityId] = channel.Id;
        }
        _settings.Save();
        RefreshSocialRows();
        UpdateMainShell();
        _vm.StageTitle = channel.Name;
        _vm.StageSubtitle = channel.Participants.Length > 0 ? channel.Participants : Localization.T("还没有人在语音里，来做第一个吧。");
        Stage.Visibility = channel.IsVoice ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        UpdateTacticsVisibility();
        MessageList.ItemTemplate = (System.Windows.DataTemplate)FindResource(channel.IsForum ? "ForumPostTemplate" : "ChatMessageTemplate");
        var view = System.Windows.Data.CollectionViewSource.GetDefaultView(_vm.Messages);
        // The sort is cleared first so that a non-forum channel falls back to the collection's own
        // order. Forums list the newest post first by descending Id.
        view.SortDescriptions.Clear();
        if (channel.IsForum) view.SortDescriptions.Add(new SortDescription(nameof(MessageItem.Id), ListSortDirection.Descending));
        ForumHeader.Visibility = channel.IsForum ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        ForumNewPostButton.Visibility = System.Windows.Visibility.Collapsed;
        ForumTitleInput.Text = _forumTitles.GetValueOrDefault(channel.Id, "");
        TextMessagesPanel.Visibility = TextComposerPanel.Visibility = channel.IsVoice ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        // In the community whose systemKey is "devblog", the composer is hidden on non-forum
        // channels unless the user's roleIds contains 1.
        if (!channel.IsForum &&
            Json.Arr(_bootstrap?["communities"]).FirstOrDefault(item => Json.Int(item?["id"]) == _communityId) is { } community &&
            Json.Str(community["systemKey"]) == "devblog" &&
            !Json.Arr(_users.GetValueOrDefault(_ownId)?["roleIds"]).Any(id => Json.Int(id) == 1))
            TextComposerPanel.Visibility = System.Windows.Visibility.Collapsed;
        ExitVideoFullscreen();
        UpdateVideoPresentation();
        JoinVoiceButton.Visibility = channel.IsVoice && _voice?.ChannelId != channel.Id ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        var draft = GetComposerDraft(channel.Id);
        RestoreComposerDraft(draft);
        RefreshComposerAccess();
        // Clearing the messages and the older-page cursor resets paging before the new channel's
        // history is loaded.
        _vm.Messages.Clear();
        _olderCursor = null;
        _vm.TypingText = "";
        UpdateEmpty();
        _switchingChannel = false;
        RenderVoiceCards();
        EmptyMessages.Visibility = System.Windows.Visibility.Collapsed;
        UiMotion.Reveal(ChannelContent);
        // The cached page is shown at once only for text channels opened without a target message.
        if (!channel.IsVoice && targetMessageId is null)
            RestoreMessagePage(channel.Id);
        await RestoreMessageViewportAsync(
            messageViewport,
            channel.Id,
            loadGeneration,
            editorSnapshot);
        // The viewport restore awaited, so the switch stops here if it was superseded.
        if (_channelId != channel.Id || loadGeneration != _loadGeneration)
            return;
        try
        {
            // The target message wins. Otherwise the saved MessageId is used unless the viewport
            // was at latest. For example, AtLatest false with MessageId 17 anchors on 17, while
            // AtLatest true passes null and loads the newest page.
            var initialMessageId = targetMessageId ?? (messageViewport.AtLatest ? null : messageViewport.MessageId);
            if (!channel.IsVoice)
                await LoadMessagesAsync(anchorId: initialMessageId,
                    saveInitialViewport: targetMessageId is null ? messageViewport : null);
        }
        finally
        {
            // The empty-state check runs even when loading throws, but only if this channel is
            // still shown.
            if (_channelId == channel.Id) UpdateEmpty();
        }
        // The channel is marked read only if it is still shown and the connection is up.
        if (_channelId != channel.Id || _server?.Connected != true) return;
        await MarkChannelReadAsync(channel.Id, explicitRead);
    }

    /// <summary>
    /// This is false when the current channel id is not found in the channel list.
    /// </summary>
    private bool IsForumChannel => _vm.Channels.FirstOrDefault(c => c.Id == _channelId)?.IsForum == true;

    /// <summary>
    /// A forum post is open while the post form (title and tags above the composer) shows; opening
    /// a forum channel shows it.
    /// </summary>
    private bool IsForumPostOpen => IsForumChannel && ForumHeader.Visibility == System.Windows.Visibility.Visible;

    /// <summary>
    /// Closes the post form and drops its title draft; focus moves to the new-post button.
    /// </summary>
    private void CloseForumPost()
    {
        ForumHeader.Visibility = System.Windows.Visibility.Collapsed;
        // Dropping the stored title keeps SelectChannelAsync from refilling it on the next visit.
        _forumTitles.Remove(_channelId);
        ForumTitleInput.Clear();
        ForumNewPostButton.Visibility = System.Windows.Visibility.Visible;
        ForumNewPostButton.Focus();
    }

    private void ForumCancelPost_Click(object sender, System.Windows.RoutedEventArgs e) => CloseForumPost();

    /// <summary>Reopens the post form of the forum channel shown.</summary>
    private void ForumNewPost_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Clicks are ignored unless a forum channel is shown.
        if (!IsForumChannel) return;
        ForumHeader.Visibility = System.Windows.Visibility.Visible;
        ForumNewPostButton.Visibility = System.Windows.Visibility.Collapsed;
        ForumTitleInput.Focus();
    }
}
