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
        // replies, and Retry repeats the initial load at targetMessageId.
        scope.Older = ThreadReadButton(scope, "加载更多回复", () => LoadThreadAsync(true, null, null, null, null));
        scope.Latest = ThreadReadButton(scope, "返回最新消息", () => LoadThreadAsync(false, null, null, null, null));
        scope.Retry = ThreadReadButton(scope, "重试", () => LoadThreadAsync(false, targetMessageId, null, null, null));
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
        draft.TextChanged += (_, _) =>
        {
            if (!scope.Current() || _threadChannelId != draftChannel || _threadId != draftParent) return;
            scope.ReplyDraft = scope.ReplyDraft with { Text = draft.Text };
            lastThreadTyping = DateTime.UtcNow;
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
}
