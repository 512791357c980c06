/*
 * Wires server push events into the main window's state and views. SubscribeAsync registers one
 * handler per event name and wraps each in Ui. Only after every subscription has completed does it
 * restore a private call and subscribe scheduled events. Handlers change shared state such as
 * _users, the message view model and the drawer, and many simply re-read the structure through
 * RefreshStructureAsync. LoadCommunityChannels rebuilds the channel list and picks a selection.
 * While it does, _loadingChannels keeps Channel_Changed from reacting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Interop;
using Cydario.Core;
using Cydario.Core.Media;
using static Cydario.Core.Localization;

namespace Cydario.Desktop;

public partial class MainWindow : Window
{
    private async Task SubscribeAsync(ServerConnection connection)
    {
        // Task.WhenAll issues all subscriptions together. If any of them faults, the await throws
        // and the two follow-up steps below never run.
        await Task.WhenAll(
        connection.SubscribeAsync("messages.onNew", n => Ui(() => OnMessage(n, false))),
        connection.SubscribeAsync("messages.onUpdate", n => Ui(() => OnMessage(n, true))),
        connection.SubscribeAsync("messages.onThreadReplyCountUpdate", n => Ui(() => { if (Json.IntOrNull(n?["replyCount"]) is int count) _vm.Messages.FirstOrDefault(m => m.Id == Json.Int(n?["messageId"]))?.UpdateReplyCount(count); if (Json.Int(n?["messageId"]) == _threadId) _ = LoadThreadAsync(false); })),
        connection.SubscribeAsync("categories.onCreate", _ => Ui(() => Safe(RefreshStructureAsync))),
        connection.SubscribeAsync("categories.onUpdate", _ => Ui(() => Safe(RefreshStructureAsync))),
        connection.SubscribeAsync("categories.onDelete", _ => Ui(() => Safe(RefreshStructureAsync))),
        connection.SubscribeAsync("channels.onPermissionsUpdate", _ => Ui(ChannelPermissionsChanged)),
        connection.SubscribeAsync("channels.onReadStateUpdate", n => Ui(() => ApplyReadStates(n))),
        connection.SubscribeAsync("roles.onCreate", n => Ui(() => ApplyBootstrapItem("roles", n, false))),
        connection.SubscribeAsync("roles.onUpdate", n => Ui(() => ApplyBootstrapItem("roles", n, false))),
        connection.SubscribeAsync("roles.onDelete", n => Ui(() => ApplyBootstrapItem("roles", n, true))),
        connection.SubscribeAsync("emojis.onCreate", n => Ui(() => ApplyBootstrapItem("emojis", n, false))),
        connection.SubscribeAsync("emojis.onUpdate", n => Ui(() => ApplyBootstrapItem("emojis", n, false))),
        connection.SubscribeAsync("emojis.onDelete", n => Ui(() => ApplyBootstrapItem("emojis", n, true))),
        connection.SubscribeAsync("messages.onDelete", n => Ui(() => OnMessageDeleted(n))),
        SupportsServerFeature("messageBookmarks")
            ? connection.SubscribeAsync("messages.onBookmarksChange", n => Ui(() => ApplyBookmarkState(n))) : Task.CompletedTask,
        connection.SubscribeAsync("messages.onTyping", n => Ui(() => ReceiveTyping(n, connection))),
        connection.SubscribeAsync("communities.onChange", _ => Ui(() => Safe(RefreshStructureAsync))),
        connection.SubscribeAsync("channels.onCreate", _ => Ui(() => Safe(RefreshStructureAsync))),
        connection.SubscribeAsync("channels.onUpdate", _ => Ui(() => Safe(RefreshStructureAsync))),
        connection.SubscribeAsync("channels.onDelete", _ => Ui(() => Safe(RefreshStructureAsync))),
        connection.SubscribeAsync("users.onJoin", n => Ui(() =>
        {
            // The whole user object is stored under its id before UpdateUserEvent runs, with
            // status defaulting to "online". UpdateUserEvent then finds that same object stored
            // and skips the field merge.
            if (n?["user"] is JsonObject u) { _users[u["id"]!.GetValue<int>()] = u; UpdateUserEvent(u, Json.Str(n?["status"], "online")); }
        })),
        connection.SubscribeAsync("users.onLeave", n => Ui(() => UpdateUserEvent(n, "offline"))),
        connection.SubscribeAsync("users.onUpdate", n => Ui(() => UpdateUserEvent(n, null))),
        connection.SubscribeAsync("users.onCreate", n => Ui(() => UpdateUserEvent(n, null))),
        connection.SubscribeAsync("users.onDelete", n => Ui(() => { if (int.TryParse(n?.ToString(), out int id)) _users.Remove(id); CloseUnavailableProfiles(); RefreshMembers(); })),
        connection.SubscribeAsync("voice.onJoin", n => Ui(() => VoiceUserEvent(n, false))),
        connection.SubscribeAsync("voice.onLeave", n => Ui(() => VoiceUserEvent(n, true))),
        connection.SubscribeAsync("voice.onUpdateState", n => Ui(() => VoiceUserEvent(n, false))),
        connection.SubscribeAsync("dms.onConversationOpen", _ => Ui(() => Safe(RefreshSocialAsync)))
        );

        // This runs only after WhenAll has finished.
        await RestorePrivateCallAsync(connection);
        await SubscribeScheduledEventsAsync(connection);
    }
    /// <summary>
    /// A channel permission change drops what was read under the old rights (polls, voters, bans,
    /// audit, events), reads the structure again, then checks the bookmarks and reloads the open
    /// discussion directory or discussion access under the new rights.
    /// </summary>
    private void ChannelPermissionsChanged()
    {
        _messageChannelPermissionRevision++;
        InvalidatePollAccess();
        _invalidatePollVoters?.Invoke();
        _invalidateCommunityBans?.Invoke();
        _invalidateCommunityAudit?.Invoke();
        _invalidateScheduledEvents?.Invoke();
        // The steps run in order: the structure is re-read before bookmark access and the open
        // drawer are rechecked. The chain is started without awaiting, and false is passed to
        // Safe.
        _ = Safe(async () =>
        {
            await RefreshStructureAsync();
            await RefreshBookmarkAccessAsync();
            // Only the drawer mode currently shown is reloaded, and only if its reload delegate is
            // set.
            if (_drawerMode == "thread-directory" && _reloadThreadDirectory is { } directory) await directory();
            if (_drawerMode == "thread" && _reloadThreadAccess is { } access) await access();
        }, false);
    }
    /// <summary>
    /// A users.* event carries the user (users.onJoin's "user", users.onUpdate, users.onCreate) or, like
    /// users.onDelete, the bare id. Its fields are merged into the stored user in _users, a non-null
    /// status replaces the stored one, and the member list is rebuilt.
    /// </summary>
    private void UpdateUserEvent(JsonNode? n, string? status)
    {
        // The payload is either a bare JSON value holding the id or an object with an "id" field.
        var id = n is JsonValue ? Json.Int(n) : Json.Int(n?["id"]);
        // Non-positive ids are ignored, so nothing is stored or refreshed for them.
        if (id <= 0) return;
        // An unknown user starts as a stub object that holds only its id.
        var user = _users.TryGetValue(id, out var known) ? known : new JsonObject { ["id"] = id };
        // Values are deep-cloned because a System.Text.Json node can belong to only one parent.
        // The reference check skips merging when n is already the stored object.
        if (!ReferenceEquals(user, n) && n is JsonObject fields)
            foreach (var (key, value) in fields) user[key] = value?.DeepClone();
        // A null status keeps the stored one. users.onLeave passes "offline", which overwrites it.
        if (status != null) user["status"] = status;
        _users[id] = user;
        RefreshMembers();
        RefreshVoiceLabels();
        // Reaction tooltips read names through UserName, so a renamed user is shown at once.
        if (n?["name"] is not null) foreach (var message in _vm.Messages.Concat(_threadMessages)) message.RefreshReactionNames();
        ScheduleCustomStatusExpiry();
    }

    /// <summary>
    /// An unknown user, or one without a name, falls back to the translated prefix followed by the
    /// id. For id 7 that gives the prefix then "7".
    /// </summary>
    private string UserName(int id) => _users.TryGetValue(id, out var u) ? Json.Str(u?["name"], T("用户 ") + id) : T("用户 ") + id;

    private void LoadCommunityChannels()
    {
        RefreshCommunityImages();
        RememberComposerDraft();
        UpdateSidebarActions();
        // The flag covers the selection changes raised by Clear and by setting SelectedItem, so
        // Channel_Changed ignores them.
        _loadingChannels = true;
        _vm.Channels.Clear();
        // Keeps this community's non-DM channels and orders them by their category's position,
        // then by their own position. A channel whose category is missing sorts as category
        // position 0. Channels in a category at position 1 therefore come before those in one at
        // position 2.
        foreach (var c in _allChannels.Where(c => Json.Int(c["communityId"]) == _communityId && !Json.Bool(c["isDm"])).OrderBy(c =>
            Json.Arr(_bootstrap?["categories"]).FirstOrDefault(g => Json.Int(g?["id"]) == Json.Int(c["categoryId"])) is { } g ? Json.Int(g["position"]) : 0).ThenBy(c => Json.Int(c["position"])))
        {
            var item = ChannelItem.From(c);
            item.CategoryName = Json.Str(Json.Arr(_bootstrap?["categories"]).FirstOrDefault(g => Json.Int(g?["id"]) == item.CategoryId)?["name"], T("频道"));
            // The unread badge text is the count when it is above zero, otherwise empty.
            item.Unread = _unread.GetValueOrDefault(item.Id) is > 0 and var unread ? unread.ToString() : "";
            _vm.Channels.Add(item);
        }
        RefreshVoiceLabels();
        // Preference order: the current channel, then the channel remembered for this community
        // (or the global LastChannel), then the first non-voice channel, then any channel.
        var selected = _vm.Channels.FirstOrDefault(c => c.Id == _channelId) ?? _vm.Channels.FirstOrDefault(c => c.Id == _settings.LastCommunityChannels.GetValueOrDefault(_communityId, _settings.LastChannel))
            ?? _vm.Channels.FirstOrDefault(c => !c.IsVoice) ?? _vm.Channels.FirstOrDefault();
        ChannelList.SelectedItem = selected;
        _loadingChannels = false;
        // Because the flag suppressed the change event, selection is applied here, but only when
        // it moves to a different channel.
        if (selected != null && selected.Id != _channelId) Safe(() => SelectChannelAsync(selected));
        // With no channels at all, the id, draft and message list are cleared.
        if (selected is null)
        {
            _channelId = 0;
            RestoreComposerDraft(new ComposerDraft());
            _vm.Messages.Clear(); UpdateEmpty();
        }
    }

    private async void Channel_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_loadingChannels && ChannelList.SelectedItem is ChannelItem channel)
            await Safe(() => SelectChannelAsync(channel));
    }

    private string CommunityRoleColor(int userId, int communityId)
    {
        // With no community, a fixed default colour is returned.
        if (communityId <= 0) return "#DADAE0";
        var community = Json.Arr(_bootstrap?["communities"]).FirstOrDefault(c => c != null && Json.Int(c["id"]) == communityId);
        // Role colours are keyed by the user id as a string. A missing entry passes "" and a
        // missing map passes null to DisplayRoleColor.
        return DisplayRoleColor(community?["memberRoleColors"] is { } colors ? Json.Str(colors[userId.ToString()], "") : null);
    }
}
