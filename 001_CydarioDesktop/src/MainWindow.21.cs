/*
 * Handles revoking invitations and builds the member moderation actions shown in the drawer. A
 * revoke is guarded, locks the list, calls either the list's own `Revoke` delegate or the
 * "invites.delete" mutation, removes the row and reloads. `MemberManagementActions` returns
 * closures that share one `pending` flag, so only one operation runs at a time. Before starting,
 * each closure checks that the drawer is current, that the MANAGE_USERS permission is held and
 * that the user is still known. After awaiting, each closure checks that the drawer is current
 * before it touches the panel or status text.
 */
using System.Text.Json.Nodes;
using System.Windows;
using Cydario.Core;
using static Cydario.Core.Localization;
using WpfPanel = System.Windows.Controls.Panel;
using WpfStackPanel = System.Windows.Controls.StackPanel;
using WpfTextBlock = System.Windows.Controls.TextBlock;
using WpfTextBox = System.Windows.Controls.TextBox;
#pragma warning disable CS0067, CS0169, CS0219, CS0414, CS0649, CS1998, CS8618

namespace Cydario.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// `Current` gates starting a revoke, and `Alive` gates UI updates after an await. Their
    /// defaults return false, so a list that is not configured refuses everything.
    /// </summary>
    sealed class InvitationListState
    {
        public bool MutationBusy;
        public bool Loading;
        public WpfPanel Rows;
        public Func<int, Task>? Revoke;
        public SurfaceContext Context;
        public Func<bool> Current = () => false;
        public Func<bool> Alive = () => false;
        public Func<Task> ReloadAsync = () => Task.CompletedTask;
    }

    async Task RevokeInvitationAsync(InvitationListState list, JsonNode invite, FrameworkElement row)
    {
        // `IsAncestorOf` makes sure the row still belongs to this `Rows` panel, so a row from a
        // rebuilt list is ignored.
        if (!list.Current() || list.MutationBusy || list.Loading || !list.Rows.IsAncestorOf(row)) return;
        list.MutationBusy = true;
        list.Rows.IsEnabled = false;
        try
        {
            if (list.Revoke is not null)
                await list.Revoke(Json.Int(invite["id"], 0));
            else
                await list.Context.Connection.MutateAsync("invites.delete", new { inviteId = Json.Int(invite["id"], 0) });
            // If the list is gone, this returns early. `finally` still clears `MutationBusy` but
            // leaves `Rows` disabled.
            if (!list.Alive()) return;
            // The row's parent container is removed, not the row itself.
            if (row.Parent is FrameworkElement container) list.Rows.Children.Remove(container);
            await list.ReloadAsync();
            if (list.Alive()) Notice(T("邀请已撤销。"), NoticeKind.Success);
        }
        finally
        {
            list.MutationBusy = false;
            if (list.Alive()) list.Rows.IsEnabled = true;
        }
    }

    (Func<Task> Disconnect, Func<Task> ToggleBan, Func<int, string, IEnumerable<JsonNode?>, Func<Task>> RoleAction) MemberManagementActions(
        SurfaceContext context, int userId, bool banned, WpfStackPanel panel, WpfTextBlock operationStatus, WpfTextBox reason)
    {
        // This flag is shared by every returned closure, so a second operation is refused while
        // one runs.
        bool pending = false;

        bool Current() => context.DrawerCurrent(this) && Can("MANAGE_USERS") && _users.ContainsKey(userId);

        async Task RunAsync(string operation, Func<Task> action)
        {
            if (pending || !Current()) return;
            pending = true;
            panel.IsEnabled = false;
            operationStatus.Text = F("正在提交「{0}」…", operation);
            try
            {
                await action();
                if (context.DrawerCurrent(this)) operationStatus.Text = "";
            }
            catch (Exception ex)
            {
                if (!context.DrawerCurrent(this)) return;
                operationStatus.Text = UserError.ForAction(operation, ex);
                // An error is rethrown only when `_confirmationSurface` has a value. Otherwise it
                // is swallowed after being shown. It is also swallowed silently when the drawer is
                // no longer current.
                if (_confirmationSurface.Value is not null) throw;
            }
            finally
            {
                pending = false;
                if (context.DrawerCurrent(this)) panel.IsEnabled = true;
            }
        }

        Task Disconnect()
        {
            if (!Current() || pending) return Task.CompletedTask;
            // The reason is read now, so edits after confirmation opens are not sent. `Disconnect`
            // goes through `ConfirmAction` rather than `RunAsync`, so it never sets `pending`.
            string submittedReason = reason.Text;
            ConfirmAction(T("断开连接"), UserName(userId), () => DisconnectMemberAsync(context, userId, submittedReason), true, true, false);
            return Task.CompletedTask;
        }

        async Task Unban()
        {
            await context.Connection.MutateAsync("users.unban", new { userId });
            if (Current()) CloseDrawer();
        }

        async Task ToggleBan()
        {
            if (!Current() || pending) return;
            // If the stored ban state differs from the state the drawer was built with, the view
            // is redrawn instead of acting on stale state.
            if (Json.Bool(_users[userId]["banned"], false) != banned)
            {
                ShowMemberManagement(userId);
                return;
            }
            if (banned)
            {
                await RunAsync(T("解除封禁"), Unban);
                return;
            }
            string submittedReason = reason.Text;
            ConfirmAction(T("封禁成员"), UserName(userId) + T(" 将无法登录整个 Cydario 平台。"),
                () => BanMemberAsync(context, userId, submittedReason), true, true, false);
        }

        Func<Task> RoleAction(int roleId, string roleAction, IEnumerable<JsonNode?> memberRoles)
        {
            // `assigned` is computed when `RoleAction` is called, not when the returned action
            // runs. `ToggleMemberRoleAsync` receives that earlier value.
            bool assigned = memberRoles.Any(id => Json.Int(id, 0) == roleId);
            return () => RunAsync(roleAction, () => ToggleMemberRoleAsync(context, userId, roleId, assigned));
        }

        return (Disconnect, ToggleBan, RoleAction);
    }
}
