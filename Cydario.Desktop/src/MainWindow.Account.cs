/*
 * The account's session checks: renewing a remembered sign-in when the server rejects its access
 * token, the order in which connection failures are handled, and the tests that a cloud or social
 * reply still belongs to the account, connection and server it was requested for.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Cydario.Core;
using static Cydario.Core.Localization;

namespace Cydario.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Disconnect and subscription-error handling of every connection runs through this queue, one
    /// at a time and in arrival order.
    /// </summary>
    private readonly ConnectionOperations _connectionOps = new();

    private sealed class ConnectionOperations
    {
        private readonly object _gate = new();
        private Task _tail = Task.CompletedTask;

        /// <summary>
        /// Starts the operation after every earlier one has finished; a failure is logged and does
        /// not stop the ones queued after it.
        /// </summary>
        internal Task EnqueueAsync(Func<Task> operation)
        {
            lock (_gate)
                return _tail = _tail.ContinueWith(async _ =>
                {
                    try { await operation(); }
                    catch (Exception error) { AppLog.Write("connection", error.Message); }
                }, TaskScheduler.Default).Unwrap();
        }
    }

    /// <summary>
    /// The server access being opened; its invalidator holds what has to be dropped when the
    /// access token it was opened with is replaced.
    /// </summary>
    private sealed class ServerAccessScope
    {
        internal static ServerAccessScope? Current { get; set; }
        internal List<Action> Invalidator { get; } = [];
    }

    /// <summary>
    /// The server's auth guard rejected the access token itself, which a renewed token can fix.
    /// </summary>
    private static bool IsScopeAuthRenewal(RpcException error) => error.InvalidAuthenticationToken;

    /// <summary>
    /// A renewal credential is stored apart from the access token, so the token can be renewed
    /// without the password.
    /// </summary>
    private bool SupportsIndependentRenewal() => _settings.GetRenewalCredential(_settings.GetToken()) is not null;

    /// <summary>
    /// Exchanges the remembered credential of the stored token for a new access token through
    /// /login/renew. The plain login route keeps no credential of its own, so it gets null. A
    /// credential the server no longer accepts forgets the rejected token and also gives null.
    /// </summary>
    private async Task<string?> RenewRememberedSessionAsync(string route, Func<string> token)
    {
        var rejected = token();
        if (route != "rememberedLogin" || _settings.GetRenewalCredential(rejected) is not { } credential) return null;
        try { return await ServerConnection.RenewRememberedCredentialAsync(_settings.Server, credential); }
        catch (RpcException error) when (error.InvalidAuthenticationToken)
        {
            ForgetRejectedToken(rejected);
            return null;
        }
    }

    /// <summary>
    /// Stops the startup bar once the server access needs the user or has finished.
    /// </summary>
    private void StopServerAccessMove() => StartupProgress.IsIndeterminate = false;

    /// <summary>
    /// A fault belongs to the account only while its connection is still the window's and the
    /// cloud account has not changed since the request; a replaced session is shown as such.
    /// </summary>
    private bool HandleAccountFault(Exception error, ServerConnection connection, long generation)
    {
        if (!ReferenceEquals(_server, connection) || _cloudAccountGeneration != generation) return false;
        if (error is SessionReplacedException)
        {
            _ = Safe(() => SessionReplacedAsync(connection, error.Message), false);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Work that needs the server fails at once when no connection is open.
    /// </summary>
    private Task EnsureCurrentSessionAsync() => _server?.Connected == true
        ? Task.CompletedTask
        : Task.FromException(new InvalidOperationException(Localization.T("尚未连接服务器。")));

    /// <summary>
    /// Opens the community selected in the server list, also when it already was the selection.
    /// </summary>
    private void OpenSelectedServer() => Community_Changed(null, null);

    /// <summary>
    /// The reply of a cloud or social request still belongs to the connection, account generation
    /// and configured server it was requested under.
    /// </summary>
    private bool CurrentCloudOperation(ServerConnection connection, long generation, string server)
        => ReferenceEquals(_server, connection) && CloudAccountCurrent(generation, server);

    private bool CloudAccountCurrent(long generation, string server)
        => _cloudAccountGeneration == generation && _settings.Server == server;

    /// <summary>
    /// Takes the mention read states of a bootstrap or sync reply, { channelId: { id: count } },
    /// and the channel's mention count as their sum. A reply without them changes nothing.
    /// </summary>
    private void RestoreMentionReadStates(JsonNode? states)
    {
        if (states is not JsonObject channels) return;
        foreach (var (key, value) in channels)
        {
            if (!int.TryParse(key, out var channel)) continue;
            var counts = new Dictionary<int, int>();
            foreach (var (id, count) in Json.Obj(value))
                if (int.TryParse(id, out var entry)) counts[entry] = Json.Int(count);
            _mentionReadStates[channel] = counts;
            _mentions[channel] = counts.Values.Sum();
        }
    }

    /// <summary>
    /// After the unread counts changed, the inbox's unread tab (when it is the one shown) and the
    /// tray follow them.
    /// </summary>
    private Task RefreshNotificationsAsync()
    {
        RenderInboxUnread();
        RefreshTrayStatus();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Reloads the cloud user data (notification modes and mutes) from the connection; a reply for
    /// a connection that has since been replaced is dropped.
    /// </summary>
    private async Task RefreshNotificationSettingsAsync(ServerConnection connection)
    {
        var data = await connection.QueryAsync("userData.get");
        if (ReferenceEquals(_server, connection) && data is not null) ApplyCloudUserData(data);
    }

    /// <summary>
    /// Marks the channel unread from the chosen message on through channels.markAsUnread: it counts
    /// at least one unread and joins the manually unread channels, which the server keeps and
    /// sends back as manualUnreadChannelIds, until it is read again.
    /// </summary>
    private void MarkChannelUnread(int channelId, int messageId) => _ = Safe(Localization.T("标记消息为未读"), async () =>
    {
        if (channelId <= 0 || messageId <= 0 || _readState is not { } state || _server is not { Connected: true } server) return;
        state.BeginIntent();
        try { await server.MutateAsync("channels.markAsUnread", new { channelId, messageId }); }
        finally { state.EndIntent(); }
        if (!ReferenceEquals(state, _readState)) return;
        state.Restore(state.ManualChannels.Append(channelId).ToArray());
        _unread[channelId] = Math.Max(1, _unread.GetValueOrDefault(channelId));
        RefreshNavigationBadges();
        RefreshTrayStatus();
    });

    /// <summary>
    /// A colour typed as six hex digits, with or without a leading #, normalized to "#RRGGBB".
    /// </summary>
    private static class ColorHex
    {
        internal static bool TryParse(string? text, out string hex)
        {
            var digits = (text ?? "").Trim().TrimStart('#');
            var valid = digits.Length == 6 && digits.All(Uri.IsHexDigit);
            hex = valid ? "#" + digits.ToUpperInvariant() : "";
            return valid;
        }
    }

    /// <summary>
    /// The current community's entry in the bootstrap (owner, system key), or null.
    /// </summary>
    private JsonNode? CurrentModerationCommunity => _communityId <= 0 ? null
        : Json.Arr(_bootstrap?["communities"]).FirstOrDefault(c => Json.Int(c?["id"]) == _communityId);

    /// <summary>
    /// Removing and banning members of the current community takes MANAGE_USERS there.
    /// </summary>
    private bool CanModerateCommunity => _communityId > 0 && CommunityPermission("MANAGE_USERS");

    /// <summary>
    /// Opens the invitation form: an invite to the current community (with MANAGE_INVITES), or with
    /// friend a friend invite. A link is made on request through invites.add or
    /// invites.createFriend and can then be copied.
    /// </summary>
    private void ShowInvite(bool friend)
    {
        var manager = !friend;
        if (manager && (_communityId <= 0 || !CommunityPermission("MANAGE_INVITES")))
        {
            Notice(T("请先选择服务器。"));
            return;
        }
        var communityId = _communityId;
        var panel = OpenModal(T("创建邀请"), 460);
        var uses = new ComboBox { ItemsSource = new[] { 5, 10 }, SelectedIndex = 0, Margin = new Thickness(0, 8, 0, 0), IsEnabled = manager };
        var days = new ComboBox { ItemsSource = new[] { 1, 7 }, SelectedIndex = 0, Margin = new Thickness(0, 8, 0, 0), IsEnabled = manager };
        panel.Children.Add(uses);
        panel.Children.Add(days);
        var result = UiKit.Input(panel, T("邀请码或邀请链接"), "", 500);
        result.IsReadOnly = true;
        UiKit.Button(panel, T("创建邀请"), () => CreateInviteAsync(manager, communityId, uses, days, result), true);
        UiKit.Button(panel, T("复制链接"), () => CopyInviteAsync(result), false);
    }

    /// <summary>生成社区邀请或好友邀请链接。</summary>
    /// <param name="manager">是否生成社区邀请。</param>
    /// <param name="communityId">社区标识。</param>
    /// <param name="uses">最大使用次数选择框。</param>
    /// <param name="days">有效天数选择框。</param>
    /// <param name="result">显示链接的文本框。</param>
    /// <returns>表示异步操作的任务。</returns>
    private async Task CreateInviteAsync(bool manager, int communityId, ComboBox uses, ComboBox days, TextBox result)
    {
        JsonNode? response;
        if (manager)
            response = await _server.MutateAsync("invites.add", new
            {
                communityId,
                maxUses = (int)uses.SelectedItem,
                expiresAt = DateTimeOffset.UtcNow.AddDays((int)days.SelectedItem).ToUnixTimeMilliseconds()
            });
        else
            response = await _server.MutateAsync("invites.createFriend", new { });
        string? code = response is null ? null : Json.Str(response["code"], "");
        // A missing or empty code is reported as an error instead of producing a link with no code
        // in it.
        if (string.IsNullOrEmpty(code))
            throw new System.IO.IOException(Localization.T("未能生成邀请链接。"));
        // Trailing slashes are trimmed from the server address first so the link never has "//"
        // before the query. The code is escaped because it is placed inside a query string.
        result.Text = _settings.Server.TrimEnd('/') + (manager ? "/?invite=" : "/?friendInvite=") + Uri.EscapeDataString(code);
    }

    /// <summary>复制已生成的邀请链接。</summary>
    /// <param name="result">显示链接的文本框。</param>
    /// <returns>已完成的任务。</returns>
    private Task CopyInviteAsync(TextBox result)
    {
        // An empty box means no link has been generated yet, so there is nothing to copy.
        if (result.Text.Length == 0)
            throw new ArgumentException(Localization.T("请先生成邀请链接。"));
        Clipboard.SetText(result.Text);
        Notice(Localization.T("邀请链接已复制。"));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Offers to send a friend request through a friend invite code; stillCurrent lets the link
    /// that opened it give up once it is superseded.
    /// </summary>
    private void ShowFriendInviteAcceptance(string code, Func<bool>? stillCurrent)
    {
        if (_server is not { } connection) return;
        var accept = new FriendInviteAccept
        {
            owner = this, connection = connection, code = code, context = CaptureSurfaceContext(),
            server = _settings.Server, stillCurrent = stillCurrent
        };
        var panel = OpenModal(T("添加好友"), 460);
        UiKit.Button(panel, T("接受好友申请"), async () => { await accept.AcceptAsync(); if (accept.IsCurrent()) CloseModal(); }, true);
        UiKit.Button(panel, T("取消"), CloseModal, false);
    }

    private sealed class FriendInviteAccept {
        public System.Func<bool>? stillCurrent;
        public ServerConnection connection = default!;
        public string code = default!;
        public MainWindow.SurfaceContext context = default!;
        public MainWindow owner = null!;
        public string server = null!;
        public FriendInviteAccept() {
        }
        internal bool IsCurrent() =>
            context.SameScope(owner) && owner._settings.Server==server &&
            (stillCurrent?.Invoke() ?? true);
        internal async Task AcceptAsync() {
            if(!IsCurrent())return;
            await connection.MutateAsync("invites.acceptFriend",new{code});
            // The notice appears only if the context still matches after the await. A failed
            // mutation throws before reaching it.
            if(IsCurrent())owner.Notice(T("好友申请已发送，可在“待处理”中查看。"),NoticeKind.Success);
        }
    }


    /// <summary>
    /// The permissions of the platform role with this id in the bootstrap's roles.
    /// </summary>
    private IEnumerable<string> Platform(JsonNode? roleId) =>
        Json.Arr(Json.Arr(_bootstrap?["roles"]).FirstOrDefault(role => Json.Int(role?["id"]) == Json.Int(roleId))?["permissions"])
            .Select(permission => Json.Str(permission, ""));

    /// <summary>
    /// A member's role colour when it is a valid hex colour, otherwise the plain name colour.
    /// </summary>
    private static string DisplayRoleColor(string? color) => ColorHex.TryParse(color, out var hex) ? hex : "#DADAE0";

    /// <summary>
    /// Presence and other account features backed by the cloud account show once its sync is
    /// ready on a live connection.
    /// </summary>
    private bool CanShowCloudFeatures => _cloudReady && _server?.Connected == true;

    /// <summary>
    /// The cloud sync's steps keep going only while the session, account generation, server and
    /// connection they started with are still the window's.
    /// </summary>
    private bool IsCurrentSurfaceGeneration(SurfaceContext context, long generation, string server, ServerConnection connection)
        => context.SameSession(this) && CurrentCloudOperation(connection, generation, server);

    /// <summary>
    /// A refused or failed entry into inspection leaves no inspection state behind in the window.
    /// </summary>
    private Task CancelInspectionPresentation()
    {
        _inspectionActive = false; _inspectionScope = null; _activeInspectionApi = null;
        return Task.CompletedTask;
    }

    /// <summary>
    /// The sync.state request after the first: the cursor of the last reply.
    /// </summary>
    private sealed record SyncStateRequest(string cursor);

    /// <summary>
    /// A sync reply that reset the cursor means changes may have been missed: the structure and
    /// the social lists are read again, and with forceMessages the open channel's messages too.
    /// </summary>
    private async Task RequestCurrentStateAsync(bool forceMessages)
    {
        var connection = _server;
        await RefreshStructureAsync();
        await RefreshSocialAsync();
        if (forceMessages && _channelId != 0 && ReferenceEquals(_server, connection)) await LoadMessagesAsync();
    }

    /// <summary>
    /// The brand line at the top of the About page.
    /// </summary>
    private sealed class BrandSignature : TextBlock
    {
        public BrandSignature()
        {
            Text = Localization.T("CYDARIO · 让每次相聚都有回响");
            FontSize = 11;
            Foreground = UiKit.Brush("#5865F2");
            Margin = new Thickness(0, 0, 0, 8);
        }
    }

    /// <summary>
    /// Tab inside a small dialog moves focus among its enabled stops in order (Shift+Tab backwards)
    /// and never out of the dialog. It returns true only when the dialog has no enabled stop, so
    /// the default handling applies.
    /// </summary>
    private static class TabKeyNavigation
    {
        internal static bool Move(FrameworkElement dialog, params Control[] stops)
        {
            var enabled = stops.Where(stop => stop.IsEnabled && stop.IsVisible).ToArray();
            if (enabled.Length == 0) return true;
            var back = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            var at = dialog.IsKeyboardFocusWithin ? Array.FindIndex(enabled, stop => stop.IsKeyboardFocusWithin) : -1;
            var next = at < 0 ? (back ? enabled.Length - 1 : 0) : (at + (back ? enabled.Length - 1 : 1)) % enabled.Length;
            enabled[next].Focus();
            return false;
        }
    }

    /// <summary>
    /// Starts this executable again, which waits for this process to end (--wait-pid), once the
    /// composer draft and the settings are written, and closes the window.
    /// </summary>
    private void RestartApplication()
    {
        RememberComposerDraft();
        _settings.Save();
        Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false, ArgumentList = { "--wait-pid", Environment.ProcessId.ToString() } });
        _exit = true;
        Close();
    }

    /// <summary>
    /// Sets the own presence (online, idle, offline or dnd) through users.setPresence, or through
    /// mutate when one is supplied; the work is the state machine SetOwnPresenceStateMachine below.
    /// </summary>
    private Task SetOwnPresenceAsync(string status, Func<string, Task<JsonNode>>? mutate = null)
    {
        var machine = new SetOwnPresenceStateMachine { _window = this, status = status, mutate = mutate, _builder = AsyncTaskMethodBuilder.Create(), _state = -1 };
        machine._builder.Start(ref machine);
        return machine._builder.Task;
    }

    /// <summary>
    /// What SetOwnPresenceStateMachine keeps across its await: the window, and the surface, cloud account generation and
    /// server it started under.
    /// </summary>
    private struct PresenceClosure
    {
        public MainWindow window;
        public SurfaceContext context;
        public long generation;
        public string server;
    }

    /// <summary>
    /// SetOwnPresenceStateMachine's check after its await: still the same session, cloud account generation and server.
    /// </summary>
    private bool PresenceClosureCurrent(ref PresenceClosure closure) =>
        closure.context.SameSession(this) && closure.generation == _cloudAccountGeneration && closure.server == _settings.Server;

    /// <summary>
    /// Sends a presence change. Nothing is returned; an outdated reply is dropped without any
    /// error.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct SetOwnPresenceStateMachine : IAsyncStateMachine
    {
        /// <summary>
        /// Step marker: 0 means waiting on mutate, 1 means waiting on the server call, -2 means
        /// finished, and any other value means a fresh start.
        /// </summary>
        public int _state;

        public AsyncTaskMethodBuilder _builder;

        public MainWindow _window;

        public string status;

        public Func<string, Task<JsonNode>> mutate;

        private PresenceClosure closure;

        private int ownId;

        /// <summary>
        /// Write number given to this call, compared with the window's _presenceWriteVersion
        /// once the reply arrives.
        /// </summary>
        private long version;

        /// <summary>
        /// Entry added to _presencePending, removed again when the routine finishes.
        /// </summary>
        private PresenceRequest request;

        private TaskAwaiter<JsonNode> pendingAwaiter;

        void IAsyncStateMachine.MoveNext()
        {
            // Only assigned on a fresh start; on resumption the stored awaiter is used
            // instead, so the default value is never dereferenced.
            ServerConnection connection = default(ServerConnection);
            int state = _state;
            MainWindow mainWindow = _window;
            try
            {
                do
                {
                    // The unsigned comparison treats -1 and every other negative value as a
                    // fresh start, while 0 and 1 resume.
                    if ((uint)state > 1u)
                    {
                        closure.window = _window;
                        // Exactly four status strings are accepted; anything else, null
                        // included, throws before any state changes.
                        if (!(status == "online" || status == "idle" || status == "offline" || status == "dnd"))
                        {
                            throw new ArgumentException(Localization.T("无效的状态。"));
                        }
                        if (status == "idle" && !mainWindow.SupportsServerFeature("manualIdlePresence"))
                        {
                            throw new InvalidOperationException(Localization.T("当前服务器尚不支持手动离开状态。"));
                        }
                        connection = mainWindow._server;
                        ownId = mainWindow._ownId;
                        closure.context = mainWindow.CaptureSurfaceContext();
                        closure.generation = mainWindow._cloudAccountGeneration;
                        closure.server = mainWindow._settings.Server;
                        // If an equal request is already pending, the routine returns at once:
                        // nothing is sent and no version is consumed.
                        PresenceRequest presenceRequest = new PresenceRequest(ownId, mainWindow._token, connection, closure.generation, closure.server, status, mainWindow._presenceWriteVersion);
                        if (mainWindow._presencePending.Contains(presenceRequest))
                        {
                            break;
                        }
                        // Each accepted call takes the next write version. Example: call A
                        // takes 5, then call B takes 6 before A's reply arrives; A then sees 5
                        // != 6 and discards its reply.
                        version = mainWindow._presenceWriteVersion + 1;
                        mainWindow._presenceWriteVersion = version;
                        request = presenceRequest with
                        {
                            Intent = version
                        };
                        // Added only after the version bump, so the stored entry carries this
                        // call's Intent.
                        mainWindow._presencePending.Add(request);
                    }
                    try
                    {
                        try
                        {
                            TaskAwaiter<JsonNode> awaiter;
                            if (state == 0 || state == 1)
                            {
                                awaiter = pendingAwaiter;
                                pendingAwaiter = default(TaskAwaiter<JsonNode>);
                                _state = state = -1;
                            }
                            else
                            {
                                // The connection requirement applies only when no mutate
                                // delegate is supplied.
                                if (mutate == null)
                                {
                                    if (connection?.Connected != true)
                                    {
                                        throw new InvalidOperationException(Localization.T("尚未连接服务器。"));
                                    }
                                }
                                if (mutate != null)
                                {
                                    // The two sources use separate step values, but both
                                    // resume through the same branch above.
                                    awaiter = mutate(status).GetAwaiter();
                                    if (!awaiter.IsCompleted)
                                    {
                                        _state = state = 0;
                                        pendingAwaiter = awaiter;
                                        _builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                        return;
                                    }
                                }
                                else
                                {
                                    awaiter = connection.MutateAsync("users.setPresence", new
                                    {
                                        status = status
                                    }).GetAwaiter();
                                    if (!awaiter.IsCompleted)
                                    {
                                        _state = state = 1;
                                        pendingAwaiter = awaiter;
                                        _builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                        return;
                                    }
                                }
                            }
                            JsonNode reply = awaiter.GetResult();
                            // The reply is ignored when the post-await check fails, when a
                            // newer call has taken the version, or when the server no longer
                            // supports manual idle.
                            if (!mainWindow.PresenceClosureCurrent(ref closure) || version != mainWindow._presenceWriteVersion || (status == "idle" && !mainWindow.SupportsServerFeature("manualIdlePresence")))
                            {
                                break;
                            }
                            JsonNode ownUser;
                            if (mainWindow._users.TryGetValue(ownId, out ownUser))
                            {
                                // The status echoed by the server is preferred, and the
                                // requested status is used when the reply is null or has no
                                // status. If the own user is not in _users, nothing is
                                // refreshed.
                                ownUser["status"] = ((reply != null) ? Json.Str(reply["status"], null!) : null) ?? status;
                                mainWindow.RefreshOwnPresence();
                                mainWindow.RefreshMembers();
                            }
                        }
                        catch (Exception) when (!mainWindow.PresenceClosureCurrent(ref closure))
                        {
                        }
                    }
                    finally
                    {
                        // Removes the pending entry only when the routine is not suspended, so
                        // a retry with the same request is suppressed for the whole round
                        // trip.
                        if (state < 0)
                        {
                            mainWindow._presencePending.Remove(request);
                        }
                    }
                }
                while (false);
            }
            catch (Exception exception)
            {
                // Both failure and success reset the captured values and the request before
                // completing the task.
                _state = -2;
                closure = default(PresenceClosure);
                request = null;
                _builder.SetException(exception);
                return;
            }
            _state = -2;
            closure = default(PresenceClosure);
            request = null;
            _builder.SetResult();
        }

        [DebuggerHidden]
        void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
        {
            _builder.SetStateMachine(stateMachine);
        }
    }

    /// <summary>
    /// The member menu's entries for removing or banning a member of the current community, for
    /// a moderator and a target that is neither themself nor the owner; the owner also gets the
    /// ownership transfer.
    /// </summary>
    private void AddCommunityModerationMenu(ContextMenu menu, int userId)
    {
        if (!CanModerateCommunity || IsProtectedCommunityTarget(userId)) return;
        AddMenu(menu, T("移出服务器成员"), () => ShowCommunityModerationAsync(userId, false));
        AddMenu(menu, T("封禁服务器成员"), () => ShowCommunityModerationAsync(userId, true));
        if (CanTransferCommunityTo(userId)) AddMenu(menu, T("转移服务器所有权"), () => ShowCommunityOwnershipTransfer(userId));
    }

    /// <summary>
    /// The current community's owner and the user themself cannot be removed or banned.
    /// </summary>
    private bool IsProtectedCommunityTarget(int userId) =>
        userId == _ownId || CurrentModerationCommunity is { } community && Json.Int(community["ownerId"]) == userId;

    /// <summary>
    /// Opens the remove or ban dialog for a member (communities.kick / communities.ban); the work
    /// is the state machine ShowCommunityModerationStateMachine below. queryRoles and mutate replace the server calls when given.
    /// </summary>
    private Task ShowCommunityModerationAsync(int userId, bool ban, Func<Task<JsonNode>>? queryRoles = null,
        Func<string, JsonObject, Task>? mutate = null)
    {
        var machine = new ShowCommunityModerationStateMachine { _window = this, userId = userId, ban = ban, queryRoles = queryRoles, mutate = mutate, _builder = AsyncTaskMethodBuilder.Create(), _state = -1 };
        machine._builder.Start(ref machine);
        return machine._builder.Task;
    }

    private sealed partial class CommunityModerationDialog
    {
        public MainWindow window = null!;
        public int account;
        public int communityId;
        public ServerConnection? connection;
        public Border? host;
        public int userId;
        public bool ban;
        public Func<Task<JsonNode>>? queryRoles;
        public Func<string, JsonObject, Task>? mutate;
        public HashSet<int> targetRoles = [];
        public TextBox? reason;

        /// <summary>
        /// The dialog stays valid only while the own id, selected community, connection object
        /// and modal host are the ones it opened with and CanModerateCommunity still holds.
        /// </summary>
        internal bool IsCurrent() => window._ownId == account && window._communityId == communityId
            && ReferenceEquals(window._server, connection) && ReferenceEquals(window._modalHost, host) && window.CanModerateCommunity;
        internal Task Reopen() => window.ShowCommunityModerationAsync(userId, ban, queryRoles, mutate);
        internal bool IsTarget(JsonNode? member) => member != null && Json.Int(member["userId"]) == userId;
        /// <summary>
        /// A null role maps to id 0, so it matches only if targetRoles contains 0.
        /// </summary>
        internal bool IsTargetRole(JsonNode? role) => targetRoles.Contains(role != null ? Json.Int(role["id"]) : 0);
        internal async Task Submit()
        {
            // Rights are rechecked at submit time, not only when the dialog opened; a failed
            // check throws before any request is sent.
            if (!IsCurrent() || window.IsProtectedCommunityTarget(userId)) throw new InvalidOperationException(T("服务器或成员管理权限已变化，请重新打开。"));
            var payload = new JsonObject { ["communityId"] = communityId, ["userId"] = userId };
            // Only bans carry a reason, trimmed; a kick payload holds just the two ids.
            if (ban) payload["reason"] = reason.Text.Trim();
            string method = ban ? "communities.ban" : "communities.kick";
            // An injected mutate replaces the connection call and also skips the structure
            // refresh at the end.
            if (mutate != null) await mutate(method, payload);
            else await connection.MutateAsync(method, payload);
            // Returning here skips closing the modal and the success notice.
            if (!IsCurrent()) return;
            window.CloseModal();
            window.Notice(ban ? T("已封禁此服务器成员。") : T("已移出此服务器。"), NoticeKind.Success);
            if (mutate == null) await window.RefreshStructureAsync();
        }
        internal Task Cancel()
        {
            window.CloseModal();
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Opens a modal to remove or ban a member, and offers confirmation only when the role
    /// check allows it.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct ShowCommunityModerationStateMachine : IAsyncStateMachine
    {
        /// <summary>
        /// Step marker: 0 means waiting on queryRoles, 1 means waiting on the server query, -2
        /// means finished.
        /// </summary>
        public int _state;

        public AsyncTaskMethodBuilder _builder;

        public MainWindow _window;

        public int userId;

        public bool ban;

        public Func<Task<JsonNode>> queryRoles;

        public Func<string, JsonObject, Task> mutate;

        private CommunityModerationDialog closure;

        private StackPanel panel;

        private TaskAwaiter<JsonNode> pendingAwaiter;

        void IAsyncStateMachine.MoveNext()
        {
            int state = _state;
            MainWindow mainWindow = _window;
            try
            {
                do
                {
                    if ((uint)state > 1u)
                    {
                        closure = new CommunityModerationDialog();
                        closure.window = _window;
                        closure.userId = userId;
                        closure.ban = ban;
                        closure.queryRoles = queryRoles;
                        closure.mutate = mutate;
                        // Refuses before any modal opens when moderation is not allowed or the
                        // target is protected.
                        if (!mainWindow.CanModerateCommunity || mainWindow.IsProtectedCommunityTarget(closure.userId))
                        {
                            throw new InvalidOperationException(Localization.T("当前不能管理此服务器成员。"));
                        }
                        // Values are captured before the await so that IsCurrent can test them after
                        // it.
                        closure.communityId = mainWindow._communityId;
                        closure.connection = mainWindow._server;
                        closure.account = mainWindow._ownId;
                        string header = (closure.ban ? Localization.T("封禁此服务器成员") : Localization.T("移出此服务器"));
                        panel = mainWindow.OpenModal(header, 480.0);
                        closure.host = mainWindow._modalHost;
                        // A placeholder label shown while the role data loads; the panel is
                        // cleared before any result is shown.
                        UiKit.Label(panel, Localization.T("正在核对成员等级…"));
                    }
                    JsonNode result;
                    try
                    {
                        TaskAwaiter<JsonNode> awaiter;
                        if (state == 0 || state == 1)
                        {
                            awaiter = pendingAwaiter;
                            pendingAwaiter = default(TaskAwaiter<JsonNode>);
                            _state = state = -1;
                        }
                        else if (closure.queryRoles != null)
                        {
                            awaiter = closure.queryRoles().GetAwaiter();
                            if (!awaiter.IsCompleted)
                            {
                                _state = state = 0;
                                pendingAwaiter = awaiter;
                                _builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            if (closure.connection?.Connected != true)
                            {
                                throw new InvalidOperationException(Localization.T("尚未连接服务器。"));
                            }
                            awaiter = closure.connection.QueryAsync("communities.roles.list", new
                            {
                                communityId = closure.communityId
                            }).GetAwaiter();
                            if (!awaiter.IsCompleted)
                            {
                                _state = state = 1;
                                pendingAwaiter = awaiter;
                                _builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                return;
                            }
                        }
                        result = awaiter.GetResult();
                    }
                    catch (Exception ex)
                    {
                        // A failed lookup clears the panel and shows the error with a retry
                        // button, but only while IsCurrent passes; either way the routine stops.
                        if (closure.IsCurrent())
                        {
                            panel.Children.Clear();
                            UiKit.ShowError(panel, ex);
                            UiKit.Button(panel, Localization.T("重试"), closure.Reopen);
                        }
                        break;
                    }
                    if (!closure.IsCurrent())
                    {
                        break;
                    }
                    // Role ids from the assignments accepted by IsTarget; a null result gives an
                    // empty set.
                    closure.targetRoles = ((result == null) ? null : Json.Arr(result["assignments"]).Where(closure.IsTarget).Select((JsonNode a) => Json.Int(a["roleId"])))?.ToHashSet() ?? new HashSet<int>();
                    // Highest position among the roles accepted by IsTargetRole, or 0 when none match.
                    // Example: positions 3 and 7 give 7.
                    int targetPosition = ((result != null) ? Json.Arr(result["roles"]).Where(closure.IsTargetRole).Select((JsonNode r) => Json.Int(r["position"])).DefaultIfEmpty().Max() : 0);
                    panel.Children.Clear();
                    // Denied by default. A null result, or a target that became protected
                    // meanwhile, stays denied.
                    bool allowed = false;
                    if (result != null && !mainWindow.IsProtectedCommunityTarget(closure.userId))
                    {
                        JsonNode community = mainWindow.CurrentModerationCommunity;
                        int? ownerId = (community != null) ? Json.Int(community["ownerId"]) : null;
                        // The community owner may always proceed; anyone else needs an own
                        // position strictly above the target's. Example: target 7 with own 7
                        // is refused, while own 8 is allowed.
                        allowed = ownerId == mainWindow._ownId || targetPosition < Json.Int(result["ownPosition"]);
                    }
                    if (!allowed)
                    {
                        UiKit.Label(panel, Localization.T("无法管理同级、更高等级或受保护的成员。"));
                        break;
                    }
                    UiKit.Heading(panel, mainWindow.UserName(closure.userId), closure.ban ? Localization.T("仅封禁当前服务器。此成员将被移出并无法再次加入，其他服务器和平台账号不受影响。") : Localization.T("仅移出当前服务器并断开这里的语音。此成员以后仍可以重新加入。"));
                    // The reason input exists only for a ban; for a removal it stays null.
                    closure.reason = (closure.ban ? UiKit.Input(panel, Localization.T("封禁原因（可选）"), "", 500, multiline: true) : null);
                    // The confirm button runs Submit and is styled red with white text to mark a
                    // destructive action.
                    Button button = UiKit.Button(panel, closure.ban ? Localization.T("确认封禁此服务器成员") : Localization.T("确认移出此服务器"), closure.Submit);
                    button.Background = UiKit.Brush("#DA373C");
                    button.Foreground = Brushes.White;
                    UiKit.Button(panel, Localization.T("取消"), closure.Cancel);
                    // Focus goes to the reason box when one exists, otherwise to the confirm
                    // button.
                    if (closure.reason != null)
                    {
                        closure.reason.Focus();
                    }
                    else
                    {
                        button.Focus();
                    }
                }
                while (false);
            }
            catch (Exception exception)
            {
                // Clears the captured values and the panel reference on both failure and
                // success paths.
                _state = -2;
                closure = null;
                panel = null;
                _builder.SetException(exception);
                return;
            }
            _state = -2;
            closure = null;
            panel = null;
            _builder.SetResult();
        }

        [DebuggerHidden]
        void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
        {
            _builder.SetStateMachine(stateMachine);
        }
    }

    /// <summary>
    /// One choice of a modal: a button with the icon and the text that runs the action.
    /// </summary>
    private void Option(Panel panel, string icon, string text, Action action)
    {
        var button = UiKit.Button(panel, text, action, false);
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(new VoiceIcon { Kind = icon, Width = 18, Height = 18, Margin = new Thickness(0, 0, 10, 0) });
        content.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        button.Content = content;
    }

    /// <summary>
    /// The create-server form's input: the trimmed name, which must not be empty, and the
    /// description as typed.
    /// </summary>
    private sealed record ServerNameInput(string RawName, string Description)
    {
        public string Name => RawName.Trim();
        public bool IsOk => Name.Length > 0;
        public string Message => Localization.T("给这段新的相聚取个名字。");
    }

    /// <summary>
    /// The community's ban list page: ModerationBansController reads communities.getBans page by
    /// page and lifts bans through communities.unban.
    /// </summary>
    private Task RenderCommunityBansAsync(Panel panel, int communityId)
    {
        UiKit.Heading(panel, T("服务器封禁名单"));
        var bans = new ModerationBansController
        {
            app = this, account = _ownId, connection = _server, communityId = communityId,
            generation = _settingsFormGeneration, status = UiKit.Text("", 12, "#B5BAC1"), rows = new StackPanel(), seen = []
        };
        panel.Children.Add(bans.status);
        panel.Children.Add(bans.rows);
        bans.more = UiKit.Button(panel, T("加载更多"), bans.LoadMoreAsync, false);
        bans.more.Visibility = Visibility.Collapsed;
        // A permission change empties the list while the rights are checked again, and the
        // structure refresh that follows reloads it (or shows that the rights are gone).
        _invalidateCommunityBans = bans.ResetForAsynchronousQuery;
        _reloadCommunityBans = bans.InitializeAsync;
        return bans.InitializeAsync();
    }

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

    /// <summary>
    /// Reports the outcome of a settings action as a notice: its title, then the detail.
    /// </summary>
    private void Error(string title, string message) =>
        Notice(string.IsNullOrEmpty(message) ? title : title + " · " + message);

    /// <summary>
    /// Replaces the community's icon (square crop) or banner with a chosen picture through
    /// communities.changeImage, shows it in the frame and refreshes the structure; a cancelled
    /// choice changes nothing.
    /// </summary>
    private async Task ReplaceCommunityImage(int communityId, string target, Grid frame)
    {
        var changed = await ChangeImageAsync(target == "icon",
            id => _server!.MutateAsync("communities.changeImage", new { communityId, target, fileId = id }));
        if (changed is null) return;
        if (frame.Children.OfType<RemoteImage>().FirstOrDefault() is { } preview) preview.Source = changed;
        await RefreshStructureAsync();
    }

    /// <summary>
    /// Removes the community's icon or banner through communities.changeImage without a file; the
    /// frame falls back to the default look.
    /// </summary>
    private async Task RemoveCommunityImage(int communityId, string target, Grid frame)
    {
        if (!await RemoveImageAsync(() => _server!.MutateAsync("communities.changeImage", new { communityId, target }))) return;
        if (frame.Children.OfType<RemoteImage>().FirstOrDefault() is { } preview) { preview.File = null; preview.Source = null; }
        await RefreshStructureAsync();
    }

    /// <summary>
    /// The row of the role list under the pointer during a drag; below the last row, the end.
    /// </summary>
    private static int GetDropIndex(ListBox list, DragEventArgs e)
    {
        for (var index = 0; index < list.Items.Count; index++)
            if (list.Items[index] is ListBoxItem row && row.IsVisible && e.GetPosition(row).Y < row.ActualHeight)
                return index;
        return Math.Max(0, list.Items.Count - 1);
    }

    /// <summary>
    /// Shows the ranks in their slots while a role is dragged: the rows keep the list's ranks from
    /// highest to lowest, so each row reads the rank it will hold once the drop is saved.
    /// </summary>
    private static void RefreshRoleListOrder(ListBox list)
    {
        var rows = list.Items.OfType<ListBoxItem>().ToArray();
        var ranks = rows.Select(row => Json.Int((row.Tag as JsonNode)?["position"], 0)).OrderByDescending(rank => rank).ToArray();
        for (var index = 0; index < rows.Length; index++)
            if (rows[index].Content is Border { Child: StackPanel { Children.Count: > 1 } content } && content.Children[1] is TextBlock level)
                level.Text = T("等级") + " " + ranks[index];
    }

    /// <summary>
    /// The default member permissions page: the community's default channel permissions as
    /// checks, saved through communities.roles.updateDefaults (RenderCommunityRolesAsync), which
    /// returns to the roles page.
    /// </summary>
    private void EditDefaultPermissions(int communityId, JsonNode data)
    {
        var page = BeginSettingsPage(T("社区身份组"));
        UiKit.Heading(page, T("默认成员权限"), T("这些权限作为当前社区成员的基础权限，频道覆盖可以进一步调整。"));
        var checks = RenderBasePermissionChecks(page, data, data["defaultChannelPermissions"]);
        UiKit.Button(page, T("保存更改"), () => RenderCommunityRolesAsync(communityId, checks), true);
        RememberCommunitySettingsInputs();
    }

    /// <summary>
    /// Opens a community from the directory: the structure is read again so a community just
    /// joined is listed, the modal closes and the community is selected.
    /// </summary>
    private async Task OpenCommunity(int communityId)
    {
        await RefreshStructureAsync();
        CloseModal();
        CommunityList.SelectedItem = _vm.Communities.FirstOrDefault(c => c.Id == communityId);
    }
}
