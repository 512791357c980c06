/*
 * Builds several main-window flows: a modal that schedules a reminder on a bookmarked message, a
 * storage panel that measures the image disk cache and prunes it while keeping every image URL
 * still reachable from loaded view models, a drawer that edits a category's permission template,
 * and the open and teardown cycle of shared activity views in a voice channel. It also decides
 * whether the current channel topic may be shown, fits the header search button and topic into the
 * available width, and routes message replies, mentions and channel links. Async handlers capture
 * the connection, modal host, drawer generation or session context before awaiting and compare
 * them afterwards, so late results are dropped rather than applied to a surface the user has
 * already left.
 */
using System.Buffers;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Interop;
using Cydario.Core;
using Cydario.Core.Media;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Cydario.Desktop;

public partial class MainWindow : Window
{

    /// <summary>
    /// Renders the storage section: a usage line, explanatory labels, a clear button (MediaStore.ClearImageCache),
    /// a recount button and a shared status line.
    /// </summary>
    private void RenderCacheSettings(
        StackPanel panel)
    {
        UiKit.Heading(
            panel,
            Localization.T("存储与缓存"),
            Localization.T(
                "头像、横幅和聊天图片保存在本机，加快再次打开时的加载。"));
        var usage = UiKit.Text(
            "",
            14,
            "#F2F3F5",
            false);
        panel.Children.Add(usage);
        // Shared by the initial display, the post-clear recount and the refresh button, so all
        // three update the same usage text.
        async Task refresh()
        {
            var size = MediaStore.ImageCacheUsage().Bytes;
            usage.Text = Localization.T("当前占用：") +
                FileSize(size);
        }
        // Started without awaiting so the panel renders at once and the size fills in when the
        // scan finishes.
        _ = refresh();
        UiKit.Label(
            panel,
            Localization.T(
                "磁盘缓存保留 7 天，最多 256 MiB；内存最多保留 96 张解码图片。"));
        UiKit.Label(
            panel,
            Localization.T(
                "展示图片时先显示缓存，再后台检查版本；30 秒内复用检查结果。图片未变不重复下载，网络失败时保留缓存。"));
        UiKit.Label(
            panel,
            Localization.T(
                "清理不会删除登录信息、聊天记录或下载的文件。当前显示的图片会保留，再次加载时重新下载。"));
        // Created here but added at the end of the method, so it sits below both buttons.
        var status = UiKit.Text(
            "",
            12,
            "#949BA4",
            false);
        UiKit.Button(
            panel,
            Localization.T("清理图片缓存"),
            async () =>
        {
            var size = MediaStore.ImageCacheUsage().Bytes;
            // Cancel is the default result, so pressing Enter or closing the box leaves the cache
            // untouched.
            var result = System.Windows.MessageBox.Show(
                Localization.T("确认清理") + " " + FileSize(size) + "？",
                Localization.T("清理图片缓存"),
                System.Windows.MessageBoxButton.OKCancel,
                System.Windows.MessageBoxImage.Warning,
                System.Windows.MessageBoxResult.Cancel);
            if (result != System.Windows.MessageBoxResult.OK)
                return;
            // The returned count is formatted as a file size, so zero or less means nothing was
            // deleted and the status says so.
            var before = MediaStore.ImageCacheUsage().Bytes;
            MediaStore.ClearImageCache();
            var removed = before - MediaStore.ImageCacheUsage().Bytes;
            await refresh();
            status.Text = removed <= 0
                ? Localization.T("没有可清理的图片缓存。")
                : Localization.T(
                    "已清理 ") +
                    FileSize(removed) +
                    "。";
        }, false);
        // Recounts disk usage without deleting anything.
        UiKit.Button(
            panel,
            Localization.T("刷新缓存占用"),
            async () =>
        {
            await refresh();
            status.Text = Localization.T(
                "已重新检查缓存占用。");
        }, false);
        panel.Children.Add(status);
    }


