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
}
