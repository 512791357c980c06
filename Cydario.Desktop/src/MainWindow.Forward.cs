/*
 * The forward-message picker: ForwardSession renders the filterable list of target channels and
 * threads, keeps a selection of at most five destinations and sends the batch through
 * messages.send with forwardMessageId; the small classes hold the per-row, per-chip and
 * per-attempt state its WPF handlers need. Moved here from MainWindow.NotificationScopes.cs, whose other classes
 * are built from that file.
 */
#pragma warning disable CS1591, CS8600, CS8602, CS8603, CS8604, CS8625
namespace Cydario.Desktop
{
    using Cydario.Core;
    using Localization = Cydario.Core.Localization;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO.Compression;
    using System.Linq;
    using System.Net.Http;
    using System.Text.Json.Nodes;
    using System.Text.Json.Serialization;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Threading;
    using Border = System.Windows.Controls.Border;
    using Button = System.Windows.Controls.Button;
    using ComboBox = System.Windows.Controls.ComboBox;
    using ContentControl = System.Windows.Controls.ContentControl;
    using Control = System.Windows.Controls.Control;
    using FontFamily = System.Windows.Media.FontFamily;
    using Grid = System.Windows.Controls.Grid;
    using Image = System.Windows.Controls.Image;
    using ListBox = System.Windows.Controls.ListBox;
    using Orientation = System.Windows.Controls.Orientation;
    using Panel = System.Windows.Controls.Panel;
    using TextBox = System.Windows.Controls.TextBox;
    using Point = System.Windows.Point;
    using ScrollBar = System.Windows.Controls.Primitives.ScrollBar;
    using Stretch = System.Windows.Media.Stretch;
    using ToggleButton = System.Windows.Controls.Primitives.ToggleButton;
    using UserControl = System.Windows.Controls.UserControl;
    using Window = System.Windows.Window;

