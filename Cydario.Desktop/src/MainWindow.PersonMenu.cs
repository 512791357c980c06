/*
 * Builds the right-click menu for a person and runs the searchable picker that starts a direct
 * conversation. Each menu action, and the social items added by AddSocialItems, first rechecks a
 * freshness predicate and runs its work through Safe. The picker captures the session, account
 * generation, server and modal version when it is bound, and retires itself once any of them
 * changes. A view counter and an owner token keep a stale or repeated launch from closing the
 * modal or showing errors.
 */
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using Cydario.Core;

namespace Cydario.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// The caller's current predicate is rechecked inside each async handler, because the menu can
    /// be opened long after it was built.
    /// </summary>
    void OpenPersonContextMenu(Button button, SocialPerson person, Func<bool> current, DirectConversationApi? api = null)
    {
        var menu = new ContextMenu();
        async void Groups()
        {
            // Groups and Home differ only in the flag passed to OpenGroupManagementEntryAsync
            // (true or false), and both also require GroupEntryTarget to accept the channel.
            if (!current() || !GroupEntryTarget(person.ChannelId))
                return;
            await Safe(Localization.T("打开群聊设置"), () => OpenGroupManagementEntryAsync(person.ChannelId, true));
        }
        async void Home()
        {
            if (!current() || !GroupEntryTarget(person.ChannelId))
                return;
            await Safe(Localization.T("打开群聊设置"), () => OpenGroupManagementEntryAsync(person.ChannelId, false));
        }
        void Profile() => ShowProfile(person.UserId);
        async void Chat()
        {
            if (!current())
                return;
            await Safe(() => OpenDirectConversationAsync(person.UserId, current, api), false, null);
        }
        async void Remove()
        {
            if (!current())
                return;
            await Safe(() => CloseDirectConversationAsync(person, current, api), false, null);
        }
        // A ChannelId of zero or less means there is no channel, so the item that uses Home is
        // left out.
        if (person.ChannelId > 0)
            menu.Items.Add(new MenuItem { Header = Localization.T("回到群聊"), Command = CommandOf(Home, true) });
        menu.Items.Add(new MenuItem { Header = Localization.T("与此人发起会话"), Command = CommandOf(Chat, true) });
        // This item appears only for someone other than yourself who belongs to a channel and is
        // present in _users.
        if (person.UserId != _ownId && person.ChannelId > 0 && _users.ContainsKey(person.UserId))
            menu.Items.Add(new MenuItem { Header = Localization.T("与此人发起内部会话"), Command = CommandOf(Groups, true) });
        menu.Items.Add(new MenuItem { Header = Localization.T("查看此人资料"), Command = CommandOf(Profile, true) });
        // Copy ID is enabled only once _ownId is zero or more.
        menu.Items.Add(new MenuItem { Header = Localization.T("复制 ID"), Command = CommandOf(() => CopyPlainText(person.UserId.ToString(), null), _ownId >= 0) });
        AddSocialItems(menu, person, current);
        // Remove is disabled for friends, and the command's own flag matches that state.
        menu.Items.Add(new MenuItem { Header = UiText("移除"), Command = CommandOf(Remove, !person.Friend), IsEnabled = !person.Friend });
        ContextMenuService.SetContextMenu(button, menu);
    }

    /// <summary>
    /// The session, account generation, server and this person's relationship string are captured
    /// when the menu is built. Live then fails as soon as any of them changes, for example after a
    /// friend request is accepted elsewhere.
    /// </summary>
    void AddSocialItems(ContextMenu menu, SocialPerson person, Func<bool>? originalCurrent = null, Func<int, string, Task>? change = null)
    {
        var context = SurfaceSnapshot();
        var generation = _cloudAccountGeneration;
        var server = _settings.Server;
        var id = person.UserId;
        var relation = _relationships.GetValueOrDefault(id, "");
        bool Live() => _socialAvailable && context.SameSession(this) && generation == _cloudAccountGeneration &&
            server == _settings.Server && _relationships.GetValueOrDefault(id, "") == relation;
        bool Current() => Live() && (originalCurrent?.Invoke() ?? true);
        // When a change callback is supplied, it replaces ChangeSocialAsync for every action.
        Task Change(string action) => change is null ? ChangeSocialAsync(id, action, null, null) : change(id, action);
        Task Run(string action) => !Current() ? Task.CompletedTask : Safe(() => Change(action), false, null);
        void RemoveFriend()
        {
            // The confirmation callback rechecks only Live, not the caller's predicate, before
            // removing.
            if (Current())
                ConfirmAction(Localization.T("删除好友"), Localization.F("确定将 {0} 从好友列表中移除？", UserName(id)),
                    () => Live() ? Change("remove") : Task.CompletedTask, false, false, false);
        }
        menu.Items.Add(new MenuItem { Header = person.Friend ? Localization.T("删除好友") : Localization.T("添加好友"), Command = person.Friend ? CommandOf(RemoveFriend, _socialAvailable && person.UserId != _ownId) : CommandOf(() => Run("add"), _socialAvailable && person.UserId != _ownId) });
        if (person.RequestId > 0 && person.Incoming)
        {
            menu.Items.Add(new MenuItem { Header = Localization.T("同意"), Command = CommandOf(() => Run("accept"), _socialAvailable) });
            menu.Items.Add(new MenuItem { Header = Localization.T("拒绝"), Command = CommandOf(() => Run("decline"), _socialAvailable) });
        }
        if (person.RequestId > 0 && person.Outgoing)
            menu.Items.Add(new MenuItem { Header = Localization.T("撤回"), Command = CommandOf(() => Run("cancel"), _socialAvailable) });
        menu.Items.Add(new MenuItem { Header = person.Favorite ? Localization.T("取消收藏") : Localization.T("收藏"), Command = CommandOf(() => Run("favorite"), _socialAvailable) });
        menu.Items.Add(new MenuItem { Header = person.Blocked ? Localization.T("取消屏蔽") : Localization.T("私信屏蔽"), Command = CommandOf(() => Run("block"), _socialAvailable && person.UserId != _ownId) });
    }

    void BindDirectConversationPicker(StackPanel panel, ListBox list, Button? launch, TextBox input, TextBlock empty, DirectConversationApi api)
    {
        var context = SurfaceSnapshot();
        var account = _cloudAccountGeneration;
        var server = _settings.Server;
        var modal = _modalOpenVersion;
        // Once Live sees a mismatch, retired stays true, so the picker stays dead even if the
        // values later match again.
        var retired = false;
        // While a launch is running, owner holds its token, which disables the launch button and
        // blocks a second launch.
        object? owner = null;
        var view = 0;
        bool Live()
        {
            if (!context.ModalCurrent(this) || account != _cloudAccountGeneration || server != _settings.Server || modal != _modalOpenVersion)
                retired = true;
            return !retired;
        }
        void ClearErrors()
        {
            // Only error blocks tagged by the form are removed; other text in the panel stays.
            foreach (var error in panel.Children.OfType<TextBlock>().Where(t => Equals(t.Tag, "cydario-form-error")).ToArray())
                panel.Children.Remove(error);
        }
        bool CanLaunch() =>
            list.SelectedItem is SocialPerson row && row.UserId != _ownId && _users.ContainsKey(row.UserId) && !IsBlocked(row.UserId);
        void UpdateLaunch()
        {
            if (launch is not null)
                launch.IsEnabled = Live() && CanLaunch() && owner is null;
        }
        void Refresh()
        {
            if (!Live())
                return;
            // Bumping view makes any launch still in flight stale, so its result is ignored.
            view++;
            owner = null;
            ClearErrors();
            var query = input.Text.Trim();
            list.ItemsSource = _users.Keys
                .Where(id => id != _ownId && !IsBlocked(id))
                .Select(id => SocialUser(id, _relationships.GetValueOrDefault(id, ""), 0, 0))
                .Where(r => r.Name.Contains(query, StringComparison.OrdinalIgnoreCase) || ("#" + r.UserId).Contains(query))
                .OrderByDescending(r => r.Friend)
                .ThenBy(r => r.Name)
                .ToArray();
            empty.Visibility = list.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            UpdateLaunch();
        }
        async Task Launch()
        {
            if (!Live() || owner is not null)
                return;
            ClearErrors();
            if (!CanLaunch())
            {
                Refresh();
                return;
            }
            var row = (SocialPerson)list.SelectedItem;
            // requestView and row pin the launch to this selection, and Current checks the
            // selection against them after the await.
            var requestView = view;
            var token = new object();
            owner = token;
            UpdateLaunch();
            bool Current() =>
                Live() && requestView == view && list.SelectedItem is SocialPerson selected &&
                selected.UserId == row.UserId && !IsBlocked(row.UserId) && _users.ContainsKey(row.UserId);
            try
            {
                try
                {
                    // The modal closes only when Open reports success and the selection is still
                    // current.
                    if (await api.Open(new MemberItem(row.UserId, UserName(row.UserId), "", "", false), Current) && Current())
                        CloseModal();
                }
                catch (Exception ex)
                {
                    if (Current())
                        UiKit.ShowError(panel, ex, null);
                }
            }
            finally
            {
                // A selection change can clear owner, and a newer launch can set its own token, so
                // only the token's own launch releases it.
                if (owner == token)
                {
                    owner = null;
                    if (Live())
                        UpdateLaunch();
                }
            }
        }
        input.TextChanged += (_, _) => Refresh();
        list.SelectionChanged += (_, _) =>
        {
            // Changing the selection also cancels any pending launch and re-evaluates the button.
            view++;
            owner = null;
            ClearErrors();
            UpdateLaunch();
        };
        if (launch is not null)
            launch.Click += async (_, _) => await Launch();
        // The initial Refresh fills the list before any typing happens.
        Refresh();
    }
}
