/*
 * Builds two views in the main window. The first method draws the account's notification inbox
 * into a given panel. It loads cursor-paged results through an API built over the pinned server
 * connection. It keeps several index-keyed collections of JSON and buttons in step as reads,
 * message edits and access losses arrive through window events, and every callback first checks a
 * shared currency guard. The second method rebuilds the thread drawer. It resets shared thread
 * state, moves the drawer's scroller into a new layout with a composer footer, imports a cloud
 * draft when no local one exists, wires the send button and Enter key, and then loads the thread.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Cydario.Core;

namespace Cydario.Desktop;

public partial class MainWindow : Window
{

    /// <summary>
    /// Builds the drawer's parent preview, status, navigation buttons and composer footer around
    /// shared thread state, then loads the thread at targetMessageId or from prepared.
    /// </summary>
    private async Task InitializeThreadReadAsync(ThreadReadScope scope, MessageItem? parent, int? targetMessageId, ThreadJumpPage? prepared)
    {
        var panel = scope.Panel;
        var generation = scope.Generation;
        DiscussionChrome.SetCompact(panel, true);
        var title = DrawerTitle.Text;
        // Holds the parent only weakly and records which generation it belongs to.
        _threadEntryParent = parent is null ? null : new WeakReference<MessageItem>(parent);
        _threadEntryParentGeneration = generation;
        if (parent is not null)
        {
            scope.ParentPreview = new ContentControl { Content = parent, ContentTemplate = (DataTemplate)FindResource("ChatMessageTemplate") };
            panel.Children.Add(scope.ParentPreview);
            var channel = _vm.Channels.FirstOrDefault(item => item.Id == scope.Channel);
            title = DiscussionSidebarTitle(parent.Data, channel?.IsForum ?? false);
            // The public discussion sidebar row appears only for community channels in the current
            // positive community id that are not DM, voice or private discussion channels.
            if (channel is not null && !channel.IsDm && !channel.IsVoice && !channel.IsPrivateDiscussion &&
                channel.CommunityId == _communityId && _communityId > 0)
            {
                _openPublicDiscussionRow = new DiscussionSidebarItem(scope.Channel, scope.Root, title, false);
                RefreshDiscussionSidebar();
            }
        }
        // Shared thread state is cleared before the controls are built, and LoadThreadAsync fills
        // it again.
        _threadMessages.Clear();
        _threadCursor = null;
        _threadHistoryDetached = false;
        _threadNewReplyIds.Clear();
        scope.Status = UiKit.Text("", 13, "#F2F3F5", false);
        AutomationProperties.SetName(scope.Status, Localization.T("讨论加载状态"));
        panel.Children.Add(scope.Status);
        scope.AccessNotice = UiKit.Text("", 12, "#F2F3F5", false);
        scope.AccessNotice.Visibility = Visibility.Collapsed;
        panel.Children.Add(scope.AccessNotice);
        // Older passes true to load earlier replies, Latest passes false to return to the newest
        // replies, and Retry repeats the read that failed (the initial load at targetMessageId
        // until a read sets RetryRead).
        scope.Older = ThreadReadButton(scope, "加载更多回复", () => LoadThreadAsync(true, null, null, null, null));
        scope.Latest = ThreadReadButton(scope, "返回最新消息", () => LoadThreadAsync(false, null, null, null, null));
        scope.Retry = ThreadReadButton(scope, "重试", () => scope.RetryRead?.Invoke() ?? LoadThreadAsync(false, targetMessageId, null, null, null));
        scope.Retry.Visibility = Visibility.Collapsed;
        var messageList = new ItemsControl { ItemsSource = _threadMessages, ItemTemplate = (DataTemplate)FindResource("ChatMessageTemplate") };
        scope.MessageList = messageList;
        panel.Children.Add(messageList);
        // Drawer content must be either a DockPanel holding exactly one ScrollViewer or the
        // ScrollViewer itself. The scroller is detached from its old parent and the content is
        // cleared, because a WPF element can have only one logical parent.
        var drawerDock = DrawerContent.Content as DockPanel;
        var scroller = drawerDock?.Children.OfType<ScrollViewer>().Single() ?? (ScrollViewer)DrawerContent.Content;
        drawerDock?.Children.Remove(scroller);
        DrawerContent.Content = null;
        // The footer is docked at the bottom and added before the scroller, so the scroller, as
        // the last child, fills the remaining space.
        var layout = new DockPanel();
        var footer = new StackPanel { Margin = new Thickness(16, 0, 16, 10) };
        DockPanel.SetDock(footer, Dock.Bottom);
        layout.Children.Add(footer);
        layout.Children.Add(scroller);
        DrawerContent.Content = layout;
        panel.Children.Remove(scope.Latest);
        scope.Latest.HorizontalAlignment = HorizontalAlignment.Right;
        footer.Children.Add(scope.Latest);
        _threadNewRepliesLabel = UiKit.Text("", 12, "#F2F3F5", false);
        _threadNewRepliesLabel.Visibility = Visibility.Collapsed;
        footer.Children.Add(_threadNewRepliesLabel);
        InitializeThreadReplyQuote(scope, footer);
        scope.TypingStatus = UiKit.Text("", 12, "#F2F3F5", false);
        scope.TypingStatus.Visibility = Visibility.Collapsed;
        footer.Children.Add(scope.TypingStatus);
        var slowModeHint = UiKit.Text("", 12, "#949BA4", false);
        slowModeHint.Margin = new Thickness(0, 6, 0, 0);
        scope.SlowModeHint = slowModeHint;
        UpdateSlowModeHint(slowModeHint, scope.Channel, scope.Current() && !scope.ReadDenied, scope.Root);
        footer.Children.Add(slowModeHint);
        // The key joins channel and thread ids, so channel 12 and thread 345 give "12:345". A
        // pending cloud draft is preferred over a snapshot, and it is imported only when the scope
        // has no local draft.
        var draftKey = $"{_threadChannelId}:{_threadId}";
        var cloudDraft = _cloudPending[draftKey] ?? _cloudDraftSnapshots.GetValueOrDefault(draftKey);
        if (!scope.HasLocalReplyDraft && cloudDraft is not null)
        {
            var (text, mentions) = ImportComposer(Cydario.Core.Json.Str(cloudDraft["content"], ""));
            scope.ReplyDraft = scope.ReplyDraft with { Text = text, Mentions = mentions };
        }
        var attachments = AddThreadAttachments(scope, footer);
        var sendError = new TextBlock { TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed, Margin = new Thickness(4, 2, 4, 4) };
        AutomationProperties.SetLiveSetting(sendError, AutomationLiveSetting.Polite);
        footer.Children.Add(sendError);
        var composerRow = BuildThreadComposerRow(scope, footer);
        var draft = scope.ReplyEditor;
        _threadReplyEditor = draft;
        SetDiscussionTitle(scope, title);
        FocusDiscussionComposer(scope);
        SetThreadReplyAccess(_threadId, !scope.Private && !SupportsServerFeature("threadDirectory"));
        // Captured ids stop text changes from being written into this scope's draft after the
        // drawer has switched to another thread.
        var draftChannel = _threadChannelId;
        var draftParent = _threadId;
        var lastThreadTyping = DateTime.MinValue;
        draft.TextChanged += async (_, _) =>
        {
            if (!scope.Current() || _threadChannelId != draftChannel || _threadId != draftParent) return;
            scope.ReplyDraft = scope.ReplyDraft with { Text = draft.Text };
            StoreThreadReplyQuote(scope);
            QueueCloudDraft(draftChannel, draft.Text, "", draftParent, scope.ReplyDraft.Mentions);
            // As in the channel composer, a typing signal (with the thread root) goes out at most
            // once per interval, for a focused, editable, non-empty box that may send.
            if (_server?.Connected != true || draft.IsReadOnly || !draft.IsKeyboardFocusWithin || scope.ReplySending
                || string.IsNullOrWhiteSpace(draft.Text) || !CanPlatform("SEND_MESSAGES") || !ChannelAllows(draftChannel, "SEND_MESSAGES")
                || DateTime.UtcNow - lastThreadTyping < TypingSendInterval) return;
            lastThreadTyping = DateTime.UtcNow;
            try { await _server.MutateAsync("messages.signalTyping", new { channelId = draftChannel, parentMessageId = draftParent }); }
            catch (Exception ex) { AppLog.Write("typing", ex.Message); }
        };
        // Enter without modifiers sends by raising Click on the send button, but only while that
        // button is enabled. Modified Enter keys pass through to the editor.
        BindChannelMentionEditor(draft, scope.Current,
            () => scope.ReplyDraft.Mentions,
            mentions => scope.ReplyDraft = scope.ReplyDraft with { Mentions = mentions },
            (_, e) =>
            {
                if (e.Key != Key.Enter || Keyboard.Modifiers != ModifierKeys.None || _threadReplySend?.IsEnabled != true) return;
                e.Handled = true;
                _threadReplySend.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            },
            () => draftChannel);
        // UiKit.Button adds the button to the footer. It is then removed, restyled with any local
        // margin cleared, and moved into the composer row.
        _threadReplySend = UiKit.Button(footer, Localization.T("发送讨论回复"), () => SendThreadReplyAsync(scope, attachments, sendError), true);
        footer.Children.Remove(_threadReplySend);
        _threadReplySend.Style = (Style)FindResource("ComposerSendButton");
        _threadReplySend.ClearValue(MarginProperty);
        _threadReplySend.VerticalAlignment = VerticalAlignment.Center;
        _threadReplySend.ToolTip = Localization.T("发送讨论回复");
        _threadReplySend.Content = new VoiceIcon { Kind = "send", Width = 18, Height = 18 };
        AutomationProperties.SetName(_threadReplySend, (string)_threadReplySend.ToolTip);
        composerRow.Children.Add(_threadReplySend);
        // Sending needs replies to be allowed and the draft's reply target to be present. Every
        // change in enabled state refreshes the slow-mode hint.
        _threadReplySend.IsEnabled = _threadReplyAllowed && !scope.ReplyDraft.ReplyMissing;
        _threadReplySend.IsEnabledChanged += (_, _) =>
            UpdateSlowModeHint(slowModeHint, scope.Channel, scope.Current() && !scope.ReadDenied, scope.Root);
        // Callers pass their own currency check, and the hint refresh always runs on the
        // dispatcher.
        scope.EnsureControls = current => Dispatcher.InvokeAsync(() =>
        {
            if (current()) UpdateSlowModeHint(slowModeHint, scope.Channel, scope.Current() && !scope.ReadDenied, scope.Root);
        }).Task;
        // If the scope became stale while loading, its drawer state is retired.
        await LoadThreadAsync(false, targetMessageId, null, null, prepared);
        if (!scope.Current()) RetireThreadRead(scope);
    }

    /// <summary>
    /// A draft may be edited only while its scope is current, replies are allowed and no send is in
    /// progress.
    /// </summary>
    bool ThreadReplyInputIsActive(ThreadReadScope scope) => scope.Current() && _threadReplyAllowed && !scope.ReplySending;
    void RenderThreadReplyAttachments(ThreadReadScope scope, StackPanel rows, ScrollViewer files) {
        // All rows are rebuilt on every call, so each row's handlers capture only their own path.
        rows.Children.Clear();
        files.Visibility = scope.ReplyDraft.Attachments.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        foreach (var path in scope.ReplyDraft.Attachments) {
            var row = new DockPanel();
            var remove = new Button { Content = "×", ToolTip = Localization.T("移除附件"), Padding = new Thickness(6, 0, 6, 0) };
            DockPanel.SetDock(remove, Dock.Right);
            row.Children.Add(remove);
            remove.Click += (_, _) => {
                if (!ThreadReplyInputIsActive(scope)) return;
                // Removing a file also drops its spoiler flag, which keeps SpoilerAttachments a
                // subset of Attachments.
                scope.ReplyDraft = scope.ReplyDraft with {
                    Attachments = scope.ReplyDraft.Attachments.Where(file => file != path).ToArray(),
                    SpoilerAttachments = scope.ReplyDraft.SpoilerAttachments.Where(file => file != path).ToArray()
                };
                StoreThreadReplyQuote(scope);
                // Also forgets any upload recorded for this channel, root and path, so a removed
                // file is not sent.
                _attachmentUploads.Remove((scope.Channel, scope.Root, path));
                RenderThreadReplyAttachments(scope, rows, files);
            };
            // Without server support no checkbox is shown, but existing spoiler flags stay in the
            // draft.
            if (SupportsServerFeature("spoilers")) {
                var spoiler = new CheckBox { Content = Localization.T("剧透"), IsChecked = scope.ReplyDraft.SpoilerAttachments.Contains(path) };
                DockPanel.SetDock(spoiler, Dock.Right);
                row.Children.Add(spoiler);
                spoiler.Checked += (_, _) => { UpdateSpoiler(); };
                spoiler.Unchecked += (_, _) => { UpdateSpoiler(); };
                void UpdateSpoiler() {
                    if (!ThreadReplyInputIsActive(scope)) return;
                    // Filtering out the path before appending it keeps it in the array at most
                    // once, however often the box is toggled.
                    var spoilers = scope.ReplyDraft.SpoilerAttachments.Where(file => file != path);
                    var updated = spoiler.IsChecked == true ? spoilers.Append(path).ToArray() : spoilers.ToArray();
                    scope.ReplyDraft = scope.ReplyDraft with { SpoilerAttachments = updated };
                    StoreThreadReplyQuote(scope);
                }
            }
            // Right-docked controls were added first, so the file name fills the remaining space
            // to their left.
            row.Children.Add(new TextBlock { Text = Path.GetFileName(path), TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
            rows.Children.Add(row);
        }
    }

    void AttachThreadReplyFiles(ThreadReadScope scope, StackPanel rows, ScrollViewer files, IEnumerable<string> selectedPaths) {
        if (!ThreadReplyInputIsActive(scope)) return;
        // Existing attachments come first, then the picked files that exist on disk, with
        // duplicates removed ignoring case.
        var paths = scope.ReplyDraft.Attachments.Concat(selectedPaths.Where(File.Exists)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // For example, with 8 attached and 5 newly picked, 13 paths trigger the notice, and Take
        // keeps the first 10: all 8 old ones and the first 2 new ones.
        if (paths.Length > 10) Notice(Localization.T("每条消息最多添加 10 个附件。"));
        paths = paths.Take(10).ToArray();
        // Only newly added paths whose file name SpoilerMarkup.IsAttachment accepts are flagged
        // automatically. Existing flags are kept.
        scope.ReplyDraft = scope.ReplyDraft with {
            Attachments = paths,
            SpoilerAttachments = scope.ReplyDraft.SpoilerAttachments.Concat(paths.Where(path => !scope.ReplyDraft.Attachments.Contains(path) && SpoilerMarkup.IsAttachment(Path.GetFileName(path)))).Distinct().ToArray()
        };
        StoreThreadReplyQuote(scope);
        RenderThreadReplyAttachments(scope, rows, files);
    }

    Task ChooseThreadReplyFilesAsync(ThreadReadScope scope, StackPanel rows, ScrollViewer files) {
        if (!ThreadReplyInputIsActive(scope)) return Task.CompletedTask;
        var dialog = new Microsoft.Win32.OpenFileDialog { Multiselect=true, Title=Localization.T("选择发送的附件") }; if (dialog.ShowDialog(this) == true) AttachThreadReplyFiles(scope, rows, files, dialog.FileNames);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Gives another editor (the thread reply box) the composer's mention handling: an edit moves
    /// the tracked mentions along (ComposerMention.AfterEdit), an "@" or "#" query before the caret
    /// opens the suggestions for channel(), a pick replaces the query with "@Name " and records the
    /// mention, and the suggestion keys go to HandleMentionKey before keyDown sees the key.
    /// </summary>
    private void BindChannelMentionEditor(TextBox editor, Func<bool> current, Func<ComposerMention[]> mentions,
        Action<ComposerMention[]> setMentions, System.Windows.Input.KeyEventHandler keyDown, Func<int> channel)
    {
        var previous = editor.Text;
        var choosing = false;
        editor.TextChanged += (_, _) =>
        {
            if (current()) setMentions(ComposerMention.AfterEdit(previous, editor.Text, mentions()));
            previous = editor.Text;
            Refresh();
        };
        editor.PreviewKeyDown += (sender, e) => { if (!HandleMentionKey(e)) keyDown(sender, e); };
        editor.LostKeyboardFocus += (_, _) => { if (ReferenceEquals(_mentionPopup?.PlacementTarget, editor)) CloseMentionSuggestions(); };
        void Refresh()
        {
            var id = channel();
            var match = choosing || !current() || !editor.IsKeyboardFocusWithin || editor.SelectionLength > 0
                ? null : MentionQuery.Match(editor.Text[..editor.CaretIndex]);
            if (match is not { Success: true } || ActiveMentionScope(id) is null)
            {
                // Only a popup anchored to this editor is closed.
                if (ReferenceEquals(_mentionPopup?.PlacementTarget, editor)) CloseMentionSuggestions();
                return;
            }
            var channelReference = match.Groups["channel"].Success;
            var query = match.Groups[channelReference ? "channelQuery" : "userQuery"].Value;
            var start = match.Groups[channelReference ? "channel" : "user"].Index;
            // A mention already recorded at this trigger was completed earlier.
            if (mentions().Any(mention => mention.Start == start)) { CloseMentionSuggestions(); return; }
            var text = editor.Text;
            var caret = editor.CaretIndex;
            var choices = channelReference ? ChannelMentionChoices() : MentionChoicesForChannel(id, Refresh);
            ShowMentionSuggestions(editor, choices, query, choice =>
            {
                if (!current() || channel() != id || editor.Text != text || editor.CaretIndex != caret
                    || editor.SelectionLength > 0 || !MentionChoiceIsCurrent(choice, id))
                {
                    CloseMentionSuggestions();
                    return;
                }
                choosing = true;
                try
                {
                    var inserted = "@" + choice.Name;
                    editor.Select(start, caret - start);
                    editor.SelectedText = inserted + " ";
                    editor.CaretIndex = start + inserted.Length + 1;
                    // The recorded length covers "@Name" only, not the trailing space.
                    setMentions([.. mentions(), new ComposerMention(start, inserted.Length, choice.Id, inserted, choice.Kind)]);
                }
                finally { choosing = false; CloseMentionSuggestions(); }
            });
        }
    }

    /// <summary>
    /// Sends the thread reply draft through messages.send (CaptureReplySender): each attachment is
    /// uploaded first (UploadMessageAttachmentAsync under the thread root, with its spoiler flag),
    /// then the content goes out with the root as parentMessageId and the quoted reply, under one
    /// clientMessageId per channel and root until it succeeds. A success drops what was sent from
    /// the draft; a failure keeps the draft and shows its reason above the editor.
    /// </summary>
    private async Task SendThreadReplyAsync(ThreadReadScope scope, Action attachments, TextBlock sendError)
    {
        var sent = scope.ReplyDraft with { Text = scope.ReplyEditor?.Text ?? scope.ReplyDraft.Text };
        if (!ThreadReplyInputIsActive(scope) || !HasReplySender || sent.ReplyMissing
            || string.IsNullOrWhiteSpace(sent.Text) && sent.Attachments.Length == 0) return;
        var send = CaptureReplySender(_server!);
        var key = $"{scope.Channel}:{scope.Root}";
        scope.ReplySending = true;
        RefreshThreadReplyAccess();
        sendError.Visibility = Visibility.Collapsed;
        try
        {
            var files = new JsonArray();
            foreach (var path in sent.Attachments)
                files.Add(await UploadMessageAttachmentAsync(path, scope.Channel, sent.SpoilerAttachments.Contains(path), scope.Root));
            if (!scope.Current()) return;
            var request = new JsonObject
            {
                ["channelId"] = scope.Channel, ["content"] = ComposeHtml(sent.Text, sent.Mentions),
                ["files"] = files, ["parentMessageId"] = scope.Root
            };
            AddReplyMentionRequest(request, sent);
            var clientMessageId = _sendAttempts.Identify(key, request);
            request["clientMessageId"] = clientMessageId;
            await send(request);
            _sendAttempts.Complete(key, clientMessageId);
            if (!scope.Current()) return;
            RefreshSlowModeForOwnMessage(scope.Channel, scope.Root);
            scope.ReplyDraft = scope.ReplyDraft.CompleteSend(sent);
            if (scope.ReplyEditor is { } editor && editor.Text == sent.Text) editor.Text = scope.ReplyDraft.Text;
            StoreThreadReplyQuote(scope);
            RenderThreadReplyQuote(scope);
            attachments();
        }
        catch (Exception ex) when (scope.Current())
        {
            sendError.Text = UserError.Format(ex);
            sendError.Visibility = Visibility.Visible;
        }
        finally { scope.ReplySending = false; RefreshThreadReplyAccess(); }
    }
}
