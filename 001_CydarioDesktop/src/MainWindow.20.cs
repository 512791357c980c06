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
        private sealed class ModerationBansController
        {
            /// <summary>
            /// Set by the creator before InitializeAsync; account, connection, communityId and
            /// generation hold the context that Visible() compares with the window.
            /// </summary>
            public MainWindow app = null!;
            public int account;
            public ServerConnection? connection;
            public int communityId;
            public int generation;
            /// <summary>
            /// Raised by every load or reset; each Load keeps its own value and drops its results
            /// once a later call has moved it on.
            /// </summary>
            public int request;
            public TextBlock status = null!;
            public StackPanel rows = null!;
            /// <summary>
            /// User ids already shown; a member repeated across pages appears once, and the count
            /// decides whether the empty label is shown.
            /// </summary>
            public HashSet<int> seen = null!;
            /// <summary>
            /// Paging token from the last reply; null hides the more button.
            /// </summary>
            public JsonNode? cursor;
            public Button? more;
            public Func<JsonObject, Task<JsonNode?>>? query;
            public Func<JsonObject, Task>? unban;

            /// <summary>
            /// True only while the same account, connection object, community and settings
            /// generation are current, the overlay is shown and CanModerateCommunity holds.
            /// </summary>
            bool Visible() => app._ownId == account && ReferenceEquals(app._server, connection) &&
                app._communityId == communityId && generation == app._settingsFormGeneration &&
                app.SettingsOverlay.Visibility == Visibility.Visible && app.CanModerateCommunity;
            async Task Load(bool append)
            {
                // The local copy shadows the field. Example: load A takes 1, a reload takes 2, and
                // when A's reply arrives it sees 1 != 2 and returns.
                int request = ++this.request;
                status.Text = T("正在加载封禁名单…");
                if (!append) { rows.Children.Clear(); seen.Clear(); cursor = null; }
                if (more != null) more.IsEnabled = false;
                var parameters = new JsonObject { ["communityId"] = communityId, ["limit"] = MessageHistoryPageLimit };
                // Deep-cloned because a JsonNode can have only one parent, and the field keeps its
                // own copy.
                if (append && cursor != null) parameters["cursor"] = cursor.DeepClone();
                try
                {
                    JsonNode? root = query != null ? await query(parameters)
                        : connection?.Connected == true ? await connection!.QueryAsync("communities.getBans", parameters) : throw new InvalidOperationException(T("尚未连接服务器。"));
                    if (!Visible() || request != this.request) return;
                    if (root?["bans"] is not JsonArray) throw new InvalidOperationException(T("服务器返回的封禁名单无效。"));
                    foreach (var item in root?["bans"].Arr().OfType<JsonObject>() ?? Array.Empty<JsonObject>())
                    {
                        // Ids of zero or below and ids already seen are skipped.
                        int id = Json.Int(item["userId"]); if (id <= 0 || !seen.Add(id)) continue;
                        var card = new StackPanel { Margin = new(0, 4, 0, 12) };
                        rows.Children.Add(card); UiKit.Label(card, Json.Str(item["name"]));
                        string cause = Json.Str(item["reason"]); if (cause?.Length > 0) card.Children.Add(UiKit.Text(cause, 13, "#F2F3F5", false));
                        // Captured by this card's handler, so a second click does nothing while an
                        // unban is in flight.
                        bool pending = false;
                        UiKit.Button(card, T("解除此服务器封禁"), async () =>
                        {
                            if (pending) return;
                            // This check comes before pending is set, so the error leaves the
                            // button usable.
                            if (!Visible())
                                throw new InvalidOperationException(T("服务器或成员管理权限已变化，请重新打开。"));
                            pending = true;
                            try
                            {
                                var payload = new JsonObject { ["communityId"] = communityId, ["userId"] = id };
                                if (unban != null) await unban(payload);
                                else await connection!.MutateAsync("communities.unban", payload);
                                if (!Visible()) return;
                                rows.Children.Remove(card); seen.Remove(id); app.Notice(T("已解除此服务器封禁，成员可自行重新加入。"), NoticeKind.Success);
                                // Removing the last card restarts from the first page, which
                                // either fills the list again or shows the empty label.
                                if (seen.Count == 0) await Load(false);
                            }
                            finally { pending = false; }
                        }, false);
                    }
                    cursor = root?["nextCursor"]?.DeepClone();
                    // Checks all ids seen so far, so an appended page with nothing new adds no
                    // label.
                    if (seen.Count == 0) UiKit.Label(rows, T("此服务器没有封禁成员。"));
                }
                catch (Exception error)
                {
                    if (!Visible() || request != this.request) return;
                    // Forbidden or not-found clears earlier pages; other errors keep the rows, and
                    // the error and retry appear below them.
                    if (error is RpcException { Code: "FORBIDDEN" or "NOT_FOUND" }) { rows.Children.Clear(); seen.Clear(); cursor = null; }
                    UiKit.ShowError(rows, error);
                    // Retry restarts from the first page.
                    UiKit.Button(rows, T("重试"), () => Load(false), false);
                }
                finally { if (Visible() && request == this.request && more != null) { status.Text = ""; more.Visibility = cursor == null ? Visibility.Collapsed : Visibility.Visible; more.IsEnabled = true; } }
            }
            public Task ReloadAsync() => Load(false);
            public Task LoadMoreAsync() => Load(true);
            /// <summary>
            /// Bumping request discards any load in flight; it does nothing once the settings
            /// generation has moved on.
            /// </summary>
            public void ResetForAsynchronousQuery()
            {
                if (generation != app._settingsFormGeneration) return;
                request++; status.Text = ""; rows.Children.Clear(); seen.Clear(); cursor = null;
                more!.Visibility = Visibility.Collapsed;
                UiKit.Label(rows, T("正在重新核对管理权限…"));
            }
            public async Task InitializeAsync()
            {
                if (generation != app._settingsFormGeneration || app.SettingsOverlay.Visibility != Visibility.Visible) return;
                // Any other failed Visible() condition shows a no-permission label instead of
                // loading.
                if (!Visible()) { status.Text = ""; rows.Children.Clear(); more!.Visibility = Visibility.Collapsed; UiKit.Label(rows, T("当前没有此服务器的成员管理权限。")); return; }
                await Load(false);
            }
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