    /// <summary>
    /// Opens or reuses the view for one activity in the joined voice channel; the _openingGame flag
    /// drops overlapping calls, and the method needs both a voice session and a server.
    /// </summary>
    private async Task OpenGameAsync(string game)
    {
        if (_openingGame ||
            _voice == null ||
            _server == null)
            return;
        // The connection and voice session captured here are compared by reference inside the
        // view's callbacks, so calls made after leaving voice or reconnecting fail.
        var connection = _server;
        var voice = _voice;
        var channel = voice.ChannelId;
        _openingGame = true;
        TacticsBoardView? created = null;
        try
        {
            if (!_gameViews.TryGetValue(
                game,
                out var view))
            {
                // A new view gets the channel, a key made of the server address and own user id,
                // an RPC delegate, the game name and an avatar loader.
                view = new(
                    channel,
                    _settings.Server + ":" + _ownId,
                    async (
                        method,
                        input,
                        token) =>
                    {
                        // Requests from a view left over from an earlier voice session or
                        // connection are rejected with a FORBIDDEN RpcException and not sent.
                        if (!ReferenceEquals(
                                _voice,
                                voice) ||
                            !ReferenceEquals(
                                _server,
                                connection))
                            throw new RpcException(
                                Localization.T("请先加入此语音频道。"),
                                "FORBIDDEN");
                        // The "read" method maps to the activities.read query; every other method
                        // becomes an activities.write mutation.
                        var result = method == "read"
                            ? await connection
                                .QueryAsync(
                                    "activities.read",
                                    input,
                                    token)
                            : await connection
                                .MutateAsync(
                                    "activities.write",
                                    input,
                                    token);
                        return result;
                    },
                    game,
                    async (userId, token) =>
                    {
                        // A stale avatar request is reported as a cancellation rather than an RPC
                        // error.
                        if (!ReferenceEquals(
                                _voice,
                                voice) ||
                            !ReferenceEquals(
                                _server,
                                connection))
                            throw new
                                OperationCanceledException();
                        return await ActivityAvatarAsync(
                            userId,
                            token);
                    });
                // Marks the view as new so it is initialized and subscribed below and removed
                // again if a later step throws.
                created = view;
                _gameViews.Add(game, view);
                GamesContent.Children.Add(view);
            }
            // Only the chosen view is Visible; the others are Hidden, not Collapsed, so they keep
            // their layout while out of sight.
            foreach (var candidate in
                _gameViews.Values)
                candidate.Visibility =
                    ReferenceEquals(candidate, view)
                        ? Visibility.Visible
                        : 
                           Visibility.Hidden;
            _gameView = view;
            _gameChannel = channel;
            _gameVisible = true;
            _tacticsVisible = false;
            UpdateTacticsVisibility();
            if (ChannelActivityPanel.IsVisible)
                ActivitySwitchButton.Focus();
            if (created is not null)
            {
                // The view is shown before initialization finishes; if DisposeGames ran meanwhile,
                // the view is no longer registered and nothing more is done with it.
                await view.InitializeAsync();
                if (!_gameViews.ContainsValue(view))
                    return;
                try
                {
                    var subscription =
                        await connection.SubscribeAsync(
                            "activities.onChange",
                            (JsonNode _) => Ui(() =>
                            {
                                if (_gameViews.ContainsValue(
                                        view))
                                    view.Refresh();
                            }),
                            new
                            {
                                channelId = channel,
                                game
                            });
                    // A view disposed while the subscription was pending gets it cancelled at
                    // once; otherwise the pair is recorded so DisposeGames can stop it on that
                    // same connection.
                    if (_gameViews.ContainsValue(view))
                        _gameSubscriptions.Add(
                            (connection, subscription));
                    else
                        await connection.UnsubscribeAsync(
                            subscription);
                }
                catch (Exception exception)
                {
                    // A failed subscription is only logged by exception type, leaving the view
                    // usable without live updates.
                    AppLog.Write(
                        "activity-subscribe",
                        exception.GetType().Name);
                }
            }
            view.Refresh();
        }
        catch
        {
            // Rolls back a view created by this call: removed from the panel and dictionary and
            // disposed; a reused view is left in place before the exception is rethrown.
            if (created is not null)
            {
                GamesContent.Children.Remove(created);
                _gameViews.Remove(game);
                created.Dispose();
            }
            if (ReferenceEquals(_gameView, created))
            {
                _gameView = null;
                _gameVisible = false;
                UpdateTacticsVisibility();
            }
            throw;
        }
        finally
        {
            // Cleared on every exit path so a later open is not blocked.
            _openingGame = false;
        }
    }

