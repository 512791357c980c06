/*
 * Wires the main window's per-message actions, action-menu rows, thread reply box and
 * pinned-messages panel to shared window state. Each helper keeps a window reference and the
 * identity it was built for (drawer generation, connection, account, channel). Handlers re-check
 * that identity before changing UI or calling the server, so results that arrive late from an
 * older drawer are dropped. The pinned panel keeps its own pin dictionary that message-change
 * events update in place. On disconnect the panel clears itself and hands back a resume callback
 * that reloads it once a matching connection returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Cydario.Core;

namespace Cydario.Desktop;

public partial class MainWindow : Window
{



    private sealed partial class PinnedDrawerScope
    {
        public bool suspended;

        public int generation;

        public MainWindow window;

        public ServerConnection connection;

        public int account;

        public int channel;

        public SurfaceContext session;

        public bool denied;

        public Dictionary<int, JsonNode> pins;

        public HashSet<int> pendingUnpins;

        public StackPanel rows;

        public Func<int, int, Task> navigate;

        public bool busy;

        public TextBlock status;

        public Func<Task<JsonNode>> query;

        public Button refresh;

        public string server;

        public Func<ServerConnection, Func<ServerConnection, Task>> suspend;

        public int loadGeneration;

        internal bool IsCurrent()
        {
            // Any change of drawer, connection, account, channel or session, suspension, channel
            // revocation or lost view permission makes the panel stale.
            return !suspended && generation == window._drawerGeneration && connection == window._server && account == window._ownId && channel == window._channelId && session.SameSession(window) && !window.MessageChannelRevoked(channel) &&
                   window.ChannelAllows(channel, "VIEW_CHANNEL");
        }

        internal bool IsPinnedInChannel(JsonNode raw)
        {
            // Only top-level messages count (parentMessageId ≤ 0), so pinned thread replies never
            // appear here.
            return Json.Int(raw["channelId"]) == channel && Json.Int(raw["parentMessageId"]) <= 0 &&
                   Json.Bool(raw["pinned"]);
        }

        internal bool CanUnpin()
        {
            return !denied && IsCurrent() && window.CanWriteMessageActions(channel) && window.SupportsServerFeature("explicitMessagePin") &&
                   window.CanManageChannel(channel, "PIN_MESSAGES");
        }

        internal void Render()
        {
            rows.Children.Clear();
            // Newest createdAt comes first; ties go to the higher id. For example, ids 7 and 9
            // with equal createdAt render as 9, 7.
            foreach (JsonNode raw in pins.Values.OrderByDescending(delegate(JsonNode raw)
                                      {
                                          return Json.Long(raw["createdAt"]);
                                      }).ThenByDescending(
                                      delegate(JsonNode raw)
                                      {
                                          return Json.Int(raw["id"]);
                                      }))
            {
                // The unpin callback is omitted while an unpin for that id is pending or unpinning
                // is not permitted, so the row shows no unpin action.
                window.AddMessageResult(rows, raw, channel, (target, id) => OpenPinAsync(id, target), CanUnpin() && !pendingUnpins.Contains(Json.Int(raw["id"])) ? (Func<int, Task>)UnpinAsync : null);
            }
            // The empty-state text shows only when idle and no status message is present, so it
            // never hides a loading or error line.
            if (!busy && pins.Count == 0 && string.IsNullOrEmpty(status.Text))
            {
                rows.Children.Add(UiKit.Text(Localization.T("这里还没有置顶消息。"), 14, "#949BA4"));
            }
        }

        internal void OnMessageChanged(int target, int id, JsonNode raw)
        {
            if (target != channel || denied || !IsCurrent())
            {
                return;
            }
            if (raw != null && IsPinnedInChannel(raw))
            {
                // A deep clone is stored so later changes to the event's node do not alter the
                // cached pin.
                pins[id] = raw.DeepClone();
            }
            else if (!pins.Remove(id))
            {
                return;
            }
            Render();
        }

        internal Func<ServerConnection, Task> Suspend(ServerConnection previous)
        {
            // Returning null means no resume is arranged: a query is set, the connection differs,
            // or the panel is already stale.
            if (query != null || previous != connection || !IsCurrent())
            {
                return null;
            }
            suspended = true;
            pins.Clear();
            rows.Children.Clear();
            refresh.IsEnabled = false;
            status.Text = Localization.T("连接中断");
            // The returned callback is run later with the new connection to reload the panel.
            return ResumeAsync;
        }

        internal Task ResumeAsync(ServerConnection replacement)
        {
            // Every identity the panel was opened under must still hold, including drawer mode,
            // visibility, token, community and server; otherwise resume does nothing.
            if (window._exit || replacement != window._server || !replacement.Connected || generation != window._drawerGeneration || window._drawerMode != "pinned" || !window.DrawerPanel.IsVisible || account != window._ownId ||
                session.Token != window._token || session.CommunityId != window._communityId || server != window._settings.Server || channel != window._channelId)
            {
                return Task.CompletedTask;
            }
            if (window.MessageChannelRevoked(channel) || !window.ChannelAllows(channel, "VIEW_CHANNEL"))
            {
                // A channel that became unviewable closes the drawer instead of showing an empty
                // panel.
                window.CloseDrawer();
                return Task.CompletedTask;
            }
            return window.ShowPinnedAsync();
        }

        internal void Detach()
        {
            window._messageChanges.Changed -= OnMessageChanged;
            // The hook is cleared only if it is still this panel's, so a newer drawer's suspend
            // callback survives.
            if (window._suspendPinnedDrawer == suspend)
            {
                window._suspendPinnedDrawer = null;
            }
        }
    }
}
