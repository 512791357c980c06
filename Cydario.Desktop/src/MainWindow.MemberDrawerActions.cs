/*
 * Implements moderator actions on members, the attachment list of a thread reply draft, and
 * opening a discussion thread picked in the sidebar. Member actions send a mutation through
 * context.Connection and, after each await, check OperationStillCurrent before touching the UI, so
 * a result that arrives after the user has moved on is dropped. The reply draft is an immutable
 * record on the ThreadReadScope that is replaced with `with` on every edit. Each edit is persisted
 * with StoreThreadReplyQuote and the attachment rows are then rebuilt. Every draft edit is gated
 * by ThreadReplyInputIsActive, so nothing changes while a reply is sending or the scope is stale.
 */
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using Cydario.Core;
using WpfDrawerAlignment = System.Windows.VerticalAlignment;

namespace Cydario.Desktop;

public partial class MainWindow : Window {
    /// <summary>
    /// assigned is the caller's view of whether the member already holds the role. If _users
    /// disagrees, the panel is only redrawn from current data. Otherwise the role is toggled: it is
    /// removed when held and added when not.
    /// </summary>
    async Task ChangeMemberRoleAsync(int userId, int roleId, bool assigned) {
        var roleIds = Json.Arr(_users[userId]["roleIds"]);
        if (roleIds.Any(id => Json.Int(id) == roleId) != assigned) {
            ShowMemberManagement(userId);
            return;
        }
        await context.Connection.MutateAsync(assigned ? "users.removeRole" : "users.addRole", new { userId, roleId });
        if (!OperationStillCurrent()) return;
        Notice(Localization.T("成员身份组已更新。"));
        ShowMemberManagement(userId);
    }
    async Task MoveMemberVoiceChannelAsync(int userId, ComboBox target) {
        await OperationAsync(Localization.T("移动成员"), async () => {
            // These checks run inside the operation, so a missing permission, no selection, or a
            // target that is not a known voice channel ends it without sending anything.
            if (!Can("MOVE_MEMBERS") || target.SelectedItem is not Choice choice || !_vm.Channels.Any(c => c.IsVoice && c.Id == choice.Id)) return;
            await context.Connection.MutateAsync("voice.moveUser", new { userId, channelId = choice.Id });
            if (OperationStillCurrent()) Notice(Localization.T("已移动成员。"));
        });
    }
    async Task KickMemberFromDrawerAsync(int userId, string reason) {
        var submittedReason = reason;
        await OperationAsync(Localization.T("断开此成员的连接…"), async () => {
            await context.Connection.MutateAsync("users.kick", new { userId, reason = submittedReason });
            if (OperationStillCurrent()) CloseDrawer();
        }); 
    }
    async Task BanMemberFromDrawerAsync(int userId, string reason) {
        var submittedReason = reason;
        await OperationAsync(Localization.T("封禁成员"), async () => {
            await context.Connection.MutateAsync("users.ban", new { userId, reason = submittedReason });
            if (OperationStillCurrent()) CloseDrawer();
        });
    }

    async Task LoadDiscussionSidebarAsync(DiscussionSidebarItem item) {
        // The parent must belong to the current community, list this item, and be viewable.
        var parent = _vm.Channels.FirstOrDefault(row => row.Id == item.Parent && row.CommunityId == _communityId);
        if (parent == null || !parent.Discussions.Contains(item) || !ChannelAllows(parent.Id, "VIEW_CHANNEL")) return;
        // Private discussions open through their own path, and this method returns whether or not
        // one opened.
        if (item.IsPrivate) { if (_vm.Channels.FirstOrDefault(row => row.Id == item.Id) is { } privateChannel && CanShowPrivateDiscussion(privateChannel)) await OpenPrivateDiscussionAsync(privateChannel, exactIfLoaded: true); return; }
        if (item.Selected) return;
        // Incrementing the intent makes any earlier, still-running open fail StillDisplayed and
        // stop.
        var session = CaptureSurfaceContext(); var intent = ++_discussionOpenIntent;
        // The open is still wanted only if it is the latest intent, the scope and channel are
        // unchanged, and the item is still a public discussion of the parent.
        bool StillDisplayed() => intent == _discussionOpenIntent && session.SameScope(this) && _channelId == parent.Id && _vm.Channels.Any(row => row.Id == parent.Id && row.Discussions.Any(candidate => !candidate.IsPrivate && candidate.Id == item.Id));
        if (_channelId != parent.Id) await SelectChannelAsync(parent);
        if (!StillDisplayed()) return;
        var query = CaptureThreadQuery();
        // On a forbidden, unauthorized or not-found reply, the stale sidebar entry is removed if
        // the scope is unchanged, and the error is rethrown.
        try { await OpenDirectoryThreadAsync(item.Id, () => query("messages.getOne", new JsonObject { ["messageId"]=item.Id }), query:null, stillDisplayed:StillDisplayed); }
        catch (RpcException ex) when (ex.Code is "FORBIDDEN" or "UNAUTHORIZED" or "NOT_FOUND") { if (session.SameScope(this)) RemoveSidebarDiscussion(parent.Id, item.Id); throw; }
    }
}
