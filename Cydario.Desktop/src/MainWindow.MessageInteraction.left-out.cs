// Left out of the build (see the README): copies of MainWindow members from MainWindow.MessageInteraction.cs
// that another file builds. Kept here unchanged so that no line of the first commit is lost.

namespace Cydario.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Opens the pinned drawer and keeps its state in closure locals: the pin map, pending unpins,
    /// the busy, denied and suspended flags, and a load generation. A custom query can replace the
    /// server listing, and a navigate callback can replace the default jump action.
    /// </summary>
    private async Task ShowPinnedAsync(Func<Task<JsonNode>>? query = null,
        Func<int, int, Task>? navigate = null)
    {
        // Without a server, a custom query must be supplied, and a channel must be open either
        // way.
        if ((_server is null && query is null) || _channelId == 0) return;
        // The connection and channel are captured so later loads keep targeting the channel the
        // drawer was opened for.
        var connection = _server; var account = _ownId; var channel = _channelId;
        var panel = OpenDrawer(T("置顶消息"), "pinned")!;
        // The drawer generation and the session check let every async step detect that this drawer
        // was closed or replaced.
        var generation = _drawerGeneration;
        var session = CaptureSurfaceContext();
        // The drawer's ScrollViewer, held in backButton, is detached and re-parented under a
        // DockPanel so the status bar stays fixed above the scrolling list. Content is cleared
        // first because an element can have only one logical parent.
        var backButton = (ScrollViewer)DrawerContent.Content;
        DrawerContent.Content = null;
        var container = new DockPanel();
        var statusBar = new DockPanel { Margin = new(20, 12, 20, 0) };
        DockPanel.SetDock(statusBar, Dock.Top);
        container.Children.Add(statusBar);
        var actions = new StackPanel();
        DockPanel.SetDock(actions, Dock.Right);
        statusBar.Children.Add(actions);
        var status = UiKit.Text("", 13, "#F2F3F5");
        status.VerticalAlignment = VerticalAlignment.Center;
        status.Margin = new(0, 0, 8, 0);
        // The polite live setting lets screen readers announce count and progress changes to the
        // status text.
        System.Windows.Automation.AutomationProperties.SetLiveSetting(
            status, System.Windows.Automation.AutomationLiveSetting.Polite);
        statusBar.Children.Add(status);
        container.Children.Add(backButton);
        DrawerContent.Content = container;
        var rows = new StackPanel(); panel.Children.Add(rows);
        var pins = new Dictionary<int, JsonNode>();
        var pendingUnpins = new HashSet<int>(); var busy = false; var denied = false;
        var suspended = false;
        var loadGeneration = 0;
        var refresh = new Button { Content = T("刷新"), Margin = new(0, 10, 0, 0) };
        // A message change in this channel triggers a reload, unless loading is suspended or a
        // load or mutation is in progress.
        Action<int, int, JsonNode?> messagesChanged = (_, changedChannel, _) =>
        {
            if (changedChannel == channel && !suspended && !busy) _ = LoadAsync();
        };
        _messageChanges.Changed += messagesChanged;
        var server = _settings.Server;
        // When called with a replacement connection, this clears the list, disables refresh, bumps
        // loadGeneration so in-flight loads are dropped, and returns a resume callback. Resume
        // reloads only if the same connection comes back and this drawer is still open. If the
        // drawer's connection is not the settings server, both steps do nothing.
        Func<ServerConnection, Func<ServerConnection, Task>> suspend = replacement =>
        {
            if (!ReferenceEquals(connection, server))
                return _ => Task.CompletedTask;
            suspended = true; loadGeneration++; busy = true; refresh.IsEnabled = false;
            rows.Children.Clear();
            return async resumed =>
            {
                suspended = false;
                if (!ReferenceEquals(resumed, connection) || !panel.IsVisible
                    || _drawerGeneration != generation || !session()) return;
                busy = false; refresh.IsEnabled = true;
                await LoadAsync();
            };
        };
        _suspendPinnedDrawer = suspend;
        // Detaches the change handler and clears the window hooks only if they still point at this
        // drawer's delegates, so a newer drawer's hooks are left in place.
        void StopUpdates()
        {
            _messageChanges.Changed -= messagesChanged;
            if (ReferenceEquals(_suspendPinnedDrawer, suspend)) _suspendPinnedDrawer = null;
            if (_stopPinnedUpdates == (Action)StopUpdates)
                _stopPinnedUpdates = null;
        }
        _stopPinnedUpdates = StopUpdates;
        refresh.Click += async (_, _) => await LoadAsync();
        actions.Children.Add(refresh);
        async Task LoadAsync()
        {
            // Every call takes a new generation before the suspended check, so even a skipped call
            // invalidates older loads still waiting for results.
            var requestGeneration = ++loadGeneration;
            if (suspended) return;
            // Closing is true once the panel is hidden, the drawer generation has moved on, or the
            // captured session no longer holds.
            bool closing() => !panel.IsVisible || _drawerGeneration != generation || !session();
            try
            {
                // Runs one mutation at a time and reloads afterwards; the busy flag is released by
                // the finally block of that reload.
                async Task MutateAsync(string action, Func<Task> mutate)
                {
                    if (busy) return;
                    busy = true; refresh.IsEnabled = false;
                    status.Text = action + "...";
                    var result = Safe(mutate, false);
                    // Polls every 100 ms for up to 30 seconds. On timeout, the status says the
                    // outcome is unconfirmed and the controls are released while the mutation task
                    // is left running.
                    var deadline = Environment.TickCount64 + 30000;
                    while (!result.IsCompleted)
                    {
                        if (Environment.TickCount64 >= deadline)
                        {
                            status.Text = action + T("尚未确认。可能仍在完成，请重新打开后查看真实状态。");
                            busy = false; refresh.IsEnabled = !denied;
                            return;
                        }
                        await Task.WhenAny(result, Task.Delay(100));
                    }
                    await result;
                    if (closing()) return;
                    status.Text = action + T("已完成。");
                    await LoadAsync();
                }
                // The HashSet add rejects an id already being unpinned, so a second request for
                // the same pin returns at once. The id is removed when the request ends, whatever
                // the outcome.
                Task UnpinAsync(int pinId) => pendingUnpins.Add(pinId)
                    ? MutateAsync(T("正在取消置顶"), async () =>
                    {
                        try { await connection!.UnpinMessageAsync(channel, pinId); }
                        finally { pendingUnpins.Remove(pinId); }
                    })
                    : Task.CompletedTask;
                JsonNode root;
                try
                {
                    var pinnedQuery = query ?? (() => connection!.ListPinnedMessagesAsync(channel));
                    root = await pinnedQuery();
                }
                catch
                {
                    // A failed query is swallowed when the drawer is closing or a newer load has
                    // started; otherwise it reaches the catch blocks below.
                    if (closing() || requestGeneration != loadGeneration) return;
                    throw;
                }
                // The same check after success stops a stale response from overwriting a newer
                // list.
                if (closing() || requestGeneration != loadGeneration) return;
                denied = false;
                pins.Clear();
                // Pins are keyed by id, so for a duplicate id the last entry wins.
                foreach (var item in Json.Arr(root["messages"]))
                    if (item is not null) pins[Json.Int(item["id"])] = item;
                var isVoice = _vm.Channels.FirstOrDefault(c => c.Id == channel) is { IsVoice: true };
                // Forum wording is used when the response reports channel type 15 or the local
                // channel is marked IsForum.
                var isForum = root["channel"]?["type"]?.GetValue<int>() == 15
                    || _vm.Channels.FirstOrDefault(c => c.Id == channel) is { IsForum: true };
                // Voice channels also show the pinReferences count against pinLimit.
                status.Text = (isForum ? (T("共 {0} 条内容", pins.Count)) : (T("共 {0} 条消息", pins.Count))) + (isVoice ? (T("；陈旧引用上限 {0}/{1}", Json.Int(root["pinReferences"]), Json.Int(root["pinLimit"]))) : "");
                // Unpinning is never offered in voice channels; otherwise it needs write access
                // and PIN_MESSAGES. Rows get no unpin button when the callback is null.
                var canUnpin = !isVoice && CanWriteMessageActions(channel) && CanManageChannel(channel, "PIN_MESSAGES");
                Func<int, Task>? unpin = canUnpin ? UnpinAsync : null;
                rows.Children.Clear();
                foreach (var item in Json.Arr(root["messages"]))
                    if (item is not null) AddMessageResult(rows, item, channel, navigate, unpin);
            }
            catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Forbidden)
            { denied = true; status.Text = T("无权读取"); rows.Children.Clear(); rows.Children.Add(new TextBlock { Text = T("登录后可以读取频道置顶列表。"), Foreground = BrushFrom("#B5BAC1"), TextWrapping = System.Windows.TextWrapping.Wrap }); }
            catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized)
            { denied = true; status.Text = T("会话无效"); rows.Children.Clear(); rows.Children.Add(new TextBlock { Text = T("会话无效，请重新登录。"), Foreground = BrushFrom("#B5BAC1"), TextWrapping = System.Windows.TextWrapping.Wrap }); }
            catch (Exception ex)
            { status.Text = "读取失败。"; UiKit.Label(rows, RecoverableReadFailure(T("置顶列表"), ex)); UiKit.AddRetryButton(rows, T("重试"), LoadAsync); }
            finally
            { if (!closing() && requestGeneration == loadGeneration) { busy = false; refresh.IsEnabled = !denied; } }
        }
        // Load errors are shown inside the drawer by LoadAsync's own handlers.
        await LoadAsync();
    }
}