    /// <summary>
    /// Stops every recorded activity subscription on its own connection, disposes all views and
    /// resets the activity state; an open activity launcher modal is closed too.
    /// </summary>
    private void DisposeGames()
    {
        foreach (var registration in _gameSubscriptions)
        {
            var connection = registration.Connection;
            var id = registration.Subscription;
            StopTacticsSubscriptionAsync(connection, id);
        }
        _gameSubscriptions.Clear();
        foreach (var view in _gameViews.Values)
            view.Dispose();
        _gameViews.Clear();
        GamesContent.Children.Clear();
        _gameView = null;
        _gameChannel = 0;
        _gameVisible = false;
        if (_activityLauncherChannel != 0)
            CloseModal();
        UpdateTacticsVisibility();
    }

    /// <summary>
    /// The scope is captured with Modal set to null so the snapshot's session check does not depend
    /// on which modal was open when it arrived.
    /// </summary>
    private void ApplyChannelTopicPermissions(
        JsonNode permissions)
    {
        _channelTopicPermissions =
            permissions as JsonObject;
        _channelTopicPermissionScope =
            CaptureSurfaceContext() with { Modal = null };
        RefreshChannelTopic();
    }

    /// <summary>
    /// Finds the raw channel for the current id and community, excluding DMs and private
    /// discussions, and returns null when its topic is blank.
    /// </summary>
    private ChannelItem? CurrentChannelTopic()
    {
        if (!CanViewCurrentChannelTopic())
            return null;
        var channel = _allChannels.FirstOrDefault(
            item =>
                Json.Int(item["id"], 0) == _channelId &&
                Json.Int(
                    item["communityId"],
                    0) ==
                _communityId &&
                !Json.Bool(item["isDm"], false) &&
                item["privateDiscussion"] is null);
        if (channel is null ||
            string.IsNullOrWhiteSpace(
                Json.Str(channel["topic"], "")))
            return null;
        return ChannelItem.From(channel);
    }

    /// <summary>
    /// Base checks come first: visible channel content, a positive id, no revocation and
    /// VIEW_CHANNEL allowed; only then can a same-session snapshot entry keyed by the channel id
    /// string decide through its VIEW_CHANNEL flag, and with no such entry the result is true.
    /// </summary>
    private bool CanViewCurrentChannelTopic()
    {
        if (!ChannelContent.IsVisible ||
            _channelId <= 0 ||
            MessageChannelRevoked(_channelId) ||
            !ChannelAllows(_channelId, "VIEW_CHANNEL"))
            return false;
        if (_channelTopicPermissionScope?.SameSession(this) ==
                true &&
            _channelTopicPermissions?[_channelId
                    .ToString(CultureInfo.InvariantCulture)] is
                        { } snapshot &&
            snapshot["permissions"]?[
                    "VIEW_CHANNEL"] is JsonValue value)
            return Json.Bool(value, false);
        return true;
    }

    /// <summary>
    /// Height-only changes cannot affect the horizontal fit, so they are ignored.
    /// </summary>
    private void ChannelHeading_SizeChanged(
        object sender,
        SizeChangedEventArgs e)
    {
        if (e.WidthChanged)
            UpdateChannelHeadingLayout();
    }

    /// <summary>
    /// Runs when a bound header text changes, since new text changes the widths used in the layout.
    /// </summary>
    private void ChannelHeadingText_TargetUpdated(
        object? sender,
        DataTransferEventArgs e) =>
        UpdateChannelHeadingLayout();

