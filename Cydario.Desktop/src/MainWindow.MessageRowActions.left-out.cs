// Left out of the build (see the README): copies of MainWindow members from MainWindow.MessageRowActions.cs
// that another file builds. Kept here unchanged so that no line of the first commit is lost.

namespace Cydario.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Pre-increments the generation, so each capture makes every older one stale: if one capture
    /// takes 7 and a later one takes 8, a check made with 7 fails.
    /// </summary>
    private SurfaceContext CaptureSurfaceContext()
    {
        return new(
            ++_surfaceGeneration,
            _settings.Server,
            _token,
            _channelId,
            _threadRootMessageId);
    }
    /// <summary>
    /// Returns false once the window is closing, or when any captured field no longer matches the
    /// live state.
    /// </summary>
    private bool SameSurfaceContext(int generation, string server, string? token, int channelId, long? threadRootMessageId)
    {
        return !_closing &&
               _surfaceGeneration == generation &&
               _settings.Server == server &&
               _token == token &&
               _channelId == channelId &&
               _threadRootMessageId == threadRootMessageId;
    }

    private ContextMenu MessageContextMenu(
        MessageItem message,
        FrameworkElement? element = null,
        bool discussion = false,
        SurfaceContext? capturedScope = null,
        Action<string>? clipboardWriter = null)
    {
        // If no scope is passed in, building the menu takes a new capture, which makes scopes
        // captured earlier stale.
        var scope = capturedScope ?? CaptureSurfaceContext();
        bool boundToRow = element is not null;
        ContextMenu? menu = null;
        // Discussion menus skip the channel test; otherwise the message must belong to the current
        // channel and the drawer must not be in thread mode.
        Func<bool> actionCurrent = () =>
            SameScope(scope) &&
            (discussion || (message.ChannelId == _channelId && _drawerMode != "thread"));
        // Closes the menu before the action runs, and reports any failure through Safe under the
        // message's label.
        async Task closeAndRun(Func<Task> action)
        {
            if (menu is not null) menu.IsOpen = false;
            await Safe(message.Label("消息操作"), action);
        }
        var reply = new MenuItem { Header = Localization.T("回复") };
        reply.Click += (_, _) =>
        {
            // When the menu is bound to a row, the click does nothing if that row has unloaded or
            // now shows a different message.
            if (actionCurrent() && !message.Editing && (!boundToRow || (element!.IsLoaded && MessageFrom(element) == message))) SetReply(message);
        };
        var thread = new MenuItem { Header = Localization.T("打开线程") };
        // These actions only close the menu and run the task; the scope and row checks are not
        // applied at this point.
        thread.Click += async (_, _) => await closeAndRun(() => ShowThreadAsync(message));
        var reactions = new MenuItem { Header = Localization.T("反应信息") };
        reactions.Click += (_, _) =>
        {
            if (actionCurrent() && !message.Editing && (!boundToRow || (element!.IsLoaded && MessageFrom(element) == message)))
                ShowReactionDetails(message);
        };
        var refreshAttachments = new MenuItem { Header = Localization.T("刷新附件") };
        refreshAttachments.Click += async (_, _) => await closeAndRun(() => RefreshMessageAttachmentsAsync(message, true));
        var forward = new MenuItem { Header = Localization.T("转发") };
        forward.Click += async (_, _) => await closeAndRun(() => ShowForwardMessageAsync(message));
        var react = new MenuItem { Header = Localization.T("添加反应") };
        react.Click += (_, _) =>
        {
            if (actionCurrent() && !message.Editing && (!boundToRow || (element!.IsLoaded && MessageFrom(element) == message))) OpenMessageReactionPicker(message);
        };
        var copy = new MenuItem { Header = Localization.T("复制内容") };
        copy.Click += (_, _) =>
        {
            if (actionCurrent() && !message.Editing && (!boundToRow || (element!.IsLoaded && MessageFrom(element) == message))) CopyPlainText(MessageClipboardText(message), clipboardWriter);
        };
        var translate = new MenuItem { Header = Localization.T("翻译") };
        translate.Click += async (_, _) =>
        {
            // Passes the guard as a delegate rather than a result, so it can be evaluated again
            // later with the current state.
            await ChooseTranslationAsync(message, "zh-Hans", () => actionCurrent() && !message.Editing && (!boundToRow || (element!.IsLoaded && MessageFrom(element) == message)));
        };
        var copyMessageLink = new MenuItem { Header = Localization.T("复制消息链接") };
        copyMessageLink.Click += async (_, _) => await closeAndRun(() =>
        {
            // Checked after the menu has closed; a stale click finishes quietly without copying
            // anything.
            if (!actionCurrent() || message.Editing || (boundToRow && (!element!.IsLoaded || MessageFrom(element) != message))) return Task.CompletedTask;
            // Reads the channel from the message's own data, falling back to 0 when the field is
            // missing.
            var channelId = Json.Int(message.Data["channelId"], 0);
            MessageLink.Copy(_settings.Server, channelId, message.Id, clipboardWriter ?? Clipboard.SetText);
            Notice(Localization.T("已复制消息链接，可在浏览器中打开。"), NoticeKind.Success);
            return Task.CompletedTask;
        });
        var markUnread = new MenuItem { Header = Localization.T("标记未读至此") };
        // Does not close the menu itself; failures are reported through Safe under a separate
        // label.
        markUnread.Click += async (_, _) =>
        {
            if (!actionCurrent() || message.Editing || (boundToRow && (!element!.IsLoaded || MessageFrom(element) != message))) return;
            await Safe(Localization.T("标记消息为未读"), () => MarkMessageUnreadAsync(message));
        };
        // Shown only for the user's own messages; delete below is shown when the message is own or
        // can be managed.
        var edit = new MenuItem { Header = Localization.T("编辑"), Visibility = message.Own ? Visibility.Visible : Visibility.Collapsed };
        edit.Click += (_, _) =>
        {
            if (actionCurrent() && !message.Editing && (!boundToRow || (element!.IsLoaded && MessageFrom(element) == message))) BeginMessageEdit(message);
        };
        var delete = new MenuItem { Header = Localization.T("删除"), Visibility = message.OwnOrCanManage ? Visibility.Visible : Visibility.Collapsed };
        delete.Click += (_, _) =>
        {
            if (actionCurrent() && !message.Editing && (!boundToRow || (element!.IsLoaded && MessageFrom(element) == message)))
                ShowMessageDeleteConfirmation(message);
        };
        // Items appear in this order, with thread ahead of reply.
        menu = new ContextMenu { Items = { thread, reply, reactions, refreshAttachments, forward, translate, react, copy, copyMessageLink, markUnread, edit, delete } };
        // Handlers are removed on Closed, so repeated menus on the same row do not leave handlers
        // attached.
        if (element is not null)
        {
            RoutedEventHandler closeForUnload = (_, _) => menu.IsOpen = false;
            DependencyPropertyChangedEventHandler closeForRebind = (_, _) => menu.IsOpen = false;
            element.Unloaded += closeForUnload;
            element.DataContextChanged += closeForRebind;
            menu.Closed += (_, _) =>
            {
                element.Unloaded -= closeForUnload;
                element.DataContextChanged -= closeForRebind;
            };
        }
        return menu;
    }

}
