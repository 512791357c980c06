/*
 * Drives per-message interaction in the main chat window: keyboard and context-menu actions on
 * message rows, reaction toggles, composer markup insertion and preview, the pinned-messages
 * drawer, and file drops or pastes onto the composer. Row handlers resolve the MessageItem behind
 * an element and check MessageEntryCurrent before acting. They capture an action-current token and
 * pass it to the async operations they start. Thread keys and drops act only when the shared
 * _threadReadScope is current and readable and its drawer is the topmost fixed surface. The pinned
 * drawer keeps its state in closure locals and registers suspend and stop hooks in window fields,
 * so connection changes and drawer closing can pause or detach it.
 */
using System.Collections;
using System.IO;
using System.IO.Packaging;
using System.Net;
using System.Net.Http;
using Cydario.Core;
using static Cydario.Core.Localization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Image = System.Windows.Controls.Image;
using Path = System.IO.Path;
using TabControl = System.Windows.Controls.TabControl;
using Window = System.Windows.Window;

namespace Cydario.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Handles keys only when the row itself has focus (OriginalSource is the row, not a child
    /// control), no action menu is open, and the row holds a current message that is not being
    /// edited. Arrow keys move between rows, R and E act on thread rows, and Apps or Shift+F10
    /// opens the menu anchored below the row.
    /// </summary>
    private void MessageRow_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Handled || _messageActionMenu?.IsOpen is true
            || sender is not FrameworkElement element || !ReferenceEquals(e.OriginalSource, element)
            || MessageFrom(element) is not { Editing: false } message
            || !MessageEntryCurrent(message))
            return;
        var modifiers = System.Windows.Input.Keyboard.Modifiers;
        // Non-null only when the row sits inside the focused, readable thread panel, so
        // main-channel rows get no arrow, R or E handling here.
        var threadScope = FocusedThreadMessageScope(element);
        // Arrow navigation is checked before the repeat guard, so holding an arrow keeps stepping
        // through rows.
        if (modifiers == System.Windows.Input.ModifierKeys.None && threadScope is not null
            && e.Key is System.Windows.Input.Key.Up or System.Windows.Input.Key.Down)
        {
            e.Handled = true;
            // Rows are collected fresh from the thread panel in visual order, skipping hidden,
            // disabled, editing or stale ones, so the index follows what is on screen.
            var rows = VisualDescendants(threadScope.Panel).OfType<FrameworkElement>().Where(element =>
                element.Name == "MessageRow" && element.IsVisible && element.IsEnabled
                && element.DataContext is MessageItem candidate && !candidate.Editing
                && MessageEntryCurrent(candidate)).ToList();
            var index = rows.IndexOf(element);
            // Example: with the focused row at index 3, Up gives target 2. At index 0, Up gives -1
            // and focus stays put, yet the key is still marked handled.
            var target = index + (e.Key == System.Windows.Input.Key.Up ? -1 : 1);
            if (index >= 0 && target >= 0 && target < rows.Count)
            {
                var row = rows[target];
                // BringIntoView runs only when focus actually moved, so a row that refuses focus
                // does not scroll the panel.
                if (row.Focus()) row.BringIntoView();
            }
            return;
        }
        // Repeats are ignored for the single-shot keys, so holding R, E or the menu key does not
        // fire the action again and again.
        if (e.IsRepeat) return;
        if (modifiers == System.Windows.Input.ModifierKeys.None && threadScope is not null)
        {
            // R passes the message so the reply targets it. When the reply is refused, the key
            // falls through to the menu check, which ignores R.
            if (e.Key == System.Windows.Input.Key.R && FocusThreadReplyFromMessage(element, message))
            {
                e.Handled = true;
                return;
            }
            if (e.Key == System.Windows.Input.Key.E && message.CanEdit)
            {
                e.Handled = true;
                BeginMessageEdit(message, element);
                return;
            }
        }
        // Only the Apps key without modifiers or Shift+F10 opens the menu; any other key leaves
        // the event unhandled.
        if (!(e.Key == System.Windows.Input.Key.Apps && modifiers == System.Windows.Input.ModifierKeys.None
            || e.Key == System.Windows.Input.Key.F10 && modifiers == System.Windows.Input.ModifierKeys.Shift))
            return;
        e.Handled = true;
        ShowMessageMenu(element, message, anchored: true);
    }
    /// <summary>
    /// Returns the thread scope only if it is readable and current and the source lies inside its
    /// panel. The thread surface must also be on top: when docked, no fixed surface may sit above
    /// it; when floating, the top fixed surface must be DrawerPanel's own floating surface.
    /// </summary>
    private ThreadReadScope? FocusedThreadMessageScope(DependencyObject source)
    {
        var scope = _threadReadScope;
        return scope is null || scope.ReadDenied || !scope.Current()
            || !scope.Panel.IsAncestorOf(source)
            || (_drawerDocked
                ? TopFixedSurface is not null
                : !_floatingSurfaces.TryGetValue(DrawerPanel, out var surface)
                    || !ReferenceEquals(TopFixedSurface, surface))
            ? null : scope;
    }
    /// <summary>
    /// Besides a usable editor, replying needs the thread reply flag plus SEND_MESSAGES both at
    /// platform level and in the thread channel. With a message it sets the reply target via
    /// TrySetThreadReply; without one it only focuses the editor. Either way, the result tells the
    /// caller whether the key was consumed.
    /// </summary>
    private bool FocusThreadReplyFromMessage(FrameworkElement row, MessageItem? replyTo = null)
    {
        var editor = FocusedThreadMessageScope(row)?.ReplyEditor;
        if (editor is null || !editor.IsEnabled || !editor.IsVisible || editor.IsReadOnly
            || !_threadReplyAllowed || !CanPlatform("SEND_MESSAGES")
            || !ChannelAllows(_threadChannelId, "SEND_MESSAGES"))
            return false;
        return replyTo is not null ? TrySetThreadReply(replyTo) : editor.Focus();
    }
    private void ShowMessageMenu(
        FrameworkElement element, MessageItem message,
        Action<string>? clipboardWriter = null, bool anchored = false)
    {
        if (!MessageEntryCurrent(message) || message.Editing) return;
        // Any pending press-and-hold is cancelled and a previously opened action menu is closed
        // first, so only one menu is tracked in _messageActionMenu.
        CancelMessageHold();
        _messageActionMenu?.SetCurrentValue(ContextMenu.IsOpenProperty, false);
        // Captured once when the menu opens; the click actions receive this token instead of
        // reading state again when they run.
        var actionCurrent = CaptureMessageActionCurrent(message);
        // True when the element is bound to this message through DataContext or Tag; only then are
        // the close-on-unload and rebind hooks attached.
        var boundToRow = ReferenceEquals(element.DataContext, message)
            || ReferenceEquals(element.Tag, message);
        var menu = new ContextMenu();
        AddMenu(menu, T("回复"), () => { if (MessageActionCurrent(message, actionCurrent)) SetReply(message); });
        // Thread replies are offered only for messages from the currently open channel.
        if (Json.Int(message.Data["channelId"]) == _channelId)
            AddMenu(menu, T("在讨论串中回复"), () => PrepareThreadReplyTo(message));
        if (message.HasReactions) AddMenu(menu, T("查看表情回应"), () => ShowReactionDetails(message));
        AddBookmarkMenu(menu, message, () => MessageActionCurrent(message, actionCurrent));
        // Refresh is offered when at least one file entry is not flagged deleted; an entry whose
        // flag is missing counts as live.
        if (Json.Arr(message.Data["files"]).Any(f => f?["deleted"]?.GetValue<bool>() != true))
            AddMenu(menu, T("刷新附件"), () => { if (actionCurrent()) _ = Safe(() => RefreshMessageAttachmentsAsync(message), false); });
        if (SupportsServerFeature("messageForwarding"))
            AddMenu(menu, T("转发消息"), () => { if (actionCurrent()) _ = Safe(() => OpenForwardMessageAsync(message), false); });
        var messageChannelId = Json.Int(message.Data["channelId"]);
        if (CanReactToMessage(messageChannelId))
            AddMenu(menu, T("添加表情回应"), () => OpenMessageReactionPicker(message));
        // The clipboard text is computed once to decide whether to show the item and again when
        // the item is clicked.
        if (!string.IsNullOrWhiteSpace(MessageClipboardText(message))) AddMenu(menu, T("复制文字"), () =>
            { if (actionCurrent()) CopyPlainText(MessageClipboardText(message), clipboardWriter); });
        AddMenu(menu, T("复制消息链接"), () =>
            { if (actionCurrent()) CopyPlainText(MessageLink.Create(_settings.Server,
                Json.Int(message.Data["channelId"]), message.Id), clipboardWriter); });
        // Marking unread is offered only for top-level messages, those without a parentMessageId.
        if (message.Data["parentMessageId"] is null)
            AddMenu(menu, T("从此处标为未读"), () => MarkChannelUnread(Json.Int(message.Data["channelId"]), message.Id));
        if (message.CanTranslate)
        {
            AddMenu(menu, T("翻译成中文"), () => _ = Safe(() => ChooseTranslationAsync(message, "zh-Hans", actionCurrent), false));
            AddMenu(menu, T("翻译成英文"), () => _ = Safe(() => ChooseTranslationAsync(message, "en", actionCurrent), false));
        }
        // Pinning needs a top-level message (parentMessageId missing or not positive), write
        // access to message actions, and PIN_MESSAGES. The label follows the current Pinned state.
        if (Json.Int(message.Data["parentMessageId"]) <= 0
            && CanWriteMessageActions(messageChannelId)
            && CanManageChannel(messageChannelId, "PIN_MESSAGES"))
            AddMenu(menu, message.Pinned ? T("取消置顶") : T("置顶消息"), () =>
                _ = Safe(() => PinMessageAsync(message.Id, Json.Int(message.Data["channelId"]), actionCurrent), false));
        if (message.CanEdit) AddMenu(menu, T("编辑消息"), () => BeginMessageEdit(message, element));
        if (CanDeleteMessage(message)) AddMenu(menu, T("删除消息"), () =>
            _ = Safe(() => DeleteMessageAsync(message.Id, actionCurrent), false));
        // Stored so the key handler and later menu requests can see that a menu is open and close
        // it.
        _messageActionMenu = menu;
        menu.PlacementTarget = element;
        if (anchored) menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        // Hooks are attached only for bound rows and are removed when the menu closes, so the
        // row's events stop holding delegates to a finished menu.
        if (boundToRow)
        {
            element.Unloaded += Unloaded;
            element.DataContextChanged += Rebound;
            menu.Closed += Closed;
        }
        menu.IsOpen = true;
        return;
        // Closes the menu when the row is unloaded or rebound, unless the row still carries this
        // message as both its DataContext and its Tag.
        void ClosePage()
        {
            if (ReferenceEquals(element.DataContext, message)
                && ReferenceEquals(element.Tag, message))
                return;
            menu.SetCurrentValue(ContextMenu.IsOpenProperty, false);
        }
        void Unloaded(object? _, RoutedEventArgs __) => ClosePage();
        void Rebound(object? _, DependencyPropertyChangedEventArgs __) => ClosePage();
        // Named local functions let each handler be removed with a delegate equal to the one that
        // was added.
        void Closed(object? _, RoutedEventArgs __)
        {
            element.Unloaded -= Unloaded;
            element.DataContextChanged -= Rebound;
            menu.Closed -= Closed;
        }
    }
    /// <summary>
    /// Walks up the visual tree from the button to the first ancestor whose DataContext is the
    /// message this reaction belongs to, matched by Id. Users who may not react in that channel get
    /// the reaction details instead of a toggle.
    /// </summary>
    private async void Reaction_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: ReactionItem reaction } button) return;
        for (DependencyObject? parent = System.Windows.Media.VisualTreeHelper.GetParent(button); parent is not null;
             parent = System.Windows.Media.VisualTreeHelper.GetParent(parent))
        {
            if (parent is not FrameworkElement { DataContext: MessageItem message } || message.Id != reaction.MessageId) continue;
            if (!MessageEntryCurrent(message)) return;
            if (!CanReactToMessage(Json.Int(message.Data["channelId"])))
            {
                ShowReactionDetails(message);
                return;
            }
            var current = CaptureMessageActionCurrent(message);
            // The button stays disabled while the toggle runs, so repeated clicks cannot start
            // overlapping toggles. The finally block re-enables it even if the await throws.
            button.IsEnabled = false;
            try
            {
                await Safe(() => ToggleMessageReactionAsync(message.Id, Json.Int(message.Data["channelId"]),
                    reaction.Emoji, current), false);
            }
            finally
            {
                button.IsEnabled = true;
            }
            // Stops after the first matching ancestor; if no ancestor matches, the click does
            // nothing.
            return;
        }
    }
    private void ReactPicker_Click(object sender, RoutedEventArgs e)
    { if (MessageFrom(sender) is { } message) OpenMessageReactionPicker(message); }
    private void Emoji_Click(object sender, RoutedEventArgs e) => ShowEmojiPicker(null, null);
    private void InsertComposer(string text)
    {
        InsertComposerText(Composer, text);
    }
    /// <summary>
    /// Replaces the selection with the text and places the caret right after it, using the
    /// selection start read before the replacement. Example: with the selection starting at 4,
    /// inserting "**x**" leaves the caret at 9.
    /// </summary>
    private static void InsertComposerText(TextBox editor, string text)
    {
        var start = editor.SelectionStart;
        editor.SelectedText = text;
        editor.CaretIndex = start + text.Length;
        editor.Focus();
    }
    private void Format_Click(object sender, RoutedEventArgs e)
    {
        var type = (sender as FrameworkElement)?.Tag?.ToString() ?? "bold";
        // Unknown or missing tags fall back to bold. Quote adds only the leading "> " marker;
        // every other style wraps both sides.
        var marker = type == "italic" ? "*" : type == "code" ? "`" : type == "strike" ? "~~" : type == "quote" ? "> " : type == "spoiler" ? "||" : "**";
        // Example: with "hi" selected and tag "strike", the selection becomes "~~hi~~". With
        // nothing selected, a placeholder word is wrapped instead.
        var selected = Composer.SelectedText; InsertComposer(marker + (selected.Length > 0 ? selected : T("文字")) + (type == "quote" ? "" : marker));
    }
    private void Mention_Click(object sender, RoutedEventArgs e)
    { InsertComposer("@"); RefreshMentionSuggestions(); }
    /// <summary>
    /// Builds the HTML through MessageMarkup.Compose, then rewrites every text node outside code,
    /// pre and link elements so that :name: tokens found in MediaStore.Emojis become emoji spans.
    /// </summary>
    private string ComposeHtml(string source, IEnumerable<ComposerMention>? mentions = null)
    {
        var document = new HtmlAgilityPack.HtmlDocument();
        document.LoadHtml(MessageMarkup.Compose(source, mentions,
            SupportsServerFeature("structuredMessageMarkup"),
            SupportsServerFeature("messageTypography")));
        // ToArray collects the text nodes first, because each one is replaced in the tree during
        // the loop.
        foreach (var text in document.DocumentNode.Descendants()
            .Where(node => node.NodeType == HtmlAgilityPack.HtmlNodeType.Text
                && !node.Ancestors().Any(ancestor => ancestor.Name is "code" or "pre" or "a")).ToArray())
        {
            // Text is decoded once and then re-encoded piece by piece, so entities already in the
            // markup are not double-encoded.
            var decoded = HtmlAgilityPack.HtmlEntity.DeEntitize(text.InnerText);
            // Matches a colon, then 1 to 32 characters that are neither colons nor whitespace,
            // then a closing colon. The 100 ms timeout bounds regex time on long text and throws
            // if it is exceeded.
            const string emojiPattern = @":[^:\s]{1,32}:";
            var markup = new StringBuilder();
            var position = 0;
            foreach (Match match in Regex.Matches(decoded, emojiPattern, RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)))
            {
                markup.Append(WebUtility.HtmlEncode(decoded[position..match.Index]));
                var rendered = WebUtility.HtmlEncode(match.Value);
                // Example: in "hi :wave: there", ":wave:" becomes a span with data-name "wave"
                // only if that key exists in MediaStore.Emojis; otherwise it stays as encoded
                // text.
                if (MediaStore.Emojis.ContainsKey(match.Value.Trim(':')))
                    markup.Append($"<span data-type=\"emoji\" data-name=\"{WebUtility.HtmlEncode(match.Value.Trim(':'))}\" class=\"emoji-image\">{rendered}</span>");
                else markup.Append(rendered);
                position = match.Index + match.Length;
            }
            markup.Append(WebUtility.HtmlEncode(decoded[position..]));
            // Every text node is swapped for one span wrapper, so a node with no matches still
            // gains a span around its re-encoded text.
            var wrapperNode = HtmlAgilityPack.HtmlNode.CreateNode("<span>" + markup + "</span>");
            text.ParentNode?.ReplaceChild(wrapperNode, text);
        }
        return document.DocumentNode.InnerHtml;
    }
    private void ComposePreview_Click(object sender, RoutedEventArgs e)
    {
        var panel = (Panel)OpenDrawer(T("消息预览"), "details")!;
        // The preview renders the composer text and mentions once, at the moment of the click.
        panel.Children.Add(new RichMessage { Html = ComposeHtml(Composer.Text, _composerMentions) });
        UiKit.Label(panel, T("支持粗体、斜体、代码、链接、提及和表情。关闭预览可以继续编辑。"));
    }
    private async void Thread_Click(object sender, RoutedEventArgs e)
    { if (MessageFrom(sender) is { } message && sender is FrameworkElement opener)
        await Safe(T("打开讨论串"), () => ShowThreadAsync(message, null, opener: opener)); }
    private async void Pinned_Click(object sender, RoutedEventArgs e)
    { await ShowPinnedAsync(); }

    /// <summary>
    /// Builds one card per result: a header with the optional channel name, author and time, the
    /// message HTML, a jump button and, when unpin is given, an unpin button.
    /// </summary>
    private void AddMessageResult(
        Panel panel, JsonNode raw, int channelId,
        Func<int, int, Task>? navigate = null,
        Func<int, Task>? unpin = null)
    {
        var message = MakeMessage(raw);
        var item = new StackPanel();
        var channelName = Json.Str(raw["channelName"]);
        item.Children.Add(UiKit.Text((!string.IsNullOrEmpty(channelName) ? "# " + channelName + " · " : "") + message.Author + " · " + message.Time, 11, "#B5BAC1"));
        item.Children.Add(new RichMessage { Html = Json.Str(raw["content"]) });
        var buttons = new WrapPanel();
        item.Children.Add(buttons);
        // Uses the supplied navigate callback when present; otherwise it jumps to the message in
        // channelId.
        UiKit.Button(buttons, T("跳转到消息"), () => navigate is not null ? navigate(channelId, message.Id) : JumpToMessageAsync(channelId, message.Id, null), false);
        if (unpin is not null)
        {
            // pending belongs to this card, so a double click on its button starts only one unpin.
            var pending = false;
            UiKit.Button(buttons, T("取消置顶"), async () =>
            {
                if (pending) return;
                pending = true;
                try { await unpin(message.Id); }
                finally { pending = false; }
            }, false);
        }
        panel.Children.Add(UiKit.Card(item));
    }
    /// <summary>
    /// Only file drops are considered. Inside the thread drawer, a drop needs a current thread
    /// scope that allows replies and is not already sending; elsewhere the text composer must be
    /// visible.
    /// </summary>
    private void Files_DragOver(object sender, System.Windows.DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop)) return;
        var allowed = !_navigationOpen && !SettingsOverlay.IsVisible && _channelId != 0
            && (IsDiscussionDrop(e) && _threadReplyAllowed && _threadReadScope is { ReplySending: false } discussion
                && discussion.Current() || (!IsDiscussionDrop(e) && TextComposerPanel.IsVisible));
        e.Effects = allowed ? System.Windows.DragDropEffects.Copy : System.Windows.DragDropEffects.None;
        e.Handled = true;
    }
    /// <summary>
    /// True when the thread drawer is open and the drop target is the drawer panel or lies inside
    /// it.
    /// </summary>
    private bool IsDiscussionDrop(System.Windows.DragEventArgs e)
    {
        return _drawerMode == "thread" && e.OriginalSource is DependencyObject target
            && (ReferenceEquals(DrawerPanel, target) || DrawerPanel.IsAncestorOf(target));
    }
    private void Files_Drop(object sender, System.Windows.DragEventArgs e)
    {
        // The drop itself re-checks only the navigation and settings overlays. Paths go either to
        // the thread scope's staging callback or to the main attachment list.
        if (!_navigationOpen && !SettingsOverlay.IsVisible
            && e.Data.GetData(System.Windows.DataFormats.FileDrop) is string[] paths)
        {
            if (IsDiscussionDrop(e)) _threadReadScope?.StageAttachments?.Invoke(paths);
            else if (TextComposerPanel.IsVisible) AddAttachments(paths);
        }
        e.Handled = true;
    }
    private void Composer_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        // Cancelling the command stops the normal text paste once the clipboard data has been
        // taken as attachments.
        if (TryPasteAttachments(e.DataObject)) e.CancelCommand();
    }
    private void AddAttachments(IEnumerable<string> paths)
    {
        // Nothing is added without an open channel, or in a voice channel.
        if (_channelId == 0 || _vm.Channels.FirstOrDefault(c => c.Id == _channelId)?.IsVoice == true) return;
        // Missing files are skipped, duplicate paths in one call collapse through Distinct, and
        // paths already pending are skipped below.
        foreach (var path in paths.Where(File.Exists).Distinct())
        {
            // At most 10 attachments are allowed. Once the limit is reached, one notice is shown
            // and the remaining paths are dropped. Example: with 8 pending and 4 new files, two
            // are added and the notice appears on the third.
            if (_attachmentPaths.Count >= 10)
            { Notice(T("每条消息最多添加 10 个附件。")); break; }
            if (_attachmentPaths.Contains(path)) continue;
            _attachmentPaths.Add(path);
            // Paths for which SpoilerMarkup.IsAttachment is true on the file name are also
            // recorded in _spoilerAttachmentPaths.
            if (SpoilerMarkup.IsAttachment(Path.GetFileName(path))) _spoilerAttachmentPaths.Add(path);
        }
        // The pending list is redrawn once after the loop, even when nothing was added.
        RenderPendingAttachments();
    }
}