    /// <summary>
    /// The space for the name and symbol is reserved first; the search button shrinks to an icon
    /// when the full 112-pixel button plus its 10-pixel margin would not fit, and the topic shows
    /// only if it still fits in what is left.
    /// </summary>
    private void UpdateChannelHeadingLayout()
    {
        // Skipped before the first layout pass, when the width is still zero.
        if (HeaderTopic is null || ChannelHeading.ActualWidth <= 0)
            return;
        var available = ChannelHeading.ActualWidth -
            ChannelHeadingLayout.Margin.Left -
            ChannelHeadingLayout.Margin.Right -
            HeaderActions.ActualWidth -
            HeaderTextArea.Margin.Right;
        var protectedWidth = HeadingTextWidth(HeaderChannelName) +
            HeadingTextWidth(HeaderChannelSymbol) +
            HeaderChannelSymbol.Margin.Right;
        if (HeaderDmAvatar.IsVisible)
            protectedWidth += HeaderDmAvatar.Width +
                HeaderDmAvatar.Margin.Right;
        var showTopic = CanViewCurrentChannelTopic() &&
            !string.IsNullOrWhiteSpace(HeaderTopic.Text);
        // The topic counts at most 104 pixels plus its left margin. Example: available 500,
        // protected 300, topic 104+8: 300+112+122=534 exceeds 500, so search becomes compact;
        // 500-38=462 covers 412, so the topic stays visible.
        var topicWidth = showTopic
            ? Math.Min(104, HeadingTextWidth(HeaderTopic)) +
                HeaderTopic.Margin.Left
            : 0;
        var compactSearch = available < protectedWidth + topicWidth + 112 + 10;
        HeaderSearchButton.Width = compactSearch ? 34 : 112;
        HeaderSearchButton.Padding = compactSearch
            ? new(0)
            : new(8, 2, 8, 2);
        HeaderSearchButton.Margin = new(compactSearch ? 4 : 10, 0, 0, 0);
        HeaderSearchButton.HorizontalContentAlignment = compactSearch
            ? System.Windows.HorizontalAlignment.Center
            : System.Windows.HorizontalAlignment.Left;
        HeaderSearchLabel.Visibility = compactSearch
            ? Visibility.Collapsed
            : Visibility.Visible;
        HeaderSearchGlyph.Visibility = compactSearch
            ? Visibility.Visible
            : Visibility.Collapsed;
        // A hidden search button takes no space, so nothing is subtracted for it.
        if (HeaderSearchButton.IsVisible)
            available -= HeaderSearchButton.Width +
                HeaderSearchButton.Margin.Left;
        HeaderTopic.Visibility = showTopic &&
            available >= protectedWidth + topicWidth
                ? Visibility.Visible
                : Visibility.Collapsed;
    }

    /// <summary>
    /// Measures the whole text with the element's font, culture, flow direction and DPI, including
    /// trailing spaces, rounded up to whole pixels; the result is the natural width, independent of
    /// what is currently rendered.
    /// </summary>
    private static double HeadingTextWidth(TextBlock text) =>
        Math.Ceiling(new FormattedText(
                text.Text,
                text.Language.GetEquivalentCulture(),
                text.FlowDirection,
                new Typeface(
                    text.FontFamily,
                    text.FontStyle,
                    text.FontWeight,
                    text.FontStretch),
                text.FontSize,
                Brushes.Transparent,
                VisualTreeHelper.GetDpi(text).PixelsPerDip)
            .WidthIncludingTrailingWhitespace);

    /// <summary>
    /// Uses the view-model channel list, not raw channel data, and gives no menu on the home view
    /// or when the topic rules deny viewing.
    /// </summary>
    private ChannelItem? CurrentHeaderMenuChannel() =>
        CanViewCurrentChannelTopic() && !IsHome
            ? _vm.Channels.FirstOrDefault(channel =>
                channel.Id == _channelId &&
                channel.CommunityId == _communityId &&
                !channel.IsDm)
            : null;

    /// <summary>
    /// Also keeps an open topic modal in sync: it is closed when the scope changes, the topic
    /// disappears or another channel becomes current, and updated in place otherwise.
    /// </summary>
    private void RefreshChannelTopic()
    {
        var current = CurrentHeaderMenuChannel();
        HeaderMoreButton.Visibility = current == null
            ? Visibility.Collapsed
            : Visibility.Visible;
        UpdateChannelHeadingLayout();
        var topicChannel = CurrentChannelTopic();
        var surface = _channelTopicSurface;
        // A surface belonging to a modal that is no longer the current host is left alone.
        if (surface == null ||
            surface.Scope.Modal != _modalHost)
            return;
        if (!surface.Scope.SameScope(this) ||
            topicChannel == null ||
            topicChannel.Id != surface.ChannelId)
        {
            CloseModal();
            return;
        }
        surface.ChannelName.Text =
            topicChannel.Symbol + " " + topicChannel.Name;
        // Assigned only when different, so an unchanged topic leaves the box's text untouched.
        if (surface.Text.Text != topicChannel.Topic)
            surface.Text.Text = topicChannel.Topic;
    }

