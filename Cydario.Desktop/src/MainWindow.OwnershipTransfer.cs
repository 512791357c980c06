/*
 * Drives three moderation surfaces inside the main window. The ban-or-kick dialog rechecks IsCurrent()
 * and the target's protection, then sends communities.ban or communities.kick through the injected
 * mutate delegate if one is given, or through the connection otherwise. The bans controller pages
 * through communities.getBans with a cursor and removes duplicate members by user id, and each
 * card can lift one ban. A request counter and Visible() drop replies that arrive after a newer
 * load or after the settings context changed. The transfer dialog tracks acknowledgement, pending
 * and retry state, and checks the community's ownerId to see whether ownership has moved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Cydario.Core;
using static Cydario.Core.Json;
using static Cydario.Core.Localization;

namespace Cydario.Desktop
{
    public partial class MainWindow
    {
        /// <summary>
        /// Only the owner of the current community can hand it to another of its members.
        /// </summary>
        private bool CanTransferCommunityTo(int userId) =>
            userId != _ownId && CurrentModerationCommunity is { } community && Json.Int(community["ownerId"]) == _ownId
            && _vm.Members.Any(member => member.Id == userId);

        /// <summary>
        /// Opens the transfer dialog for a member: confirm stays disabled until the acknowledgement
        /// is checked, and retry shows only when the refresh after a transfer failed.
        /// </summary>
        private void ShowCommunityOwnershipTransfer(int userId)
        {
            if (!CanTransferCommunityTo(userId)) return;
            var panel = OpenModal(T("转移服务器所有权"), 460);
            var dialog = new OwnershipTransferDialog { scope = CaptureSurfaceContext(), app = this, userId = userId, panel = panel };
            panel.Children.Add(UiKit.Text(_vm.Members.FirstOrDefault(member => member.Id == userId)?.Name ?? "", 16, "#F2F3F5", true));
            dialog.acknowledged = new CheckBox { Content = T("我了解转移后将失去此服务器的所有权。"), Margin = new Thickness(0, 12, 0, 0) };
            dialog.acknowledged.Checked += dialog.OnAcknowledgedChecked;
            dialog.acknowledged.Unchecked += dialog.OnAcknowledgedUnchecked;
            panel.Children.Add(dialog.acknowledged);
            dialog.status = UiKit.Text("", 12, "#B5BAC1");
            panel.Children.Add(dialog.status);
            dialog.confirm = UiKit.Button(panel, T("转移服务器所有权"), dialog.Confirm, true);
            dialog.confirm.IsEnabled = false;
            dialog.retry = UiKit.Button(panel, T("重试"), dialog.RetryRefresh);
            dialog.retry.Visibility = Visibility.Collapsed;
            dialog.cancel = UiKit.Button(panel, T("取消"), dialog.CancelAsync);
        }

        private sealed partial class OwnershipTransferDialog
        {
            public SurfaceContext scope = null!;
            public MainWindow app = null!;
            public int userId;
            public bool pending;
            public bool transferred;
            public CheckBox acknowledged = null!;
            public TextBlock status = null!;
            public StackPanel panel = null!;
            public Func<int, int, int, Task>? transfer;
            public Button confirm = null!;
            public Button cancel = null!;
            public Button retry = null!;
            /// <summary>
            /// Replaces the default refresh; it receives Current so it can stop once the modal is
            /// stale.
            /// </summary>
            public Func<Func<bool>, Task<bool>>? refresh;

            internal bool Current() => scope.ModalCurrent(app);
            internal bool OwnedByTarget()
            {
                JsonNode? community = app.CurrentModerationCommunity;
                // A missing community counts as not owned by the target.
                if (community == null) return false;
                return Json.Int(community["ownerId"]) == userId;
            }
            internal bool Stale() => !Current();
            internal Task Confirm() => TransferOwnershipAsync(false);
            internal Task RetryRefresh() => TransferOwnershipAsync(true);
            internal Task CancelAsync()
            {
                // Closes only while nothing is pending and this dialog's modal is still the
                // window's modal host.
                if (!pending && ReferenceEquals(scope.Modal, app._modalHost)) app.CloseModal();
                return Task.CompletedTask;
            }
            internal async Task<bool> RefreshAsync()
            {
                if (refresh != null) return await refresh(Current);
                // If the target already owns the community, no refresh is needed.
                if (OwnedByTarget()) return true;
                // Example: counter 4 gives previous 5; if the refresh fails and the counter then
                // reads 6, one more refresh is attempted.
                long previous = app._structureRefreshRequest + 1;
                if (await app.RefreshStructureAsync(Current, null)) return true;
                if (!Current()) return false;
                // A refresh can fail and the new owner still show; that counts as success.
                if (OwnedByTarget()) return true;
                if (app._structureRefreshRequest > previous) return await app.RefreshStructureAsync(Current, null);
                return false;
            }
            internal void ShowRefreshFailed()
            {
                status.Text = T("服务器所有权已转移，但刷新失败。请重试刷新。");
                // Reveals the button that leads to RetryRefresh.
                retry.Visibility = Visibility.Visible;
            }
            /// <summary>
            /// Confirm stays enabled only while the acknowledgement box is checked.
            /// </summary>
            internal void OnAcknowledgedChecked(object sender, RoutedEventArgs e) => confirm.IsEnabled = true;
            internal void OnAcknowledgedUnchecked(object sender, RoutedEventArgs e) => confirm.IsEnabled = false;
            /// <summary>
            /// Runs in two phases. A call with refreshOnly false does the transfer. Once
            /// transferred is true, only a call with refreshOnly true gets past the first guard,
            /// and it retries just the refresh. For example, a second confirm click after success
            /// returns at once.
            /// </summary>
            internal async Task TransferOwnershipAsync(bool refreshOnly)
            {
                // The pending flag stops a second click from starting another call while one is
                // still awaiting.
                if (pending || !Current() || refreshOnly != transferred)
                {
                    return;
                }

                if (!transferred)
                {
                    if (acknowledged.IsChecked != true)
                    {
                        return;
                    }

                    // Permission is checked again at click time, because roles may have changed
                    // since the dialog opened.
                    if (!app.CanTransferCommunityTo(userId))
                    {
                        status.Text = Cydario.Core.Localization.T("服务器或成员管理权限已变化，请重新打开。");
                        return;
                    }
                }

                // The busy flags and the disabled panel are set before any await, and the finally
                // block undoes them on every path.
                pending = true;
                app._modalBusy = true;
                panel.IsEnabled = false;
                status.Text = "";

                try
                {
                    if (!transferred)
                    {
                        // A supplied transfer delegate replaces the direct connection call.
                        if (transfer != null)
                        {
                            await transfer(scope.CommunityId, userId, scope.AccountId);
                        }
                        else
                        {
                            if (scope.Connection?.Connected != true)
                            {
                                throw new InvalidOperationException(Cydario.Core.Localization.T("尚未连接服务器。"));
                            }

                            // Sends the current account as expectedOwnerId together with the new
                            // owner's id.
                            await scope.Connection.MutateAsync("communities.transferOwnership", new { communityId = scope.CommunityId, userId, expectedOwnerId = scope.AccountId }, default);
                        }

                        // If the dialog is no longer current after the await, the method returns
                        // before transferred is set.
                        if (!Current())
                        {
                            return;
                        }

                        // The flag is set only after the mutation has completed. The acknowledge
                        // and confirm controls are then hidden, so this dialog cannot send the
                        // transfer again.
                        transferred = true;
                        acknowledged.Visibility = confirm.Visibility = Visibility.Collapsed;
                        cancel.Content = Cydario.Core.Localization.T("关闭");
                    }

                    status.Text = Cydario.Core.Localization.T("服务器所有权已转移，正在刷新。");
                    bool refreshed = await RefreshAsync();
                    if (!Current())
                    {
                        return;
                    }

                    // When the refresh fails and the target does not yet show as owner,
                    // ShowRefreshFailed runs and the modal stays open.
                    if (!refreshed && !OwnedByTarget())
                    {
                        ShowRefreshFailed();
                        return;
                    }

                    // The busy flag is cleared before CloseModal is called.
                    app._modalBusy = false;
                    app.CloseModal();
                    app.Notice(Cydario.Core.Localization.T("服务器所有权已转移。"), NoticeKind.Success);
                }
                catch (Exception ex)
                {
                    if (Current())
                    {
                        // Once the transfer has gone through, an exception comes from the refresh,
                        // so it takes the ShowRefreshFailed path instead of showing an error text.
                        if (transferred)
                        {
                            ShowRefreshFailed();
                        }
                        else
                        {
                            status.Text = UserError.Format(ex);
                        }
                    }
                }
                finally
                {
                    pending = false;
                    // Busy state and the panel are restored only while this scope's modal is still
                    // the active host, so a modal that replaced it keeps its own state.
                    if (scope.Modal == app._modalHost)
                    {
                        app._modalBusy = false;
                        panel.IsEnabled = true;
                        if (Current() && retry.IsVisible)
                        {
                            retry.Focus();
                        }
                    }
                }
            }
        }
    }
}
