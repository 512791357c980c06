/*
 * Turns live server events into changes to the open chat window's state and builds the rows it
 * shows. Most small classes hold one event payload plus a link back to the window, and run one
 * handler. Handlers for presence, lost access and permission changes first check that the event's
 * connection is still the window's current server, so late events from a replaced connection are
 * dropped. Other classes are guards that a load or send still matches the current session,
 * account, server, channel and load generation, along with predicates and the builder for
 * member-list rows.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Cydario.Core;
using NetSocket = System.Net.Sockets.Socket;
using WinDrawing = System.Drawing;
using WinDrawingImaging = System.Drawing.Imaging;
using WinForms = System.Windows.Forms;
namespace Cydario.Desktop;

#pragma warning disable WPF0001
#pragma warning disable WPF0003
public partial class MainWindow
{
    private sealed partial class MessageDeletedEvent
    {
        internal void Handle()
        {
            // The channel is read first so that events for a channel whose access was revoked
            // return before anything, including the sync record, is touched.
            var channelId = Json.Int(n?["channelId"]);
            if (this.scope.window.MessageChannelRevoked(channelId))
            {
                return;
            }
            // The sync event is recorded before any local state changes, and only for channels
            // that are still readable.
            this.scope.window.RememberSyncEvent(n);
            var id = Json.Int(n?["messageId"]);
            // A null payload falls back to the open channel, so the cleanup calls below always get
            // a channel id to work on.
            var channel = n == null ? this.scope.window._channelId : Json.Int(n["channelId"]);
            // The bookmark, change-log, sidebar, reply-target, thread-root and attachment updates
            // all run before the rows are removed, so they still see the deleted message.
            this.scope.window.BookmarkMessageDeleted(id);
            this.scope.window._messageChanges.Record(channel, id, null, false);
            this.scope.window.RemoveSidebarDiscussion(channel, id);
            this.scope.window.MarkDeletedReplyTarget(channel, id);
            this.scope.window.HandleOpenThreadRootDeletion(channel, id);
            this.scope.window.ReconcileOpenAttachment(channel, id);
            // Only the first row with this id is removed, both here and in the thread list below.
            var message=this.scope.window._vm.Messages.FirstOrDefault(m=>m.Id==id);
            if(message!=null)
            {
                this.scope.window._vm.Messages.Remove(message);
            }
            var threadMessage=this.scope.window._threadMessages.FirstOrDefault(m=>m.Id==id);
            if(threadMessage!=null)
            {
                this.scope.window._threadMessages.Remove(threadMessage);
            }
            // Runs after both lists have changed so the empty state matches the final row counts.
            this.scope.window.UpdateEmpty();
        }
    }
    private sealed class MessageIdFilter
    {
        public int id;
        internal bool IsMessage(MessageItem m)
        {
            return m.Id == id;
        }
        internal bool IsThreadMessage(MessageItem m)
        {
            return m.Id == id;
        }
    }
    private sealed class TypingEvent
    {
        public JsonNode n;
        public ServerEventScope scope;
        internal void Handle()
        {
            // The connection is passed along with the payload, which lets ReceiveTyping judge
            // whether the event is still from the current server.
            scope.window.ReceiveTyping(n, scope.connection);
        }
    }
    private sealed class ChannelAccessRevokedEvent
    {
        public JsonNode n;
        public ServerEventScope scope;
        internal void Handle()
        {
            if (!ReferenceEquals(scope.window._server, scope.connection))
            {
                return;
            }

            // The payload may be a bare channel id or an object with an "id" field, so both shapes
            // are accepted. The channel is revoked first so that the refreshes below already treat
            // it as unreadable.
            scope.window.RevokeMessageChannel(n is JsonValue ? Json.Int(n, 0) : Json.Int(n?["id"]));
            // After a revoke, the cached bookmark, poll, ban, audit and scheduled-event data may
            // include content from the lost channel, so all of it is refreshed or marked stale.
            scope.window.RefreshBookmarkAccessAsync();
            scope.window.InvalidatePollAccess();
            scope.window._invalidatePollVoters?.Invoke();
            scope.window._invalidateCommunityBans?.Invoke();
            scope.window._invalidateCommunityAudit?.Invoke();
            scope.window._invalidateScheduledEvents?.Invoke();
            scope.window.Safe(Localization.T("刷新服务器和频道列表"), scope.window.RefreshStructureAsync);
        }
    }
    private sealed class UserJoinedEvent
    {
        public JsonNode n;
        public ServerEventScope scope;
        internal void Handle()
        {
            if (ReferenceEquals(scope.window._server, scope.connection))
            {
                // A missing status and an empty string both end up as "online". For example, a
                // status of "" has length 0, so the fallback is used.
                scope.window.UpdateUserEvent(n, Json.Str(n?["status"], "online").Length > 0 ? Json.Str(n?["status"], "online") : "online");
            }
        }
    }
    private sealed class NewMessageEvent
    {
        public JsonNode n;
        public ServerEventScope scope;
        internal void Handle()
        {
            scope.window.OnMessage(n);
        }
    }
    private sealed class UserLeftEvent
    {
        public JsonNode n;
        public ServerEventScope scope;
        internal void Handle()
        {
            if (ReferenceEquals(scope.window._server, scope.connection))
            {
                scope.window.UpdateUserEvent(n, "offline");
            }
        }
    }
    private sealed class UserUpdatedEvent
    {
        public JsonNode n;
        public ServerEventScope scope;
        internal void Handle()
        {
            if (ReferenceEquals(scope.window._server, scope.connection))
            {
                scope.window.UpdateUserEvent(n);
            }
        }
    }
    private sealed class UserCreatedEvent
    {
        public JsonNode n;
        public ServerEventScope scope;
        internal void Handle()
        {
            if (ReferenceEquals(scope.window._server, scope.connection))
            {
                scope.window.UpdateUserEvent(n);
            }
        }
    }
    private sealed class UserDeletedEvent
    {
        public JsonNode n;
        public ServerEventScope scope;
        internal void Handle()
        {
            if (!ReferenceEquals(scope.window._server, scope.connection))
            {
                return;
            }

            // As with channel revokes, the removed user's id arrives either as a bare value or as
            // an object with an "id" field.
            scope.window._users.Remove(n is JsonValue ? Json.Int(n, 0) : Json.Int(n?["id"]));
            // Profiles are closed before the member list and social rows are rebuilt, so no view
            // still shows the removed user.
            scope.window.CloseUnavailableProfiles();
            scope.window.RefreshMembers();
            scope.window.RefreshSocialRows();
        }
    }
    private sealed class VoiceJoinEvent
    {
        public JsonNode n;
        public ServerEventScope scope;
        internal void Handle()
        {
            scope.window.VoiceUserEvent(n, false);
        }
    }
    private sealed class VoiceLeaveEvent
    {
        public JsonNode n;
        public ServerEventScope scope;
        internal void Handle()
        {
            scope.window.VoiceUserEvent(n, true);
        }
    }
    private sealed class VoiceStateEvent
    {
        public JsonNode n;
        public ServerEventScope scope;
        internal void Handle()
        {
            scope.window.VoiceUserEvent(n, false);
        }
    }
    private sealed class MessageUpdatedEvent
    {
        public JsonNode n;
        public ServerEventScope scope;
        internal void Handle()
        {
            scope.window.OnMessage(n, true);
        }
    }
    private sealed class ThreadReplyCountEvent
    {
        public JsonNode n;
        public ServerEventScope scope;
        internal void Handle()
        {
            scope.window.ApplyThreadReplyCountEvent(n);
        }
    }
    private sealed class ChannelPermissionsEvent
    {
        public JsonNode n;
        public ServerEventScope scope;
        internal void Handle()
        {
            if (!ReferenceEquals(scope.window._server, scope.connection))
            {
                return;
            }

            // Discussion permissions are applied before the cache refreshes, so those refreshes
            // run against the new rights.
            scope.window.ApplyImmediateDiscussionPermissions(n);
            scope.window.RefreshBookmarkAccessAsync();
            scope.window.InvalidatePollAccess();
            scope.window._invalidatePollVoters?.Invoke();
            scope.window._invalidateCommunityBans?.Invoke();
            scope.window._invalidateCommunityAudit?.Invoke();
            scope.window._invalidateScheduledEvents?.Invoke();
            // Only the drawer that is open is reloaded. The thread view's access reload goes
            // through Safe, while the directory reload is called directly.
            if (scope.window._drawerMode == "thread-directory" && scope.window._reloadThreadDirectory != null)
            {
                scope.window._reloadThreadDirectory();
            }
            if (scope.window._drawerMode == "thread" && scope.window._reloadThreadAccess != null)
            {
                scope.window.Safe(scope.window._reloadThreadAccess);
            }
            scope.window.Safe(Localization.T("刷新服务器和频道列表"), scope.window.RefreshStructureAsync);
        }
    }
    private sealed class ReadStateEvent
    {
        public JsonNode n;
        public ServerEventScope scope;
        internal void Handle()
        {
            // Read-state updates for revoked channels are dropped, so that no unread state comes
            // back for a channel the user can no longer see.
            if (!scope.window.MessageChannelRevoked(Json.Int(n?["channelId"])))
            {
                scope.window.ApplyReadStates(n);
            }
        }
    }
    private sealed class ReadStateDeltaEvent
    {
        public JsonNode n;
        public ServerEventScope scope;
        internal void Handle()
        {
            if (!scope.window.MessageChannelRevoked(Json.Int(n?["channelId"])))
            {
                scope.window.ApplyReadStateDelta(n);
            }
        }
    }
    private sealed class BookmarksEvent
    {
        public JsonNode n;
        public ServerEventScope scope;
        internal void Handle()
        {
            scope.window.ApplyBookmarkState(n);
        }
    }
    private sealed class RoleChangedEvent
    {
        public JsonNode n;
        public ServerEventScope scope;
        internal void Handle()
        {
            scope.window.ApplyBootstrapItem("roles", n, false);
        }
    }
    private sealed class ConnectedCheck
    {
        public Func<bool> connected;
        public MainWindow window;
        internal bool IsConnected()
        {
            // The supplied delegate takes precedence whenever it is set, even when it returns
            // false. Without it the check uses the window's server, and a null server counts as
            // disconnected.
            return connected?.Invoke() ?? window._server?.Connected == true;
        }
    }
    private sealed class ReconnectScope
    {
        /// <summary>
        /// Can change after capture. RenewToken swaps in a renewed token, so code that reads this field
        /// later gets the latest value.
        /// </summary>
        public string token;
        public Func<ServerConnection, Task> resumeThread;
        public ConnectedCheck connectedCheck;
        public Action<string> renewTokenHandler;
        internal void RenewToken(string renewed)
        {
            token = renewed;
        }
    }
    private sealed class ResumeScope
    {
        public Func<ServerConnection, Task> resumeForward;
        public Func<ServerConnection, Task> resumePinned;
        public Func<ServerConnection, Task> resumeInbox;
        public ReconnectScope reconnect;
    }
    private sealed class ReplacementResume
    {
        public ServerConnection replacement;
        public ServerConnection pinnedConnection;
        public ServerConnection inboxConnection;
        public ChannelItem channel;
        public ResumeScope resume;
        /// <summary>
        /// Each method binds one captured connection to its resume delegate, so every resume step
        /// runs against the connection it was created for.
        /// </summary>
        internal Task ResumeForward()
        {
            return resume.resumeForward(replacement);
        }
        internal Task ResumePinned()
        {
            return resume.resumePinned(pinnedConnection);
        }
        internal Task ResumeInbox()
        {
            return resume.resumeInbox(inboxConnection);
        }
        internal Task RecoverVoice()
        {
            // Reaches the window through ResumeScope, ReconnectScope and ConnectedCheck to recover voice for the captured channel,
            // passing false.
            return resume.reconnect.connectedCheck.window.RecoverVoiceAsync(channel, false);
        }
    }
    private sealed class ThreadResume
    {
        public ServerConnection replacement;
        public ReconnectScope reconnect;
        internal Task ResumeThread()
        {
            return reconnect.resumeThread(replacement);
        }
    }
    private sealed class CommunityChannelsScope
    {
        public MainWindow window;
        public ChannelItem selected;
        public Func<JsonNode, bool> communityChannelFilter;
        public Func<JsonNode, int> categoryPositionKey;
        internal bool IsCommunityChannel(JsonNode c)
        {
            // Keeps only non-DM channels of the current community.
            return Json.Int(c["communityId"]) == window._communityId && Json.Bool(c["isDm"]) == false;
        }
        internal int CategoryPosition(JsonNode c)
        {
            // Sorts a channel by its category's position, found by matching the channel's
            // categoryId in the bootstrap "categories" array.
            return Json.Int(Json.Arr(window._bootstrap?["categories"]).FirstOrDefault(g => g != null && Json.Int(g["id"]) == Json.Int(c["categoryId"]))?["position"]);
        }
        internal bool IsOpenChannel(ChannelItem c)
        {
            return c.Id == window._channelId;
        }
        internal bool IsLastChannel(ChannelItem c)
        {
            // Matches the last channel stored for the current community. When that community has
            // no entry, it falls back to the global LastChannel.
            return c.Id == window._settings.LastCommunityChannels.GetValueOrDefault(window._communityId, window._settings.LastChannel);
        }
        internal Task SelectAsync()
        {
            return window.SelectChannelAsync(selected);
        }
    }
    private sealed class ChannelNodeCategoryFilter
    {
        public JsonNode c;
        internal bool IsCategory(JsonNode g)
        {
            return g != null && Json.Int(g["id"]) == Json.Int(c["categoryId"]);
        }
    }
    private sealed class ChannelItemCategoryFilter
    {
        public ChannelItem channel;
        internal bool IsCategory(JsonNode c)
        {
            return c != null && Json.Int(c["id"]) == channel.CategoryId;
        }
    }
    private sealed class ChannelLoadScope
    {
        public ChannelItem channel;
        public SurfaceContext session;
        public MainWindow window;
        public long account;
        public string origin;
        public int generation;
        internal bool IsConversation(JsonNode dm)
        {
            return dm != null && Json.Int(dm["channelId"]) == channel.Id;
        }
        internal bool IsCommunity(JsonNode item)
        {
            return item != null && Json.Int(item["id"]) == channel.CommunityId;
        }
        internal bool LoadCurrent()
        {
            // Used after an async load to drop stale results. Every captured value must still
            // match the window: session, account generation, server, selected channel and load
            // generation. Voice channels skip the VIEW_CHANNEL check, but text channels need it.
            return session.SameSession(window)
                && account == window._cloudAccountGeneration
                && origin == window._settings.Server
                && window._channelId == channel.Id
                && generation == window._loadGeneration
                && (channel.IsVoice || window.ChannelAllows(channel.Id, "VIEW_CHANNEL"));
        }
    }
    private sealed class MessagePageScope
    {
        public MainWindow window;
        public Func<bool> currentGuard;
        internal bool IsListed(MessageItem row)
        {
            // Finds rows that are already present by id. Each call scans the whole message list.
            return window._vm.Messages.Any(old => old.Id == row.Id);
        }
        internal bool IsListedAgain(MessageItem row)
        {
            return window._vm.Messages.Any(old => old.Id == row.Id);
        }
    }
    private sealed class MessagePageLoad
    {
        public SurfaceContext session;
        public long account;
        public string origin;
        public int channel;
        public int generation;
        public int target;
        public MessagePageScope page;
        internal bool PageCurrent()
        {
            // Same staleness checks as a channel load, except readability goes through
            // CanReadMessagePage for the captured channel.
            if (!session.SameSession(this.page.window)
                || account != this.page.window._cloudAccountGeneration
                || origin != this.page.window._settings.Server
                || channel != this.page.window._channelId
                || generation != this.page.window._loadGeneration
                || !this.page.window.CanReadMessagePage(this.channel))
            {
                return false;
            }
            // A missing extra guard counts as a pass, because null compared with false is not
            // equal.
            return this.page.currentGuard?.Invoke() != false;
        }
        internal bool IsNotTarget(MessageItem message)
        {
            return message.Id != this.target;
        }
    }

    private sealed class EarlierMessageFilter
    {
        public MessageItem first;
        internal bool SortsBefore(MessageItem m)
        {
            // Selects messages that sort before first: an earlier createdAt, or the same createdAt
            // with a lower id. For example, if both are at 100 and the ids are 5 and 7, then 5
            // sorts first.
            return Json.Long(m.Data["createdAt"]) < Json.Long(first.Data["createdAt"]) || Json.Long(m.Data["createdAt"]) == Json.Long(first.Data["createdAt"]) && m.Id < first.Id;
        }
    }
    private sealed class CommunityIdFilter
    {
        public int communityId;
        internal bool IsCommunity(JsonNode c)
        {
            return c != null && Json.Int(c["id"]) == this.communityId;
        }
    }
    private sealed class PayloadChannelFilter
    {
        public JsonNode data;
        internal bool IsPayloadChannel(JsonNode c)
        {
            return c != null && Json.Int(c["id"]) == Json.Int(this.data["channelId"]);
        }
    }
    private sealed class IncomingMessageScope
    {
        public JsonNode data;
        public MainWindow window;
        public int channel;
        internal bool IsSidebarRow(DiscussionSidebarItem row)
        {
            return row.Id == Json.Int(data["id"]);
        }
        internal bool IsSameChannel(JsonNode d)
        {
            return d != null && Json.Int(d["channelId"]) == Json.Int(data["channelId"]);
        }
        internal bool IsDmChannel(JsonNode c)
        {
            // Matches the payload's channel only if it is a DM channel.
            return Json.Int(c["id"]) == Json.Int(data["channelId"]) && Json.Bool(c["isDm"]);
        }
        internal bool IsSameMessage(MessageItem m)
        {
            return m.Id == Json.Int(this.data["id"]);
        }
        internal Task ScrollToEndAsync()
        {
            return window.MoveMessageViewportToEndAsync(true);
        }
    }
    private sealed class IncomingMessageMarkRead
    {
        public ThreadReadScope privateThread;
        public IncomingMessageScope incoming;
        internal Task MarkReadAsync()
        {
            // Reads privateThread.Current when the task starts, not when this object was created.
            return incoming.window.MarkChannelReadAsync(incoming.channel, false, null, privateThread.Current);
        }
    }
    private sealed class MessageAuthorFilter
    {
        public int id;
        public Func<MessageItem, bool> byUser;
        internal bool IsByUser(MessageItem m)
        {
            return m.UserId == id;
        }
    }
    private sealed class VoiceChannelUserFilter
    {
        public int id;
        internal bool HasUser(KeyValuePair<int, JsonObject> p)
        {
            return p.Value.ContainsKey(this.id.ToString());
        }
    }
    private sealed class MissingParticipantFilter
    {
        public int[] ids;
        public Func<VoiceParticipantItem, bool> isMissing;
        internal bool IsMissing(VoiceParticipantItem p)
        {
            // Keeps participants whose ids are missing from ids. Each check scans the array.
            return !this.ids.Contains(p.Id);
        }
    }
    private sealed class ParticipantIdFilter
    {
        public int id;
        internal bool IsParticipant(VoiceParticipantItem p)
        {
            return p.Id == id;
        }
    }
    private sealed partial class MessageSendScope
    {
        public MainWindow window;
        public SurfaceContext session;
        public long account;
        public string server;
        public bool forum;
        public ComposerDraft sent;
        public int channel;
        public string html;
        public string sendStep;
        public string forumTitle;
        public string[] forumTags;
        public bool mentionSupport;
        public Func<JsonObject, Task<JsonNode>> sender;
        public string forumTitleDraft;
        internal bool IsOpenChannel(ChannelItem c)
        {
            return c.Id == window._channelId;
        }
        internal bool SendCurrent()
        {
            // Send guard: it checks only session, account generation and server, so switching
            // channels during a send does not cancel it.
            return session.SameSession(window)
                && account == window._cloudAccountGeneration
                && server == window._settings.Server;
        }
    }
}
#pragma warning restore WPF0003
#pragma warning restore WPF0001
