/*
 * Drives the main window's chat composer, navigation and voice calls. Composer key and text events
 * lead into SendMessageAsync, which captures the draft, connection and session first, uploads
 * attachments, posts through the server connection, and clears the composer only if the same
 * session and draft still hold after each await. Navigation resolves a channel to its community or
 * to the direct-message list, refills ChannelList while _loadingChannels is set, and then calls
 * SelectChannelAsync itself. JoinVoiceAsync runs connects and teardowns under the _voiceLifecycle
 * semaphore, keeps _desiredVoiceChannel as the reconnect target, and calls itself again with
 * recovering set after a drop or a served but failed join. RefreshVoiceLabels rebuilds participant
 * rows from presence JSON, using live local flags for the user's own entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using Cydario.Core;
using Cydario.Core.Media;

namespace Cydario.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilds every channel's participant text and rows from _voiceUsers. Existing
    /// VoiceParticipantItem objects are reused, so bound rows keep their identity and their
    /// Speaking value, which is only ever forced off here and never on.
    /// </summary>
    private void RefreshVoiceLabels()
    {
        foreach (ChannelItem channel in _vm.Channels)
        {
            var presence = _voiceUsers.GetValueOrDefault(channel.Id);
            // Presence keys are user ids as strings; keys that fail to parse, or parse to zero or
            // less, are dropped, so keys "12", "x" and "0" give [12]. A channel with no presence
            // entry gets an empty array, which removes all its rows below.
            int[] ids = presence?.Select(pair =>
                int.TryParse(pair.Key, out int id) ? id : 0).Where(id => id > 0).ToArray()
                ?? Array.Empty<int>();
            channel.Participants = string.Join("、", ids.Select(UserName));
            // Stale rows are removed before new ones are added; ToArray takes a snapshot so the
            // collection is not changed while it is being enumerated.
            foreach (VoiceParticipantItem stale in channel.VoiceParticipants
                .Where(p => !ids.Contains(p.Id)).ToArray())
                channel.VoiceParticipants.Remove(stale);
            foreach (int id in ids)
            {
                VoiceParticipantItem participant = channel.VoiceParticipants
                    .FirstOrDefault(p => p.Id == id) ?? new VoiceParticipantItem(id);
                if (!channel.VoiceParticipants.Contains(participant)) channel.VoiceParticipants.Add(participant);
                JsonNode? state = presence?[id.ToString()];
                // The user's own row in the channel they are actually connected to reads the local
                // session and _muted/_deafened flags instead of server presence; a missing
                // presence state counts as all flags false.
                bool localChannel = id == _ownId && _voice?.ChannelId == channel.Id;
                participant.Name = UserName(id);
                participant.Avatar = _users.GetValueOrDefault(id)?["avatar"];
                participant.NameColor = CommunityRoleColor(id, channel.CommunityId);
                participant.SharingAudio = localChannel
                    ? _voice?.IsSharingAudio == true
                    : state is not null && Json.Bool(state["sharingAudio"], false);
                participant.SharingScreen = localChannel
                    ? _voice?.IsSharing == true
                    : state is not null && Json.Bool(state["sharingScreen"], false);
                participant.Deafened = localChannel ? _deafened : state is not null && Json.Bool(state["soundMuted"], false);
                // Deafened always implies mic-muted, whatever micMuted the presence reports.
                participant.MicMuted = participant.Deafened ||
                    (localChannel ? _muted : state is not null && Json.Bool(state["micMuted"], false));
                // A muted participant can never be shown as speaking.
                if (participant.MicMuted) participant.Speaking = false;
            }
        }
    }

    /// <summary>
    /// The send button uses the same path as keyboard sending, so every guard in SendMessageAsync
    /// applies to both.
    /// </summary>
    private async void Send_Click(object sender, RoutedEventArgs e) => await SendMessageAsync();

    /// <summary>
    /// Keys are tried in a fixed order: attachment paste, mention popup, Escape, Up-to-edit, then
    /// Enter. An earlier handler that takes the key stops the later ones.
    /// </summary>
    private async void Composer_KeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+V and Shift+Insert first try to turn clipboard content into attachments; when
        // nothing is taken the key is left unhandled, so the text box pastes text as usual.
        if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control
            || e.Key == Key.Insert && Keyboard.Modifiers == ModifierKeys.Shift)
        {
            if (TryPasteAttachmentsFromClipboard())
            {
                e.Handled = true;
                return;
            }
        }
        // The mention popup sees keys before Escape, Up and Enter, so it can use them for its own
        // navigation and confirmation.
        if (HandleMentionKey(e)) return;
        if (e.Key == Key.Escape)
        {
            CancelComposerContext();
            return;
        }
        // Up opens the last editable message only when the composer is wholly idle: no text,
        // reply, attachments or send in flight, and the message history is not detached.
        if (e.Key == Key.Up && Keyboard.Modifiers == ModifierKeys.None && Composer.Text.Length == 0
            && !_replyId.HasValue && _attachmentPaths.Count == 0 && !_sending && !_messageHistoryDetached)
        {
            MessageItem? editable = _vm.Messages.LastOrDefault(message => message.CanEdit);
            if (editable is not null)
            {
                e.Handled = true;
                BeginMessageEdit(editable);
                return;
            }
        }
        // With EnterSends, only a bare Enter sends; otherwise only Ctrl+Enter does. Any other
        // combination, such as Shift+Enter, returns without setting Handled, so the text box still
        // receives it.
        if (e.Key != Key.Enter || !(_settings.EnterSends
            ? Keyboard.Modifiers == ModifierKeys.None
            : Keyboard.Modifiers == ModifierKeys.Control)) return;
        e.Handled = true;
        await SendMessageAsync();
    }

    private async Task SendMessageAsync()
    {
        // Voice channels never send through the composer.
        if (_vm.Channels.FirstOrDefault(c => c.Id == _channelId)?.IsVoice == true) return;
        // Nothing is sent while a send is running, with no reply sender available, with no
        // channel, or when the text is blank and there are no attachments.
        if (_sending || !HasReplySender || _channelId == 0
            || (string.IsNullOrWhiteSpace(Composer.Text) && _attachmentPaths.Count == 0)) return;
        // On a missing channel or platform permission, composer access is refreshed so the UI
        // shows the lost permission, then a notice is shown.
        if (!ChannelAllows(_channelId, "SEND_MESSAGES") || !CanPlatform("SEND_MESSAGES"))
        {
            RefreshComposerAccess();
            Notice(Localization.T("你没有在此频道发送消息的权限。")); return;
        }
        bool forum = IsForumChannel;
        // && binds tighter than ||: forum channels need an open post form, and other channels
        // refuse while the quoted reply is missing.
        if (forum && !IsForumPostOpen || !forum && _composerReplyMissing) return;
        string? forumTitleDraft = ForumTitleInput.Text;
        string? forumTitle = forumTitleDraft.Trim();
        // Selected forum tags are copied to an array so later tag clicks cannot change this
        // request; non-forum sends always use an empty array.
        string[]? forumTags = forum ? _forumSelectedTags.GetValueOrDefault(_channelId)?.ToArray() ?? Array.Empty<string>()
            : Array.Empty<string>();
        if (forum && string.IsNullOrWhiteSpace(forumTitle))
        {
            Notice(Localization.T("请填写帖子标题。"));
            ForumTitleInput.Focus();
            return;
        }
        // Any earlier error for this channel is cleared before the new attempt.
        _sendErrors.Remove(_channelId);
        ShowCurrentSendError();

        // _sending and the disabled button block a second send from Enter or a click while this
        // one is in flight.
        _sending = true;
        SendButton.IsEnabled = false;
        // Channel, draft, connection, reply sender, session and server are all captured before any
        // await, so the request uses values from the moment of sending even if the user switches
        // channel or account meanwhile.
        int channel = _channelId; ComposerDraft sent = CaptureComposerDraft();
        ServerConnection? connection = _server;
        var sender = CaptureReplySender(connection!);
        SurfaceContext? session = CaptureSurfaceContext();
        long account = _cloudAccountGeneration;
        string? server = _settings.Server;
        bool mentionSupport = SupportsServerFeature("replyMention");
        string html = ComposeHtml(sent.Text, sent.Mentions);
        // Storing the snapshot as the channel's draft keeps the text if the user leaves the
        // channel during the upload.
        StoreComposerDraft(channel, sent);
        string? sendStep = Localization.T("准备发送消息");
        bool released = false;
        await Safe(async () =>
        {
            // Empty optional fields are omitted so existing servers accept the same request.
            List<string> urls = new();
            ValidateMessageFeatures(html, _attachmentPaths.Any(_spoilerAttachmentPaths.Contains));
            // Attachments upload one at a time, in order, and their URLs are collected in the same
            // order.
            if (sent.Attachments.Length > 0)
            {
                sendStep = Localization.T("准备上传文件");
                if (!sentIsCurrent()) return;
                for (int i = 0; i < sent.Attachments.Length; i++)
                {
                    // index and count are captured per iteration so each progress callback reports
                    // its own file; the second of three files at 45.6 shows 2/3 and 46%.
                    int index = i + 1, count = sent.Attachments.Length;
                    var progress = new Progress<double>(value =>
                    {
                        // Progress that arrives after the session or account changed is ignored so
                        // it cannot overwrite another screen's status.
                        if (!sentIsCurrent()) return;
                        _vm.Status = count == 1
                            ? Localization.F("正在上传文件，{0}%", (int)Math.Round(value))
                            : Localization.F("正在上传第 {0}/{1} 个文件，{2}%", index, count,
                                (int)Math.Round(value));
                    });
                    urls.Add(await UploadAsync(sent.Attachments[i], progress,
                        SpoilerMarkup.FileName(Path.GetFileName(sent.Attachments[i]), _spoilerAttachmentPaths.Contains(sent.Attachments[i]))));
                }
            }
            if (!sentIsCurrent()) return;
            _vm.Status = Localization.T("正在发送消息…");
            sendStep = Localization.T("保存消息");
            // The request has the fields the other sends (thread replies, forwards) and the message
            // data use: channelId, content, the uploaded files and, for a forum post, its title
            // and tags.
            var request = new JsonObject
            {
                ["channelId"] = channel, ["content"] = html, ["files"] = new JsonArray(urls.Select(id => (JsonNode?)id).ToArray())
            };
            if (forum)
            {
                request["forumTitle"] = forumTitle;
                request["forumTags"] = new JsonArray(forumTags.Select(tag => (JsonNode?)tag).ToArray());
            }
            // Record only the primary quote relation. The server still delivers it to the complete recipient set.
            AddReplyMentionRequest(request, sent with { ReplyMention = _replyMention }, mentionSupport);
            // The attempt id follows the final fields, and a failed send keeps it for the retry.
            var sendId = _sendAttempts.Identify(channel, request);
            request["clientMessageId"] = sendId;
            await sender(request);
            _sendAttempts.Complete(channel, sendId);
            // Each await is followed by a fresh check, because the window may have changed account
            // or session during it.
            if (!sentIsCurrent()) return;
            RefreshSlowModeForOwnMessage(channel, 0);
            // Sent tags are written back only for a channel that already has a selection entry.
            if (_forumSelectedTags.ContainsKey(channel)) _forumSelectedTags[channel] = new(forumTags);
            sendStep = Localization.T("恢复输入");
            // Clear only after the send completes and the composer still holds this exact draft.
            bool matchesDraft = Composer.Text == sent.Text;
            // The reply id is kept before restoring, so a quote the user picks during the restore
            // can be detected below.
            var hadReply = _replyId;
            // Only a draft with no reply, and with text or mentions, asks
            // RemoveConfirmedPlainMention to run.
            bool removeSent = hadReply is null && (sent.Text.Length != 0 || sent.Mentions.Length != 0);
            _sending = false; released = true;
            SendButton.IsEnabled = true;
            // The connection was replaced, the user signed out (own id 0), or the window is
            // closing.
            if (_server != connection || _ownId == 0 || _exit)
            {
                // The account changed while the request was in flight. Keep the user's restored
                // draft untouched and never shorten it from the previous account's baseline.
                SendStatusAfterLoad(Localization.T("已发送。"));
                return;
            }
            // The composer must still hold identical text. Any edit made during the send keeps the
            // composer as it is.
            if (matchesDraft)
            {
                // RestoreComposerAsync is given the permission the composer needs, SEND_MESSAGES.
                await RestoreComposerAsync(sent, "SEND_MESSAGES");
                // A quote may be clicked while the response is still holding focus. In that case
                // the restored draft remains valid, but the quote UI, focus, and caret belong to
                // the user's new edit and must not be reset by the completed response.
                if (hadReply is null && _replyId != hadReply) return;
                // Attachments and reply context are cleared only after the restore, and only when
                // the user did not start a new quote meanwhile.
                ClearComposerAttachments();
                if (removeSent) RemoveConfirmedPlainMention();
                CancelComposerContext();
            }
            SendStatusAfterLoad(Localization.T("已发送。"));
            return;
            // Counts as current only with the same connection, a signed-in user, no exit in
            // progress, and the same session; a null session is never current.
            bool sentIsCurrent() => _server == connection && _ownId > 0 && !_exit
                && session?.SameSession(this) == true;
        }, false, () =>
        {
            // A failed send leaves the channel's unsent-message bar naming the step that failed.
            if (_server == connection) _sendErrors[channel] = Localization.F("「{0}」：{1}", sendStep!, Localization.T("尚未发送"));
            return sendStep!;
        });
        // A send that failed or went stale before it was saved gives the composer back.
        if (!released) { _sending = false; RefreshComposerAccess(); }
    }

    /// <summary>
    /// Mentions are tracked on every change, but draft saving and typing signals are skipped while
    /// a channel switch is filling the composer.
    /// </summary>
    private async void Composer_TextChanged(object sender, TextChangedEventArgs e)
    {
        TrackComposerMentions();
        if (_switchingChannel) return;
        RememberComposerDraft();
        // A typing signal needs a connected server, a selected channel, an editable and focused
        // composer with non-blank text, send permission, and at least TypingSendInterval since the
        // last one.
        if (_server?.Connected != true || _channelId == 0 || Composer.IsReadOnly
            || !Composer.IsKeyboardFocusWithin || string.IsNullOrWhiteSpace(Composer.Text)
            || !CanPlatform("SEND_MESSAGES") || !ChannelAllows(_channelId, "SEND_MESSAGES")
            || DateTime.UtcNow - _lastTypingSent < TypingSendInterval) return;
        // The timestamp is set before the await, so keystrokes during the request cannot send
        // duplicate signals.
        _lastTypingSent = DateTime.UtcNow;
        // Typing is best effort: a failure is only logged and never reaches the user.
        try { await _server.MutateAsync("messages.signalTyping", new { channelId = _channelId }); }
        catch (Exception ex) { AppLog.Write("typing", ex.Message); }
    }

    /// <summary>
    /// Drops the reply quote and puts the reply-mention toggle back to its default of true, then
    /// saves the draft without the quote.
    /// </summary>
    private void CancelComposerContext()
    {
        bool clearedMissingReply = _composerReplyMissing;
        _replyId = null;
        _replyMention = true;
        _composerReplyMissing = false;
        _composerReplyLabel = "";
        RefreshReplyMentionVisibility();
        RememberComposerDraft();
        // Composer access is recomputed only when a missing-reply block was cleared, since that
        // flag can be what disabled sending.
        if (clearedMissingReply) RefreshComposerAccess();
    }

    private void Message_ContextMenu(object sender, ContextMenuEventArgs e)
    {
        // Handled suppresses the default menu only when the element really holds a message; other
        // senders keep default behaviour.
        if (sender is not FrameworkElement element || element.DataContext is not MessageItem message) return;
        e.Handled = true;
        ShowMessageMenu(element, message);
    }

    /// <summary>
    /// Adds a menu item that runs the action on click; the handler keeps the action alive as long
    /// as the menu exists.
    /// </summary>
    private static void AddMenu(ContextMenu menu, string label, Action action)
    {
        var item = new MenuItem { Header = label };
        item.Click += (_, _) => action();
        menu.Items.Add(item);
    }

    /// <summary>
    /// Current() compares the captured scope, channel, load generation and permission revision. It
    /// runs both before and after the modal dialog, because channel, permissions or session can
    /// change while the dialog is open.
    /// </summary>
    private void Attach_Click(object sender, RoutedEventArgs e)
    {
        var context = CaptureSurfaceContext();
        int channel = _channelId, generation = _loadGeneration;
        long access = _messageChannelPermissionRevision;
        bool Current() => !_exit && context.SameScope(this) && channel > 0 && _channelId == channel
            && generation == _loadGeneration && access == _messageChannelPermissionRevision
            && CanPlatform("SEND_MESSAGES") && ChannelAllows(channel, "SEND_MESSAGES");
        if (!Current()) return;
        var dialog = new Microsoft.Win32.OpenFileDialog { Multiselect = true,
            Title = Localization.T("选择发送的附件") };
        if (dialog.ShowDialog(this) != true || !Current()) return;
        AddAttachments(dialog.FileNames);
    }

    private async void Download_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not AttachmentItem attachment) return;
        // Downloads are keyed per attachment; a second click on a running download cancels it,
        // unless its save dialog is still open or the button could not be attached to it.
        if (_attachmentDownloads.TryGetValue(DownloadKey(attachment), out AttachmentDownloadTransfer? existing))
        {
            if (!existing.Picking && existing.Attach(button, attachment))
                existing.Cancel();
            return;
        }
        // Spoiler-hidden attachments open a preview instead of being saved to a file.
        if (attachment.IsSpoilerHidden)
            await Safe(Localization.T("预览附件"), () => PreviewAttachmentAsync(attachment));
        else
            await Safe(Localization.T("下载消息附件"), () => DownloadAttachmentToFileAsync(attachment, button));
    }
    /// <summary>
    /// Blank text gives null; text that is not an absolute URI is taken as a bare code and returned
    /// trimmed. An absolute URI must share the origin of the configured server and parse as an
    /// invite, or ArgumentException is thrown.
    /// </summary>
    private string? ExtractInvite(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        if (!Uri.TryCreate(text.Trim(), UriKind.Absolute, out Uri? uri))
            return text.Trim();
        // A pasted invitation and the visible server field must agree on the same instance;
        // otherwise joining could authenticate a different origin while saving URL settings.
        if (EventLink.SameOrigin(_settings.Server, uri) && InviteLink.TryParse(uri, out string? code))
            return code;
        throw new ArgumentException(Localization.T("邀请链接无效、来自其他服务或包含冲突参数。"));
    }

    private void NewCommunity_Click(object sender, RoutedEventArgs e) => ShowNewCommunity();

    private void DiscoverCommunity_Click(object sender, RoutedEventArgs e) => ShowCommunityDirectory();

    private void NewChannel_Click(object sender, RoutedEventArgs e) => ShowNewChannel();

    private void Invite_Click(object sender, RoutedEventArgs e) => ShowInvite(false);

    private void Search_Click(object sender, RoutedEventArgs e) => ShowSearch(null);

    /// <summary>
    /// Navigates with no guard, so only the checks inside the other overload apply.
    /// </summary>
    private Task NavigateToMessageAsync(int channelId, int? messageId) =>
        NavigateToMessageAsync(channelId, messageId, null);

    private async Task NavigateToMessageAsync(int channelId, int? messageId, Func<bool>? currentGuard)
    {
        // The optional guard is checked before and after loading; a false result stops navigation
        // without an error.
        if (currentGuard?.Invoke() == false) return;
        // A non-DM channel selects its community, which must be one the user belongs to, or
        // IOException is thrown; any other id is treated as a direct message and the DM list is
        // loaded instead.
        JsonNode? raw = _allChannels.FirstOrDefault(c => Json.Int(c["id"], 0) == channelId && !Json.Bool(c["isDm"], false));
        if (raw is not null)
        {
            CommunityItem? community = _vm.Communities.FirstOrDefault(c => c.Id == Json.Int(raw["communityId"], 0) && c.IsMember)
                ?? throw new IOException(Localization.T("你目前没有这个频道的访问权限。"));
            // _selectingExplicitDestination tells the community selection handler that a specific
            // channel follows; the earlier value comes back in finally so nested navigation keeps
            // its own state.
            bool oldSelection = _selectingExplicitDestination;
            _selectingExplicitDestination = true;
            try { CommunityList.SelectedItem = community; }
            finally { _selectingExplicitDestination = oldSelection; }
        }
        else await LoadDirectMessagesAsync(channelId, true, currentGuard);
        if (currentGuard?.Invoke() == false) return;
        var channel = _vm.Channels.FirstOrDefault(c => c.Id == channelId)
            ?? throw new IOException(Localization.T("这个频道已不存在或无法访问。"));
        try
        {
            // _loadingChannels stops the list's own selection handler from loading the channel,
            // because SelectChannelAsync is called directly below with the message id.
            _loadingChannels = true;
            ChannelList.SelectedItem = channel;
        }
        finally { _loadingChannels = false; }
        await SelectChannelAsync(channel, messageId);
    }

    private async void DirectMessages_Click(object sender, RoutedEventArgs e) =>
        await Safe(Localization.T("打开好友和私信"), ShowFriendsAsync);

    private Task LoadDirectMessagesAsync() => LoadDirectMessagesAsync(null);

    /// <summary>
    /// Rebuilds ChannelList from _conversations while _loadingChannels is set, so clearing and
    /// refilling do not fire selection handlers. A null conversation yields channel id 0, and
    /// unread shows the count only when it is above zero.
    /// </summary>
    private void PopulateDirectChannels()
    {
        _loadingChannels = true;
        try
        {
            _vm.Channels.Clear();
            foreach (JsonNode? c in _conversations)
            {
                int id = c is not null ? Json.Int(c["channelId"], 0) : 0;
                _vm.Channels.Add(new ChannelItem
                {
                    Id = id, Name = ConversationName(c), IsDm = true,
                    CategoryName = Localization.T("私信"),
                    Unread = _unread.GetValueOrDefault(id) > 0 ? _unread[id].ToString() : ""
                });
            }
        }
        finally { _loadingChannels = false; }
    }

    private async Task LoadDirectMessagesAsync(int? destination, bool explicitRead = true,
        Func<bool>? currentGuard = null)
    {
        if (_server is null) return;
        var scope = CaptureSurfaceContext();
        // Each call takes a new generation number; if another navigation starts during
        // RefreshSocialAsync, this call stops after the await instead of overwriting it.
        int intent = ++_socialNavigationGeneration;
        RememberComposerDraft();
        await RefreshSocialAsync();
        if (intent != _socialNavigationGeneration || !scope.SameSession(this)
            || currentGuard?.Invoke() == false) return;
        // Leaving community mode: the community id is reset and the community selection cleared
        // before the DM channels are listed.
        _communityId = 0;
        CommunityList.SelectedItem = null;
        PopulateDirectChannels();
        // With no destination the current channel is kept if it is a DM, else the first one; a
        // given destination that is not found, or an empty list, shows the friends view instead.
        ChannelItem? ch = destination is null
            ? _vm.Channels.FirstOrDefault(c => c.Id == _channelId) ?? _vm.Channels.FirstOrDefault()
            : _vm.Channels.FirstOrDefault(c => c.Id == destination.Value);
        if (ch is null) { await ShowFriendsAsync(); return; }
        SetHomeShell(true);
        ChannelItem target = ch; bool read = explicitRead;
        await SelectChannelAsync(target, null, read);
        RefreshNavigationBadges(); RefreshSocialRows();
    }

    private void Member_ContextMenu(object sender, ContextMenuEventArgs e)
    {
        if (sender is not FrameworkElement element || element.DataContext is not MemberItem member) return;
        e.Handled = true;
        OpenMemberNavigationMenu(element, member);
    }

    /// <summary>
    /// Builds a fresh menu on each open; platform member management is added only with
    /// MANAGE_USERS, and keyboard opening places the menu to the left.
    /// </summary>
    private void OpenMemberNavigationMenu(FrameworkElement element, MemberItem member, bool fromKeyboard = false)
    {
        var menu = new ContextMenu();
        AddMenu(menu, Localization.T("查看资料和音量"), () => ShowProfile(member.Id));
        AddMenu(menu, Localization.T("发送私信"), async () => await OpenDmAsync(member));
        AddRelationshipMenu(menu, member.Id);
        AddCommunityModerationMenu(menu, member.Id);
        if (Can("MANAGE_USERS")) AddMenu(menu, Localization.T("平台成员管理"), () => ShowMemberManagement(member.Id));
        if (fromKeyboard) menu.Placement = PlacementMode.Left;
        NavigationRow.Track(MemberList, element, menu);
        // The menu is attached to the element before opening so placement and later keyboard
        // handling find it.
        menu.PlacementTarget = element; element.ContextMenu = menu; menu.IsOpen = true;
    }
    private void Settings_Click(object sender, RoutedEventArgs e) => ShowSettings("个人资料");

    private async void JoinVoice_Click(object sender, RoutedEventArgs e)
    {
        if (ChannelList.SelectedItem is ChannelItem channel && channel.IsVoice)
            await JoinVoiceAsync(channel);
    }

    /// <summary>
    /// Three cases in order: on the home panel the click opens the channel; on the open thread
    /// header it closes the drawer; on the current channel with suppressed read state it marks the
    /// channel read.
    /// </summary>
    private async void ChannelHeader_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (HomePanel.Visibility == Visibility.Visible
            && (sender as FrameworkElement)?.DataContext is ChannelItem channel)
        {
            await Safe(Localization.T("打开频道"), () => SelectChannelAsync(channel));
            return;
        }
        if ((sender as FrameworkElement)?.DataContext is ChannelItem activeThread
            && activeThread.Id == _channelId && _drawerMode == "thread")
        {
            CloseDrawer();
            return;
        }
        if ((sender as FrameworkElement)?.DataContext is ChannelItem current && current.Id == _channelId
            && _readState.IsSuppressed(current.Id))
            await Safe(Localization.T("标记频道为已读"), () => MarkChannelReadAsync(current.Id));
    }

    private async void ChannelHeader_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Only a double-click on a voice channel joins; the channel is selected first so the list
        // matches the call.
        if (e.ClickCount != 2 || (sender as FrameworkElement)?.DataContext is not ChannelItem channel
            || !channel.IsVoice) return;
        e.Handled = true;
        ChannelList.SelectedItem = channel;
        await JoinVoiceAsync(channel);
    }

    private void VoiceParticipant_Click(object sender, RoutedEventArgs e)
    {
        // Handled is set first so the click does not bubble on to the containing channel row.
        e.Handled = true;
        if ((sender as FrameworkElement)?.DataContext is VoiceParticipantItem participant)
            ShowProfile(participant.Id);
    }

    /// <summary>
    /// join replaces the default primary join, stillCurrent can abandon the attempt, and recovering
    /// marks a reconnect: it skips the already-connected check and leaves _desiredVoiceChannel
    /// alone. forceTokyo also skips that check.
    /// </summary>
    private async Task JoinVoiceAsync(ChannelItem channel, bool forceTokyo = false,
        bool recovering = false, Func<VoiceSession, Task>? join = null,
        Func<bool>? stillCurrent = null, CancellationToken cancellationToken = default)
    {
        // Returns at once with no server, when disconnected without a custom join, on exit, while
        // another join runs, or when already in this channel, unless recovering or forceTokyo.
        if (_server is null || (!_server.Connected && join is null)
            || _exit || _joiningVoice
            || (!recovering && !forceTokyo && _voice?.ChannelId == channel.Id)) return;
        var context = CaptureSurfaceContext();
        // The earlier intent is kept so an unserved failure can restore it.
        ChannelItem? previousDesired = _desiredVoiceChannel;
        bool retryConfirmedJoin = false;
        if (!recovering) _desiredVoiceChannel = channel;
        _joiningVoice = true;
        await Safe(async () =>
        {
            if (!(stillCurrent?.Invoke() ?? true)) { _joiningVoice = false; return; }
            if (!recovering && _voice?.ChannelId == channel.Id) { _joiningVoice = false; _vm.VoiceStatus = Localization.T("已在语音频道"); return; }
            // At most one voice call may ever be connected. Leave the previous channel first.
            bool localLifecycleHeld = _voice is not null;
            if (localLifecycleHeld) await _voiceLifecycle.WaitAsync();
            void ReleaseLocalLifecycle()
            {
                if (!localLifecycleHeld) return;
                localLifecycleHeld = false;
                _voiceLifecycle.Release();
            }
            try
            {
                if (!(stillCurrent?.Invoke() ?? true)) return;
                await LeaveVoiceCoreAsync();
                if (_exit || !(stillCurrent?.Invoke() ?? true)) return;
                // A newer user join changed the intent while this one waited, so this attempt
                // gives up.
                if (!recovering && _desiredVoiceChannel != channel) return;
                // Only a committed target may replace the current status/control strip.
                _vm.VoiceStatus = Localization.F("正在连接 {0}…", channel.Name);
                _joiningVoice = true;
                var session = new VoiceSession(_server!, _settings, _ownId);
                // A connection the session lost after it had connected: the join's own semaphore
                // hold is released before waiting, so the handler cannot wait on itself. If this
                // session is still current it is cleared and left; it reconnects when recovering
                // or when a desired channel remains, using the desired channel if it has the same id.
                session.ReconnectRequested += () => Dispatcher.Invoke(async () =>
                {
                    ReleaseLocalLifecycle();
                    await _voiceLifecycle.WaitAsync();
                    try
                    {
                        bool reconnect = recovering;
                        if (ReferenceEquals(_voice, session))
                        {
                            await LeaveVoiceCoreAsync();
                            reconnect |= _desiredVoiceChannel is not null && !_exit;
                        }
                        if (reconnect)
                        {
                            _vm.VoiceStatus = Localization.T("连接已中断，正在恢复…");
                            await JoinVoiceAsync(_desiredVoiceChannel?.Id == channel.Id
                                    ? _desiredVoiceChannel
                                    : channel, forceTokyo, true, join);
                        }
                    }
                    finally { _voiceLifecycle.Release(); }
                });
                WireVoiceSession(channel, session);
                // The session is published before joining so the session's handlers and the
                // checks below can compare by reference.
                _voice = session;
                try
                {
                    // A custom join delegate replaces the whole default join.
                    if (join is not null) await join(session);
                    else
                    {
                        // Deafened also mutes the microphone; only deafened silences output.
                        await session.JoinAsync(channel.Id, true, _muted || _deafened, _deafened, forceTokyo,
                            false, cancellationToken);
                        // Another session replaced this one during the await, so this one leaves
                        // under the semaphore and stops.
                        if (_voice != session)
                        {
                            ReleaseLocalLifecycle();
                            await _voiceLifecycle.WaitAsync();
                            try { await session.DisposeAsync(); }
                            finally { _voiceLifecycle.Release(); }
                            return;
                        }
                        SetVoiceSessionState(channel, session, recovering);
                        _vm.VoiceStatus = _deafened ? Localization.T("已连接语音，扬声器已关闭") :
                            _muted ? Localization.T("已连接语音，麦克风已关闭") : Localization.T("已连接语音");
                        await ApplyMuteAsync();
                    }
                    AttachRemoteControl(session);
                    EnterAdvancedRoom(session);
                }
                catch (Exception ex)
                {
                    AppLog.Write("voice", ex.Message);
                    // A failure counts as served when the session is already connected.
                    bool served = session.IsConnected;
                    // Teardown runs only when this session is still current or no session exists,
                    // so a newer call is never disconnected.
                    if (ReferenceEquals(_voice, session) || _voice is null)
                    {
                        ReleaseLocalLifecycle();
                        await _voiceLifecycle.WaitAsync();
                        try { await LeaveVoiceCoreAsync(); }
                        finally { _voiceLifecycle.Release(); }
                    }
                    await session.DisposeAsync();
                    _vm.VoiceStatus = served ? Localization.T("语音已部分连接（正在重试完整初始化）…")
                        : Localization.T("无法连接语音");
                    if (!recovering) _desiredVoiceChannel = previousDesired;
                    // An unserved failure ends without any retry.
                    if (!served) { Notice(Localization.T("无法连接语音：") + UserError.Format(ex), NoticeKind.Error); return; }
                    // A served failure sets up one retry, run after the Safe block has finished
                    // and released the lifecycle hold.
                    retryConfirmedJoin = true;
                }
            }
            finally { _joiningVoice = false; ReleaseLocalLifecycle(); }
        }, false, null);
        // The retry runs only in the same session, without cancellation, while the intent still
        // points to this channel and the guard passes; it passes the guard and token along, unlike
        // the disconnect reconnect.
        if (retryConfirmedJoin && !_exit && !cancellationToken.IsCancellationRequested && context.SameSession(this)
            && ReferenceEquals(_desiredVoiceChannel, channel) && (stillCurrent?.Invoke() ?? true))
        {
            _vm.VoiceStatus = Localization.T("语音连接超时，正在重试…");
            await JoinVoiceAsync(channel, forceTokyo, true, join, stillCurrent, cancellationToken);
        }
    }

    private async void LeaveVoice_Click(object sender, RoutedEventArgs e) =>
        await Safe(Localization.T("断开语音连接"), () => LeaveVoiceAsync());
    /// <summary>
    /// preserveIntent keeps _desiredVoiceChannel so a later reconnect can still find its target;
    /// the teardown itself always runs under the lifecycle semaphore.
    /// </summary>
    private async Task LeaveVoiceAsync(bool preserveIntent = false)
    {
        if (!preserveIntent) _desiredVoiceChannel = null;
        await _voiceLifecycle.WaitAsync();
        try { await LeaveVoiceCoreAsync(); }
        finally { _voiceLifecycle.Release(); }
    }
}
