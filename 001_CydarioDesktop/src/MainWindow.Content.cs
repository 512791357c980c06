/*
 * Registers the window's handlers for every server push topic on a connection, retries a dropped
 * signalling connection with growing pauses, and turns user ids into display names from the local
 * user cache. SubscribeAsync starts most subscriptions at once and only then adds the private-call
 * and scheduled-event subscriptions, one after the other. Two topics are subscribed only when a
 * server capability allows them. ReconnectAsync reconnects to the current server origin and, once
 * its retries end, tears down media that closed on its own during the outage. UserName reads the
 * same _users cache that the users.* handlers fill and prune.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Threading;
using Cydario.Control;
using Cydario.Core;
using Cydario.Core.Media;
using SIPSorceryMedia.Abstractions;

namespace Cydario.Desktop;

/// <summary>
/// 主窗口的页面渲染与消息操作实现；事件接线保持在 MainWindow.xaml.cs 中集中维护
/// </summary>
public partial class MainWindow
{
    async Task SubscribeAsync(ServerConnection connection)
    {
        // All these subscriptions run concurrently under Task.WhenAll, so if one of them fails the
        // whole await throws and the private-call and scheduled-event subscriptions below are
        // never made.
        await Task.WhenAll(connection.SubscribeAsync("messages.onNew", v => OnMessage(v, false)),
            connection.SubscribeAsync("messages.onUpdate", v => OnMessage(v, true)),
            connection.SubscribeAsync("messages.onThreadReplyCountUpdate", OnThreadReplyCountUpdate),
            connection.SubscribeAsync("categories.onCreate", OnCategoryCreated),
            connection.SubscribeAsync("categories.onUpdate", OnCategoryUpdated),
            connection.SubscribeAsync("categories.onDelete", OnCategoryDeleted),
            connection.SubscribeAsync("channels.onPermissionsUpdate", OnChannelPermissions),
            connection.SubscribeAsync("channels.onReadStateUpdate", OnReadState),
            SubscribeNotificationReadsAsync(connection),
            _serverMentionDeltas ? connection.SubscribeAsync("channels.onReadStateDelta", OnMentionDelta)
                : Task.CompletedTask,
            SupportsServerFeature("messageBookmarks")
                ? connection.SubscribeAsync("messages.onBookmarksChange", OnBookmarksChanged) : Task.CompletedTask,
            connection.SubscribeAsync("roles.onCreate", OnRoleCreated),
            connection.SubscribeAsync("roles.onUpdate", OnRoleUpdated),
            connection.SubscribeAsync("roles.onDelete", OnRoleDeleted),
            connection.SubscribeAsync("emojis.onCreate", OnEmojiCreated),
            connection.SubscribeAsync("emojis.onUpdate", OnEmojiUpdated),
            connection.SubscribeAsync("emojis.onDelete", OnEmojiDeleted),
            connection.SubscribeAsync("messages.onDelete", OnMessageDeleted),
            connection.SubscribeAsync("messages.onTyping", OnTyping),
            connection.SubscribeAsync("communities.onChange", GovernanceEvent),
            connection.SubscribeAsync("channels.onCreate", OnChannelCreated),
            connection.SubscribeAsync("channels.onUpdate", OnChannelUpdated),
            connection.SubscribeAsync("channels.onDelete", OnChannelDeleted),
            connection.SubscribeAsync("users.onJoin", data =>
            {
                // Any membership change drops cached invite state before the member list is
                // redrawn, so invitation controls are recomputed from the new roster.
                _invalidateInvitationAccess?.Invoke();
                _invalidateGeneratedInvite?.Invoke();
                CacheUsers(data["users"]);
                RefreshMembers();
            }),
            connection.SubscribeAsync("users.onLeave", data =>
            {
                _invalidateInvitationAccess?.Invoke();
                _invalidateGeneratedInvite?.Invoke();
                RefreshMembers();
            }),
            connection.SubscribeAsync("users.onUpdate", data =>
            {
                _invalidateInvitationAccess?.Invoke();
                _invalidateGeneratedInvite?.Invoke();
                // users.onUpdate carries a single user object rather than a users array, so it is
                // wrapped in a one-element array to reuse CacheUsers.
                CacheUsers(new JsonArray(data));
                RefreshMembers();
                UpdateMe();
            }),
            connection.SubscribeAsync("users.onCreate", data => CacheUsers(data["users"])),
            connection.SubscribeAsync("users.onDelete", data =>
            {
                // Both the user row and the user's cached permission text are dropped, and
                // GovernanceEvent then runs with no payload.
                int id = Json.Int(data["userId"]);
                _users.TryRemove(id, out _);
                _permissionText.TryRemove(id, out _);
                RefreshMembers();
                GovernanceEvent(null);
            }),
            connection.SubscribeAsync("voice.onJoin", OnVoiceJoin),
            connection.SubscribeAsync("voice.onLeave", OnVoiceLeave),
            connection.SubscribeAsync("voice.onUpdateState", OnVoiceState),
            connection.SubscribeAsync("dms.onConversationOpen", OnDmConversationOpen));
        await SubscribePrivateCallsAsync(connection);
        await SubscribeScheduledEventsAsync(connection);
    }

    async Task ReconnectAsync(
        Func<string, Task>? connect = null,
        Func<TimeSpan, Task>? delay = null,
        Func<bool>? connected = null)
    {
        connect ??= noninteractive => ConnectServerAsync(
            _server!.Origin is { } origin
                ? $"{origin.Scheme}://{origin.Host}{(origin.IsDefaultPort ? "" : ":" + origin.Port)}" : "",
            noninteractive);
        delay ??= Task.Delay;
        connected ??= () => _server?.Connected == true;
        // At most three attempts: the first at once, then after 2 s and 4 s (2^attempt). Each
        // attempt first checks the connected state, so a connection restored elsewhere ends the
        // loop. Exceptions from connect are swallowed and the next attempt follows.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            if (attempt > 0)
            {
                await delay(TimeSpan.FromSeconds(Math.Pow(2, attempt)));
            }
            if (connected())
            {
                break;
            }
            try
            {
                await connect("1");
                if (connected())
                {
                    break;
                }
            }
            catch
            {
            }
        }
        // 如果信令重连期间媒体层因传输断开而自行退出，晚到的重试不应拆掉新的加入流程
        if (_voice is { Closed: true })
        {
            await DisconnectMediaAsync();
        }
    }

    /// <summary>
    /// Unknown ids and users without a name fall back to the localized "user" prefix followed by
    /// the id.
    /// </summary>
    string UserName(int id) => _users.TryGetValue(id, out var user)
        ? Json.Str(user["name"], Localization.T("用户 ") + id) : Localization.T("用户 ") + id;
}