    /// <summary>
    /// Builds a new channel menu on every click and anchors it below the button; a hidden button or
    /// an unavailable channel opens nothing.
    /// </summary>
    private void HeaderMore_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button button ||
            !button.IsVisible ||
            CurrentHeaderMenuChannel() is not { } channel)
            return;
        var menu = CreateChannelMenu(channel, true);
        menu.PlacementTarget = button;
        menu.Placement = PlacementMode.Bottom;
        button.ContextMenu = menu;
        menu.IsOpen = true;
    }

    /// <summary>
    /// Opens only for the channel whose topic is currently viewable, so a stale request for another
    /// channel is ignored.
    /// </summary>
    private void OpenChannelTopic(int channelId)
    {
        if (CurrentChannelTopic() is not { } channel ||
            channel.Id != channelId)
            return;
        var title = Localization.T("频道主题");
        var panel = (Panel)OpenModal(title, 540, true);
        var context = CaptureSurfaceContext();
        var name = UiKit.Text(
            channel.Symbol + " " + channel.Name,
            14,
            "#F2F3F5",
            true);
        panel.Children.Add(name);
        var box = new TextBox
        {
            Text = channel.Topic,
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Margin = new(0, 10, 0, 0)
        };
        box.FontSize = 15;
        AutomationProperties.SetName(
            box,
            title);
        panel.Children.Add(box);
        // Recording the surface lets RefreshChannelTopic update or close this modal, and the close
        // callback clears it so later refreshes ignore it.
        _channelTopicSurface = new(
            context,
            channel.Id,
            name,
            box);
        _modalClosed = () => _channelTopicSurface = null;
        box.Focus();
    }

    /// <summary>
    /// Ensures the session, rechecks the caller's predicate after that await, and requires the
    /// channel to still be listed for the current community before opening it; otherwise it warns
    /// that access was lost.
    /// </summary>
    private async Task JumpToMessageAsync(
        int channelId,
        int messageId,
        Func<bool>? referenceCurrent = null)
    {
        await EnsureCurrentSessionAsync();
        if (referenceCurrent?.Invoke() == false)
            return;
        if (!_allChannels.Any(item =>
                Json.Int(item["id"], 0) == channelId &&
                Json.Int(item["communityId"], 0) == _communityId))
        {
            Notice(
                Localization.T("接收消息时你还能查看这个频道，现在已经没有权限。"),
                NoticeKind.Warning);
            return;
        }
        await NavigateToMessageAsync(channelId, messageId, referenceCurrent);
    }

    /// <summary>
    /// Tag takes precedence over DataContext when both hold a message.
    /// </summary>
    private static MessageItem? MessageFrom(object? sender) =>
        (sender as FrameworkElement)?.Tag as MessageItem ??
        (sender as FrameworkElement)?.DataContext as MessageItem;

    /// <summary>
    /// A message counts as current if it is in the main list of its own channel, or in the open
    /// thread's list, or is the thread's entry parent held weakly from the same generation; thread
    /// matches also need a readable, undeleted, current scope, and a spoiler predicate returning
    /// false rejects it outright.
    /// </summary>
    private bool MessageEntryCurrent(MessageItem message)
    {
        if (message.SpoilerCurrent?.Invoke() == false)
            return false;
        var channelId = Json.Int(
            message.Data["channelId"],
            0);
        if (channelId == _channelId &&
            _vm.Messages.Contains(message))
            return true;
        var thread = _threadReadScope;
        if (thread is not null &&
            !thread.ReadDenied &&
            !thread.RootDeleted &&
            thread.Current() &&
            channelId == thread.Channel &&
            (_threadMessages.Contains(message) ||
                (_threadEntryParent is not null &&
                _threadEntryParentGeneration == thread.Generation &&
                _threadEntryParent.TryGetTarget(
                    out var parent) &&
                ReferenceEquals(parent, message))))
            return true;
        return false;
    }

    internal void OpenMessageMention(
        MessageItem message,
        int userId)
    {
        // Clicks on messages from a list the user has left are ignored; unknown users get an info
        // notice instead of a profile.
        if (!MessageEntryCurrent(message))
            return;
        if (_users.ContainsKey(userId))
            ShowProfile(userId);
        else
            Notice(
                Localization.T(
                    "该用户资料已不可用。"),
                NoticeKind.Info);
    }

    /// <summary>
    /// Looks the channel up across all loaded communities, not only the current one.
    /// </summary>
    internal string? MessageChannelReferenceName(
        int channelId)
    {
        var channel = _allChannels.FirstOrDefault(
            c => Json.Int(c["id"], 0) == channelId);
        return channel == null
            ? null
            : MessageChannelReferenceName(channel);
    }
    private string? MessageChannelReferenceName(JsonNode channel)
    {
        var channelId = Json.Int(channel["id"], 0);
        // Non-positive ids, DMs and revoked channels never produce a name, so they render as
        // unresolved references.
        if (channelId <= 0 ||
            Json.Bool(channel["isDm"], false) ||
            MessageChannelRevoked(channelId))
            return null;
        var permissions = _bootstrap?["channelPermissions"]?[
            channelId.ToString(CultureInfo.InvariantCulture)]?[
            "permissions"];
        // 旧缓存没有频道权限时不用当前快照推断可见性。
        if ((permissions == null ||
                !Json.Bool(
                    permissions["VIEW_CHANNEL"],
                    false)) ||
            !_vm.Communities.Any(candidate =>
                candidate.Id == Json.Int(
                    channel["communityId"],
                    0) &&
                candidate.IsMember))
            return null;
        var name = Json.Str(channel["name"], "");
        return string.IsNullOrWhiteSpace(name)
            ? null
            : name;
    }

    private string MessageClipboardText(MessageItem message)
    {
        // Non-poll messages are flattened from the raw content with channel references resolved by
        // name; poll messages use their display text.
        if (!message.HasPoll)
            return MessageItem.PlainText(
                Json.Str(message.Data["content"], ""),
                MessageChannelReferenceName);
        return message.Text;
    }

    /// <summary>
    /// References the resolver cannot name become the localized "unknown channel" label in the
    /// composer HTML.
    /// </summary>
    private (string Html, ComposerMention[] Mentions) ImportComposer(
        string html) =>
        MessageMarkup.ToComposer(
            html,
            MessageChannelReferenceName,
            Localization.T("未知频道"));

    private void Reply_Click(object? sender, RoutedEventArgs e)
    {
        if (MessageFrom(sender) is { } message)
            SetReply(message);
    }

    /// <summary>
    /// The order matters: stale messages are rejected first, thread replies are handled by the
    /// thread composer, and forum messages open their discussion instead of setting a composer
    /// reply.
    /// </summary>
    private async void SetReply(MessageItem message)
    {
        if (!MessageEntryCurrent(message))
            return;
        if (TrySetThreadReply(message))
            return;
        if (_vm.Channels.Any(c =>
                c.Id == Json.Int(
                    message.Data["channelId"],
                    0) &&
                c.IsForum))
        {
            await Safe(
                Localization.T("打开讨论串"),
                () =>
                ShowThreadAsync(message));
            return;
        }
        // 切换到不同消息时重置回复提及选项。
        if (_replyId != message.Id)
        {
            _replyMention = true;
            _composerReplyMissing = false;
        }
        _replyId = message.Id;
        // The label combines the author and message text after a fixed prefix.
        _composerReplyLabel =
            Localization.T("回复 ") +
            message.Author + "：" + message.Text;
        RefreshReplyMentionVisibility();
        RefreshComposerAccess();
        // Storing the draft keeps the reply target with it.
        RememberComposerDraft();
        Composer.Focus();
    }

    private void CancelReply_Click(
        object? sender,
        RoutedEventArgs e)
    {
        // Focus returns to the composer only when it can accept it.
        CancelComposerContext();
        if (Composer.IsVisible &&
            Composer.IsEnabled)
            Composer.Focus();
    }

    /// <summary>
    /// The predicate passed to the jump is evaluated again after the session check, since the
    /// message may have left the list or lost its reply target while awaiting.
    /// </summary>
    private async void ReplyTarget_Click(
        object? sender,
        RoutedEventArgs e)
    {
        if (MessageFrom(sender) is { } message &&
            message.CanJumpToReply &&
            MessageEntryCurrent(message))
            await Safe(
                Localization.T("跳转到消息"),
                () => JumpToMessageAsync(
                    Json.Int(
                        message.Data["channelId"],
                        0),
                    Json.Int(
                        message.Data["replyToMessageId"],
                        0),
                    () => message.CanJumpToReply &&
                        MessageEntryCurrent(message)));
    }

    /// <summary>
    /// The clicked element anchors the menu; a sender with no message does nothing.
    /// </summary>
    private void MessageMore_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element &&
            MessageFrom(sender) is { } message)
            ShowMessageMenu(element, message);
    }
}
