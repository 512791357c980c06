// Left out of the build (see the README): MainWindow members from MainWindow.FriendsPage.cs that nothing calls and that
// need more than small mends (names no file holds). Kept here unchanged so that no line of the first commit is lost.

namespace Cydario.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// `view` drives the dialog. 0 is searching, 1 is opening, 2 is a failed open, 3 is a user
    /// missing after a refresh, 4 is an open without an entry, and 5 is a terminal entry. Every
    /// render and every post-await step compares the captured modal version, account generation and
    /// server against the live ones.
    /// </summary>
    void ShowNewDirectMessage(DirectConversationApi? api = null)
    {
        api ??= DirectConversations();
        var panel = OpenModal(T("新建私信"), 460, false);
        var context = CaptureSurfaceContext();
        var account = _cloudAccountGeneration;
        var server = _settings.Server;
        var modal = _modalOpenVersion;
        var retired = false;
        var view = 0;
        SocialPerson? owner = null;
        var input = UiKit.Input(panel, T("搜索用户"), "", 100, false);
        var list = new ListBox { MaxHeight = 320, DisplayMemberPath = "Name" };
        panel.Children.Add(list);
        var empty = UiKit.Text(T("没有匹配的用户。"), 13, "#F2F3F5", false);
        panel.Children.Add(empty);
        Button? launch = null;

        void Render()
        {
            // If any captured identity no longer matches, the dialog is retired for good instead
            // of showing another account's data.
            var current = modal == _modalOpenVersion && account == _cloudAccountGeneration && server.Equals(_settings.Server);
            // A stale surface context or a different voice session skips the render silently and
            // leaves the dialog unretired.
            if (retired || context.Invalidated || !ReferenceEquals(context.Session?.Voice, _voice) || !context.IsCurrent()) return;
            if (!current)
            {
                // Retirement is one-way. Every later Render returns at the first guard.
                retired = true;
                input.IsEnabled = false;
                list.IsEnabled = false;
                if (launch is not null) launch.IsEnabled = false;
                empty.Text = T("登录账号已更改，请关闭后重试。");
                return;
            }
            if (view == 0)
            {
                input.IsEnabled = list.IsEnabled = true;
                if (launch is not null) launch.IsEnabled = false;
                var query = input.Text.Trim();
                var keyword = query.ToLowerInvariant();
                // Only friends and blocked users are offered. The name is lowercased to match the
                // keyword, and the "#id" string has only digits, so lowercasing the keyword does
                // not affect it.
                var rows = _relationships.Where(p => p.Value is "friend" or "blocked").Select(p => SocialUser(p.Key, p.Value))
                    .Where(r => query.Length == 0 || r.Name.ToLowerInvariant().Contains(keyword) || ("#" + r.UserId).Contains(keyword))
                    .OrderBy(r => r.Name).ToArray();
                list.ItemsSource = rows;
                empty.Text = rows.Length == 0 ? T("没有匹配的用户。") : "";
                return;
            }
            // Outside the search view, input and list stay usable only while opening. Views 2 and
            // 4 show the target as the single list row.
            input.IsEnabled = list.IsEnabled = view == 1;
            if (launch is not null) launch.IsEnabled = view is 1 or 3;
            list.ItemsSource = view is 2 or 4 ? new[] { owner } : null;
            empty.Text = view switch { 1 => T("正在打开私信…"), 2 => SocialDisplayName(owner, T("在线用户")), _ => T("发送尚未确认，稍后会自动核对。") };
        }

        async Task LaunchSelectedAsync()
        {
            // Without a selected person, the click does nothing and the view stays 0.
            var target = list.SelectedItem as SocialPerson;
            if (target is null) return;
            // The opening state is shown before the first await, so the user sees progress while
            // `dm.open` runs.
            view = 1; Render();
            SocialPersonEntry? entry = null;
            try
            {
                var conversation = await MutateDirectAsync(api, "dm.open", new { userId = target.UserId });
                // The entry is stamped with the current UTC time and expires
                // RestEnvelopeExpirySeconds later, for example 30 seconds later if the constant is
                // 30.
                entry = await api.UpsertFromOpenAsync(account, _settings.Server, _ownId, DateTime.UtcNow, DateTime.UtcNow.AddSeconds(RestEnvelopeExpirySeconds), _sentToken, conversation);
                // Re-checked after both awaits. If the modal was closed or the account or server
                // changed meanwhile, the result is dropped without touching the UI.
                if (context.Invalidated || modal != _modalOpenVersion || account != _cloudAccountGeneration || !_settings.Server.Equals(server)) return;
                // A null entry means the open is not confirmed, so view 4 keeps the target listed.
                if (entry is null) { view = 4; owner = target; Render(); return; }
                // If the surface context is no longer valid, only a terminal entry still updates
                // the dialog and requests the receipt. A non-terminal entry is ignored.
                if (!context.IsValid)
                {
                    if (entry.Terminal) { view = 5; owner = target; Render(); EnsureDirectOwnerReceiptAsync(entry); }
                    return;
                }
                if (entry.Terminal) { view = 5; owner = target; Render(); EnsureDirectOwnerReceiptAsync(entry); return; }
                // On success the modal is closed before navigating, so the channel view opens with
                // the new entry already applied.
                RenderAndEnsureReceipt(entry);
                CloseModal();
                await ShowChannelAsync(0, entry.ChannelId, $"user-{target.UserId}", false, false, null, entry, null, 0, true);
            }
            catch (KeyNotFoundException)
            {
                await RefreshSocialAsync();
                if (context.Invalidated || modal != _modalOpenVersion || account != _cloudAccountGeneration || !_settings.Server.Equals(server)) return;
                view = 3; owner = target; Render();
            }
            catch
            {
                if (context.Invalidated || modal != _modalOpenVersion || account != _cloudAccountGeneration || !_settings.Server.Equals(server)) return;
                view = 2; owner = target; Render();
            }
        }
        input.TextChanged += (_, _) => Render();
        list.SelectionChanged += (_, _) => Render();
        // `launch` is created after Render is defined, which is why Render tolerates a null
        // button.
        launch = new Button { Content = T("打开私信"), Style = (Style)FindResource("PrimaryButton"), Padding = new Thickness(14, 8, 14, 8) };
        UiKit.Actions.Add(launch, LaunchSelectedAsync);
        // Errors are surfaced only while deferred callbacks are still allowed, the same modal is
        // open and the dialog has not been retired.
        launch.Click += async (_, _) => { try { await LaunchSelectedAsync(); } catch (Exception ex) { if (AllowDeferredOwnerCallback(context, account, server) && _modalOpenVersion == modal && !retired) await UiError(ex); } };
        var bottom = new StackPanel { Margin = new Thickness(24, 12, 24, 20) };
        bottom.Children.Add(launch);
        SetModalFooter(bottom);
        Render();
    }
    /// <summary>
    /// The key combines owner, token, connection, generation, server, user and action. A second
    /// identical request while the first is in flight returns immediately, and `finally` always
    /// frees the key.
    /// </summary>
    async Task ChangeSocialAsync(int id, string action, Func<string, int, Task>? mutate = null, Func<Task>? refresh = null)
    {
        var connection = _server;
        var ownerAtStart = _ownId;
        var context = CaptureSurfaceContext();
        var generation = _cloudAccountGeneration;
        var server = _settings.Server;
        var key = new SocialMutationKey(ownerAtStart, _token, connection, generation, server, id, action);
        if (!_socialPending.Add(key)) return;
        bool Current() => AllowDeferredOwnerCallback(context, generation, server);
        try
        {
            // A custom `mutate` receives the full action name and the id. The default path refuses
            // to run without a live connection.
            if (mutate is not null) await mutate("relationships." + action, id);
            else if (connection?.Connected != true) throw new InvalidOperationException(T("尚未连接服务器。"));
            else await connection.MutateAsync("relationships." + action, new { userId = id });
            // If the context changed during the mutation, the refresh is skipped so another
            // session's list is not reloaded.
            if (!Current()) return;
            if (refresh is not null) await refresh();
            else await RefreshSocialAsync();
        }
        catch (Exception) when (!Current()) { }
        finally { _socialPending.Remove(key); }
    }
    /// <summary>
    /// Groups get a separate two-item menu. The menu is opened at `target` and returned to the
    /// caller.
    /// </summary>
    ContextMenu ShowSocialMenu(FrameworkElement target, SocialPerson person, DirectConversationApi? api = null)
    {
        api ??= DirectConversations();
        // The currency check is captured when the menu opens and evaluated on each click, so
        // actions from a stale menu are ignored.
        var current = DirectEntryCurrent();
        if (person.Relation == "group")
        {
            var group = new ContextMenu();
            AddMenu(group, T("群组成员"), () => ShowGroupMembers(person));
            AddMenu(group, T("离开群组"), () => { if (current()) _ = Safe(() => LeaveGroupAsync(person, api)); });
            group.PlacementTarget = target;
            group.IsOpen = true;
            return group;
        }
        var menu = new ContextMenu();
        AddMenu(menu, T("个人资料"), () => ShowProfile(person.UserId));
        if (!person.Blocked) AddMenu(menu, T("发送消息"), () => { if (current()) _ = Safe(() => OpenSocialDmAsync(person.UserId)); });
        AddRelationshipMenu(menu, person.UserId);
        // The close item appears only when the person has an open channel, meaning ChannelId is
        // greater than 0.
        if (person.ChannelId > 0) AddMenu(menu, T("关闭私信"), () => { if (current()) _ = Safe(() => CloseDirectConversationAsync(person, api)); });
        AddMenu(menu, T("复制 Cydario ID"), () => Clipboard.SetText(person.UserId.ToString(CultureInfo.InvariantCulture)));
        menu.PlacementTarget = target;
        menu.IsOpen = true;
        return menu;
    }
    /// <summary>
    /// No items are added for yourself or while the social service is unavailable. An unknown user
    /// maps to "" and falls through to the request item.
    /// </summary>
    void AddRelationshipMenu(ContextMenu menu, int id, Func<bool>? originalCurrent = null, Func<int, string, Task>? change = null)
    {
        if (id == _ownId || !_socialAvailable) return;
        var relation = _relationships.GetValueOrDefault(id, "");
        var context = CaptureSurfaceContext();
        var generation = _cloudAccountGeneration;
        var server = _settings.Server;

        // A missing `originalCurrent` counts as current. Only an explicit false blocks the action.
        bool Current() => originalCurrent?.Invoke() != false && AllowDeferredOwnerCallback(context, generation, server);
        Task Apply(string action) => change is not null ? change(id, action) : ChangeSocialAsync(id, action);
        void Run(string action) { if (Current()) _ = Safe(() => Apply(action)); }

        switch (relation)
        {
            case "friend":
                AddMenu(menu, T("删除好友"), () => Run("remove"));
                break;
            case "incoming":
                AddMenu(menu, T("接受好友申请"), () => Run("accept"));
                AddMenu(menu, T("忽略好友申请"), () => Run("decline"));
                break;
            case "outgoing":
                AddMenu(menu, T("取消好友申请"), () => Run("cancel"));
                break;
            case "blocked":
                AddMenu(menu, T("解除屏蔽"), () => Run("unblock"));
                // Blocked users get only the unblock item, and returning here skips the block item
                // below.
                return;
            default:
                AddMenu(menu, T("添加好友"), () => Run("request"));
                break;
        }
        // Blocking always goes through confirmation. Currency is checked when the item is clicked
        // and again when the confirmation is accepted.
        AddMenu(menu, T("屏蔽"), () => { if (Current()) ConfirmUserBlock(id, relation == "friend", () => Current() ? Apply("block") : Task.CompletedTask); });
    }
}
