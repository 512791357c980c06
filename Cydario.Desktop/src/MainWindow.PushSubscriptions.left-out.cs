// Left out of the build (see the README): copies of MainWindow members from MainWindow.PushSubscriptions.cs
// that another file builds. Kept here unchanged so that no line of the first commit is lost.

namespace Cydario.Desktop;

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

    /// <summary>
    /// Unknown ids and users without a name fall back to the localized "user" prefix followed by
    /// the id.
    /// </summary>
    string UserName(int id) => _users.TryGetValue(id, out var user)
        ? Json.Str(user["name"], Localization.T("用户 ") + id) : Localization.T("用户 ") + id;
}
