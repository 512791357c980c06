/*
 * Drives three moderation surfaces inside the main window. The ban-or-kick dialog rechecks eto()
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
            internal Task Confirm() => eum(false);
            internal Task RetryRefresh() => eum(true);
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
        }
    }
}
