// Left out of the build (see the README): MainWindow members from MainWindow.InviteRevocation.cs that nothing calls and that
// need more than small mends (names no file holds). Kept here unchanged so that no line of the first commit is lost.

namespace Cydario.Desktop;

public partial class MainWindow
{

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