    public partial class MainWindow
        : Window
    {
        private sealed partial class ForwardSession
        {
            /// <summary>
            /// Rebuilds every target row from the entries and the search text. Each call increments
            /// targetVersion and stamps that value into a new RenderPass shared by the rows, so a
            /// thread list opened in an earlier render fails ThreadToggle.IsShown once the list is
            /// redrawn.
            /// </summary>
            internal void Render()
            {
                var pass = new RenderPass { session = this };
                if (!IsCurrent()) return;
                var version = ++targetVersion;
                pass.version = version;
                targets.Children.Clear();
                var visible = NavigationCatalog.Filter(entries, search.Text, false);
                // An empty filter result shows a notice row rather than leaving the panel blank.
                if (visible.Count == 0) targets.Children.Add(UiKit.Text(Localization.T("没有匹配的可访问文字频道或私信。"), 13, "#F2F3F5", false));
                foreach (var item in visible)
                {
                    var entry = new TargetEntry { pass = pass, entry = item };
                    var target = new TargetRow { target = entry };
                    // A row for a whole channel has a null parent message id; thread destinations
                    // built in SelectThread carry the thread root's id instead.
                    target.destination = new ForwardDestination(entry.entry.Id, null);
                    target.row = new StackPanel();
                    var line = new DockPanel();
                    target.row.Children.Add(line);
                    // The thread button is added only when the server reports the
                    // "threadDirectory" feature, so rows have no expansion on servers without it.
                    if (window.SupportsServerFeature("threadDirectory"))
                    {
                        var toggle = new ThreadToggle { owner = target };
                        var button = new Button { Content = Localization.T("讨论串"), Tag = "threads:" + toggle.owner.target.entry.Id, Padding = new(6, 3, 6, 3), Margin = new(8, 2, 0, 2) };
                        DockPanel.SetDock(button, Dock.Right);
                        line.Children.Add(button);
                        toggle.children = null;
                        button.Click += toggle.OnClick;
                    }
                    // IsChecked is set from the selection before the Checked and Unchecked
                    // handlers are attached below, so restoring state during a render does not run
                    // OnChecked. Forum channels are disabled here because only one of their
                    // threads can be a target.
                    target.check = new CheckBox
                    {
                        Content = target.target.entry.Name + " · " + target.target.entry.Context, IsChecked = selected.Contains(target.destination),
                        Margin = new(0, 5, 0, 5), IsEnabled = !forums.Contains(target.target.entry.Id), ToolTip = forums.Contains(target.target.entry.Id) ? Localization.T("论坛请选择具体讨论串作为目标。") : null
                    };
                    target.check.Checked += target.OnChecked;
                    target.check.Unchecked += target.OnUnchecked;
                    line.Children.Add(target.check);
                    targets.Children.Add(target.row);
                }
            }

            /// <summary>
            /// Makes the source message unusable for the rest of the session; sourceDeleted makes
            /// repeat calls no-ops. Send stays enabled only when a finished batch has attempts that
            /// CanRetry accepts.
            /// </summary>
            internal void DisableSource()
            {
                if (sourceDeleted || !IsCurrent()) return;
                sourceDeleted = true;
                excerpt.Visibility = Visibility.Collapsed;
                targets.IsEnabled = selectedPanel.IsEnabled = note.IsEnabled = search.IsEnabled = false;
                status.Text = Localization.T("原消息已删除或无法访问");
                send.IsEnabled = batch is not null && !batch.Running && CanRetry(batch);
                if (batch is not null && !batch.Running) ShowAttempts(batch);
            }

            /// <summary>
            /// Only losing access to the source channel disables the session; loss of a target
            /// channel is not handled here.
            /// </summary>
            internal void OnAccessLost(int id)
            {
                if (id == sourceChannel) DisableSource();
            }

            /// <summary>
            /// Reacts only to deletions, where row is null. Deleting the source message disables
            /// the session. Any other deleted message is recorded as a (channel, message)
            /// destination, which matches a thread target whose root it was. SelectThread then
            /// refuses it and SendAsync fails it with NOT_FOUND.
            /// </summary>
            internal void OnMessageChanged(int source, int id, JsonNode row)
            {
                if (row != null || !IsCurrent()) return;
                if (source == sourceChannel && id == message.Id)
                {
                    DisableSource();
                    return;
                }
                var destination = new ForwardDestination(source, id);
                deletedTargets.Add(destination);
                // Before any batch exists the deleted target is simply dropped from the selection.
                // After a finished batch, the attempt list and the retry button are refreshed only
                // if a failed attempt points at it.
                if (batch is null && selected.Remove(destination))
                {
                    RenderChips();
                    status.Text = Localization.T("原消息或转发目标已不存在。");
                    return;
                }
                if (batch is not null && !batch.Running && batch.Attempts.Any(a => a.Destination == destination && !a.Succeeded))
                {
                    ShowAttempts(batch);
                    send.IsEnabled = CanRetry(batch);
                }
            }

            /// <summary>
            /// Removing each handler before adding it keeps a single subscription even if Loaded
            /// fires more than once.
            /// </summary>
            internal void AttachHandlers()
            {
                window._messageChanges.Changed -= OnMessageChanged;
                window._messageChanges.Changed += OnMessageChanged;
                window.MessageChannelAccessLost -= OnAccessLost;
                window.MessageChannelAccessLost += OnAccessLost;
                window.MessageChannelPermissionsChanged -= OnPermissionsChanged;
                window.MessageChannelPermissionsChanged += OnPermissionsChanged;
            }

            internal void OnLoaded(object sender, RoutedEventArgs e)
            {
                AttachHandlers();
            }

            internal void OnUnloaded(object sender, RoutedEventArgs e)
            {
                window._messageChanges.Changed -= OnMessageChanged;
                window.MessageChannelAccessLost -= OnAccessLost;
                window.MessageChannelPermissionsChanged -= OnPermissionsChanged;
            }

            /// <summary>
            /// Pauses the batch only when one exists, the session is current, and the dropped
            /// connection is the one the session was using; otherwise it returns null. The returned
            /// resume delegate is cached in the resume field, so every suspension hands back the same instance.
            /// </summary>
            internal Func<ServerConnection, Task> SuspendFor(ServerConnection previous)
            {
                if (batch is null || !IsCurrent() || !ReferenceEquals(previous, connection)) return null;
                suspended = true;
                verifySource = true;
                excerpt.Visibility = Visibility.Collapsed;
                send.IsEnabled = false;
                return resume ??= ResumeAsync;
            }

            /// <summary>
            /// Waits for any in-flight batch task to settle before deciding. It then checks that
            /// the replacement is the window's active, connected server and that account, token,
            /// community, server setting, channel and navigation generation all still match the
            /// captured context. If any differ the session stays suspended. Otherwise it adopts the
            /// new connection, recaptures context and generations, clears cached permissions,
            /// rechecks the source channel and re-runs the same batch.
            /// </summary>
            internal async Task ResumeAsync(ServerConnection replacement)
            {
                if (pendingBatch != null) await pendingBatch;
                if (window._exit || !ReferenceEquals(window._modalHost, host) || window._ownId != context.AccountId || window._token != context.Token
                    || window._communityId != context.CommunityId || window._settings.Server != server || window._channelId != channel
                    || window._socialNavigationGeneration != navigation || !ReferenceEquals(window._server, replacement)
                    || !replacement.Connected || !window.SupportsServerFeature("messageForwarding")) return;
                connection = replacement;
                context = window.CaptureSurfaceContext();
                account = window._cloudAccountGeneration;
                load = window._loadGeneration;
                latestPermissions = null;
                suspended = false;
                if (window.MessageChannelRevoked(sourceChannel) || !window.ChannelAllows(sourceChannel, "VIEW_CHANNEL")) DisableSource();
                RunBatch(batch);
            }

            internal void OnSearchChanged(object sender, TextChangedEventArgs e)
            {
                Render();
            }
        }

        private sealed class ForwardChip
        {
            public ForwardDestination destination;
            public ForwardSession session;

            /// <summary>
            /// Ignored while the window is busy with a modal operation. Render runs after the
            /// removal so the matching row's checkbox is rebuilt unchecked.
            /// </summary>
            internal void OnRemoveClick(object sender, RoutedEventArgs e)
            {
                if (!session.IsCurrent() || session.window._modalBusy) return;
                session.selected.Remove(destination);
                session.status.Text = Localization.F("已选择 {0} / 5", session.selected.Count);
                session.Render();
                session.RenderChips();
            }
        }

        /// <summary>
        /// Snapshot of targetVersion taken by one Render call and shared by every row that call
        /// creates.
        /// </summary>
        private sealed class RenderPass
        {
            public long version;
            public ForwardSession session;
        }

        private sealed class TargetEntry
        {
            public NavigationEntry entry;
            public RenderPass pass;

            /// <summary>
            /// Selects a thread as a destination keyed by channel and root message id, which
            /// defaults to 0 when the id is missing. It does nothing unless replies are allowed and
            /// the root is not known to be deleted. The label uses the root's plain text: empty
            /// text becomes the attachment label, and a 40-character text is cut to its first 28
            /// characters plus "…". The work is synchronous, so a completed task is returned.
            /// </summary>
            internal Task SelectThread(JsonNode root, bool canReply)
            {
                var session = pass.session;
                var threadDestination = new ForwardDestination(entry.Id, Json.Int(root["id"], 0));
                if (!session.IsCurrent() || session.window._modalBusy || !canReply || session.deletedTargets.Contains(threadDestination)) return Task.CompletedTask;
                // The five-target limit rejects only new destinations; a destination that is
                // already selected passes this check.
                if (session.selected.Count >= 5 && !session.selected.Contains(threadDestination))
                {
                    session.status.Text = Localization.T("最多选择 5 个目标。");
                    return Task.CompletedTask;
                }
                var threadContent = MessageItem.PlainText(Json.Str(root["content"], ""), null);
                if (threadContent.Length == 0) threadContent = Localization.T("附件消息");
                session.labels[threadDestination] = entry.Name + " · " + (threadContent.Length > 28 ? threadContent.Substring(0, 28) + "…" : threadContent);
                session.selected.Add(threadDestination);
                session.status.Text = Localization.F("已选择 {0} / 5", session.selected.Count);
                session.RenderChips();
                return Task.CompletedTask;
            }

            /// <summary>
            /// Forwards the offline thread loader call with this row's channel id filled in.
            /// </summary>
            internal Task<JsonNode> LoadOfflineThreads(JsonObject input)
            {
                return pass.session.offlineThreads(entry.Id, input);
            }
        }

        private sealed class TargetRow
        {
            public StackPanel row;
            public ForwardDestination destination;
            public CheckBox check;
            public TargetEntry target;

            /// <summary>
            /// Enforces the same five-target limit as SelectThread for whole-channel rows.
            /// </summary>
            internal void OnChecked(object sender, RoutedEventArgs e)
            {
                var session = target.pass.session;
                if (!session.IsCurrent() || session.window._modalBusy) return;
                if (session.selected.Count >= 5 && !session.selected.Contains(destination))
                {
                    // Resetting the box raises OnUnchecked synchronously, which removes nothing
                    // and writes the count to the status. The limit message is therefore written
                    // afterwards so it is the text that remains.
                    check.IsChecked = false;
                    session.status.Text = Localization.T("最多选择 5 个目标。");
                    return;
                }
                session.selected.Add(destination);
                session.status.Text = Localization.F("已选择 {0} / 5", session.selected.Count);
                session.RenderChips();
            }

            internal void OnUnchecked(object sender, RoutedEventArgs e)
            {
                var session = target.pass.session;
                if (!session.IsCurrent() || session.window._modalBusy) return;
                session.selected.Remove(destination);
                session.status.Text = Localization.F("已选择 {0} / 5", session.selected.Count);
                session.RenderChips();
            }
        }

        private sealed class ThreadToggle
        {
            public StackPanel children;
            public TargetRow owner;

            /// <summary>
            /// The first click adds a child panel and fills it with the thread directory; the next
            /// click removes the panel and clears children. The click is ignored while a modal
            /// operation is busy.
            /// </summary>
            internal async void OnClick(object sender, RoutedEventArgs e)
            {
                var session = owner.target.pass.session;
                if (!session.IsCurrent() || session.window._modalBusy) return;
                if (children != null)
                {
                    owner.row.Children.Remove(children);
                    children = null;
                    return;
                }
                children = new StackPanel { Margin = new(18, 3, 0, 6) };
                owner.row.Children.Add(children);
                // The offline loader is passed only when the session has offline thread data;
                // otherwise null is passed.
                Func<JsonObject, Task<JsonNode>> offline = session.offlineThreads != null ? owner.target.LoadOfflineThreads : null;
                await session.window.BuildThreadDirectoryViewAsync(children, owner.target.entry.Id, owner.target.SelectThread, IsShown, offline, true);
            }

            /// <summary>
            /// Lets the directory builder know whether its panel still matters. It must be open,
            /// belong to the latest render, and the session must still be current.
            /// </summary>
            internal bool IsShown()
            {
                var session = owner.target.pass.session;
                return session.IsCurrent() && session.targetVersion == owner.target.pass.version && children != null;
            }
        }

        private sealed class SuspendRegistration
        {
            public Func<ServerConnection, Func<ServerConnection, Task>> suspend;
            public ForwardSession session;

            /// <summary>
            /// Clears the window's suspend hook only if it still holds this registration's
            /// delegate, so a hook installed later by another session is left in place.
            /// </summary>
            internal void Release()
            {
                if (ReferenceEquals(session.window._suspendForwardBatch, suspend)) session.window._suspendForwardBatch = null;
            }
        }

        /// <summary>
        /// Bound to the connection that was active when the sender was made; an attempt made after
        /// the session switches connections is cancelled.
        /// </summary>
        private sealed class AttemptSender
        {
            public ServerConnection transport;
            public ForwardSession session;

            internal bool IsCurrent()
            {
                return ReferenceEquals(transport, session.connection) && session.IsCurrent();
            }

            /// <summary>
            /// The checks run in a fixed order. A stale sender cancels first. The source channel is
            /// re-validated, which may disable the source. Deleted source or target fails with
            /// NOT_FOUND. Blocked targets fail with FORBIDDEN only when sending online. After that,
            /// either the offline sender handles the attempt or a live connected transport is
            /// required.
            /// </summary>
            internal async Task SendAsync(ForwardAttempt attempt)
            {
                if (!IsCurrent()) throw new OperationCanceledException();
                if (session.sourceChannel > 0)
                {
                    if (session.window.MessageChannelRevoked(session.sourceChannel) || !session.window.ChannelAllows(session.sourceChannel, "VIEW_CHANNEL")) session.DisableSource();
                }
                if (session.sourceDeleted || session.deletedTargets.Contains(attempt.Destination))
                    throw new RpcException(Localization.T("原消息或转发目标已不存在。"), "NOT_FOUND");
                if (session.offlineSend == null && session.TargetBlocked(attempt.ChannelId))
                    throw new RpcException(Localization.T("无权读取原消息或向此目标转发。"), "FORBIDDEN");
                if (session.offlineSend != null)
                {
                    await session.offlineSend(session.batch, attempt);
                    return;
                }
                if (transport?.Connected != true) throw new InvalidOperationException(Localization.T("尚未连接服务器。"));
                // The forward carries empty content and no files; the source message id, note and
                // per-attempt client id come from the batch and the attempt.
                var input = new JsonObject
                {
                    ["channelId"] = attempt.ChannelId, ["content"] = "",
                    ["files"] = new JsonArray(),
                    ["forwardMessageId"] = session.batch.SourceMessageId, ["forwardNote"] = session.batch.Note,
                    ["clientMessageId"] = attempt.ClientMessageId
                };
                // parentMessageId is set only for thread destinations; whole-channel destinations
                // omit it.
                if (attempt.ParentMessageId is int parentMessageId) input["parentMessageId"] = parentMessageId;
                var result = await transport.MutateAsync("messages.send", input, default);
                // Re-checked after the await so a reply that arrives after the session or
                // connection changed is reported as cancelled rather than as success.
                if (!IsCurrent()) throw new OperationCanceledException();
                // A result that does not parse to a positive id is treated as unconfirmed and
                // raised as an error, which leaves the attempt open to retry.
                if (Json.Int(result, 0) <= 0) throw new InvalidOperationException(Localization.T("转发结果暂未确认，请重试此目标。"));
            }
        }

        private sealed class ForwardNavigation
        {
            public SurfaceContext context;
            public MainWindow window;
            public long account;
            public string server;
            public long modal;
            public long drawerOpen;
            public int settings;
            public bool ownedClose;
            public int channel;
            public int load;
            public int drawer;

            /// <summary>
            /// Every captured value must still equal the window's current one. Because &amp;&amp;
            /// binds tighter than ||, the final group means: either ownedClose is set, or channel,
            /// load and drawer generations all still match.
            /// </summary>
            internal bool IsCurrent()
            {
                return context.SameSession(window) && account == window._cloudAccountGeneration && server == window._settings.Server
                    && modal == window._modalOpenVersion && drawerOpen == window._messageSearchDrawerOpenVersion
                    && settings == window._settingsFormGeneration && window.SupportsServerFeature("messageForwarding")
                    && (ownedClose || channel == window._channelId && load == window._loadGeneration && drawer == window._drawerGeneration);
            }

            /// <summary>
            /// ownedClose is set before the drawer is closed, so any IsCurrent check made during or
            /// after the close skips the channel, load and drawer comparisons.
            /// </summary>
            internal void CloseDrawer()
            {
                if (!IsCurrent()) return;
                ownedClose = true;
                window.CloseDrawer();
            }

            /// <summary>
            /// Passes IsCurrent as the predicate that lets the navigation stop once this forward
            /// context is stale.
            /// </summary>
            internal Task NavigateAsync(int id, int? target)
            {
                return window.NavigateToMessageAsync(id, target, IsCurrent);
            }
        }

        /// <summary>
        /// The state a forward session keeps between its handlers, and the steps that need it:
        /// whether it is still the open modal's session, the selected-target chips, a target the
        /// user may not send to, and running a batch and reporting its attempts.
        /// </summary>
        private sealed partial class ForwardSession
        {
            public MainWindow window;
            public Func<ServerConnection, Task> resume;
            public MessageItem message;
            public int sourceChannel, channel, load, navigation;
            public long account, targetVersion;
            public string server;
            public SurfaceContext context;
            public ServerConnection connection;
            public Border host;
            public IReadOnlyList<NavigationEntry> entries;
            public HashSet<int> forums;
            public readonly HashSet<ForwardDestination> selected = [], deletedTargets = [];
            public readonly Dictionary<ForwardDestination, string> labels = [];
            public Panel targets, selectedPanel;
            public TextBox search, note;
            public TextBlock status;
            public UIElement excerpt;
            public Button send;
            public MessageForwardBatch batch;
            public Task pendingBatch;
            public bool sourceDeleted, suspended, verifySource;
            public JsonObject latestPermissions;
            public Func<int, JsonObject, Task<JsonNode>> offlineThreads;
            public Func<MessageForwardBatch, ForwardAttempt, Task> offlineSend;

            internal bool IsCurrent() => !suspended && ReferenceEquals(window._modalHost, host) && context.SameSession(window)
                && account == window._cloudAccountGeneration && server == window._settings.Server;

            /// <summary>
            /// A target is blocked when its channel is revoked or the latest permission snapshot
            /// (or, before one arrives, the bootstrap's) does not grant sending there.
            /// </summary>
            internal bool TargetBlocked(int channelId) =>
                window.MessageChannelRevoked(channelId)
                || (latestPermissions?[channelId.ToString()]?["permissions"] is { } granted
                    ? !Json.Bool(granted["VIEW_CHANNEL"]) || !Json.Bool(granted["SEND_MESSAGES"])
                    : !window.ChannelAllows(channelId, "SEND_MESSAGES"));

            internal void OnPermissionsChanged(JsonObject permissions)
            {
                if (!IsCurrent()) return;
                latestPermissions = permissions;
                if (window.MessageChannelRevoked(sourceChannel) || !window.ChannelAllows(sourceChannel, "VIEW_CHANNEL")) DisableSource();
                if (batch is null && selected.RemoveWhere(destination => TargetBlocked(destination.ChannelId)) > 0)
                {
                    Render();
                    RenderChips();
                }
            }

            internal void RenderChips()
            {
                selectedPanel.Children.Clear();
                foreach (var destination in selected)
                {
                    var chip = new ForwardChip { destination = destination, session = this };
                    var name = labels.GetValueOrDefault(destination)
                        ?? entries.FirstOrDefault(entry => entry.Id == destination.ChannelId)?.Name ?? destination.ChannelId.ToString();
                    var button = new Button { Content = name + "  ×", Padding = new(6, 3, 6, 3), Margin = new(0, 0, 6, 6), IsEnabled = batch is null };
                    button.Click += chip.OnRemoveClick;
                    selectedPanel.Children.Add(button);
                }
                send.IsEnabled = !sourceDeleted && (batch is null ? selected.Count > 0 : !batch.Running && CanRetry(batch));
            }

            /// <summary>
            /// Sends the batch's open attempts one by one through an AttemptSender bound to the
            /// current connection, then shows how each ended.
            /// </summary>
            internal async void RunBatch(MessageForwardBatch run)
            {
                if (run.Running || !IsCurrent()) return;
                var sender = new AttemptSender { transport = connection, session = this };
                send.IsEnabled = false;
                targets.IsEnabled = selectedPanel.IsEnabled = note.IsEnabled = search.IsEnabled = false;
                pendingBatch = run.RunAsync(sender.SendAsync, sender.IsCurrent);
                await pendingBatch;
                if (!IsCurrent()) return;
                ShowAttempts(run);
                if (run.Attempts.All(attempt => attempt.Succeeded)) window.CloseModal();
                else send.IsEnabled = CanRetry(run);
            }

            internal void ShowAttempts(MessageForwardBatch run)
            {
                status.Text = string.Join("\n", run.Attempts.Where(attempt => !attempt.Succeeded).Select(attempt =>
                    (labels.GetValueOrDefault(attempt.Destination) ?? entries.FirstOrDefault(entry => entry.Id == attempt.ChannelId)?.Name ?? "")
                    + "：" + ForwardFailureText(attempt.Failure)));
            }

            /// <summary>A finished batch may be sent again while a failed attempt still has a target.</summary>
            internal bool CanRetry(MessageForwardBatch run) =>
                !sourceDeleted && run.Attempts.Any(attempt => !attempt.Succeeded && !deletedTargets.Contains(attempt.Destination));
        }
    }
}
