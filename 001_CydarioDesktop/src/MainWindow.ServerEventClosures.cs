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
    private sealed partial class vf
    {
        internal void fve()
        {
            // The channel is read first so that events for a channel whose access was revoked
            // return before anything, including the sync record, is touched.
            var ChannelId = Json.Int(n?["channelId"]);
            if (this.fvd.fsw.MessageChannelRevoked(ChannelId))
            {
                return;
            }
            // The sync event is recorded before any local state changes, and only for channels
            // that are still readable.
            this.fvd.fsw.RememberSyncEvent(n);
            var Id = Json.Int(n?["messageId"]);
            // A null payload falls back to the open channel, so the cleanup calls below always get
            // a channel id to work on.
            var channel = n == null ? this.fvd.fsw._channelId : Json.Int(n["channelId"]);
            // The bookmark, change-log, sidebar, reply-target, thread-root and attachment updates
            // all run before the rows are removed, so they still see the deleted message.
            this.fvd.fsw.BookmarkMessageDeleted(Id);
            this.fvd.fsw._messageChanges.Record(channel, Id, null, false);
            this.fvd.fsw.RemoveSidebarDiscussion(channel, Id);
            this.fvd.fsw.MarkDeletedReplyTarget(channel, Id);
            this.fvd.fsw.HandleOpenThreadRootDeletion(channel, Id);
            this.fvd.fsw.ReconcileOpenAttachment(channel, Id);
            // Only the first row with this id is removed, both here and in the thread list below.
            var message=this.fvd.fsw._vm.Messages.FirstOrDefault(m=>m.Id==Id);
            if(message!=null)
            {
                this.fvd.fsw._vm.Messages.Remove(message);
            }
            var threadMessage=this.fvd.fsw._threadMessages.FirstOrDefault(m=>m.Id==Id);
            if(threadMessage!=null)
            {
                this.fvd.fsw._threadMessages.Remove(threadMessage);
            }
            // Runs after both lists have changed so the empty state matches the final row counts.
            this.fvd.fsw.UpdateEmpty();
        }
    }
    private sealed class vg
    {
        public int id;
        internal bool fvf(MessageItem m)
        {
            return m.Id == id;
        }
        internal bool fvg(MessageItem m)
        {
            return m.Id == id;
        }
    }
    private sealed class vh
    {
        public JsonNode n;
        public uy fvh;
        internal void fvi()
        {
            // The connection is passed along with the payload, which lets ReceiveTyping judge
            // whether the event is still from the current server.
            fvh.fsw.ReceiveTyping(n, fvh.connection);
        }
    }
    private sealed class vi
    {
        public JsonNode n;
        public uy fvj;
        internal void fvk()
        {
            if (!ReferenceEquals(fvj.fsw._server, fvj.connection))
            {
                return;
            }

            // The payload may be a bare channel id or an object with an "id" field, so both shapes
            // are accepted. The channel is revoked first so that the refreshes below already treat
            // it as unreadable.
            fvj.fsw.RevokeMessageChannel(n is JsonValue ? Json.Int(n, 0) : Json.Int(n?["id"]));
            // After a revoke, the cached bookmark, poll, ban, audit and scheduled-event data may
            // include content from the lost channel, so all of it is refreshed or marked stale.
            fvj.fsw.RefreshBookmarkAccessAsync();
            fvj.fsw.InvalidatePollAccess();
            fvj.fsw._invalidatePollVoters?.Invoke();
            fvj.fsw._invalidateCommunityBans?.Invoke();
            fvj.fsw._invalidateCommunityAudit?.Invoke();
            fvj.fsw._invalidateScheduledEvents?.Invoke();
            fvj.fsw.Safe(Localization.T("刷新服务器和频道列表"), fvj.fsw.RefreshStructureAsync);
        }
    }
    private sealed class vj
    {
        public JsonNode n;
        public uy fvl;
        internal void fvm()
        {
            if (ReferenceEquals(fvl.fsw._server, fvl.connection))
            {
                // A missing status and an empty string both end up as "online". For example, a
                // status of "" has length 0, so the fallback is used.
                fvl.fsw.UpdateUserEvent(n, Json.Str(n?["status"], "online").Length > 0 ? Json.Str(n?["status"], "online") : "online");
            }
        }
    }
    private sealed class vk
    {
        public JsonNode n;
        public uy fvn;
        internal void fvo()
        {
            fvn.fsw.OnMessage(n);
        }
    }
    private sealed class vl
    {
        public JsonNode n;
        public uy fvp;
        internal void fvq()
        {
            if (ReferenceEquals(fvp.fsw._server, fvp.connection))
            {
                fvp.fsw.UpdateUserEvent(n, "offline");
            }
        }
    }
    private sealed class vm
    {
        public JsonNode n;
        public uy fvr;
        internal void fvs()
        {
            if (ReferenceEquals(fvr.fsw._server, fvr.connection))
            {
                fvr.fsw.UpdateUserEvent(n);
            }
        }
    }
    private sealed class vn
    {
        public JsonNode n;
        public uy fvt;
        internal void fvu()
        {
            if (ReferenceEquals(fvt.fsw._server, fvt.connection))
            {
                fvt.fsw.UpdateUserEvent(n);
            }
        }
    }
    private sealed class vo
    {
        public JsonNode n;
        public uy fvv;
        internal void fvw()
        {
            if (!ReferenceEquals(fvv.fsw._server, fvv.connection))
            {
                return;
            }

            // As with channel revokes, the removed user's id arrives either as a bare value or as
            // an object with an "id" field.
            fvv.fsw._users.Remove(n is JsonValue ? Json.Int(n, 0) : Json.Int(n?["id"]));
            // Profiles are closed before the member list and social rows are rebuilt, so no view
            // still shows the removed user.
            fvv.fsw.CloseUnavailableProfiles();
            fvv.fsw.RefreshMembers();
            fvv.fsw.RefreshSocialRows();
        }
    }
    private sealed class vp
    {
        public JsonNode n;
        public uy fvx;
        internal void fvy()
        {
            fvx.fsw.VoiceUserEvent(n, false);
        }
    }
    private sealed class vq
    {
        public JsonNode n;
        public uy fvz;
        internal void fwa()
        {
            fvz.fsw.VoiceUserEvent(n, true);
        }
    }
    private sealed class vr
    {
        public JsonNode n;
        public uy fwb;
        internal void fwc()
        {
            fwb.fsw.VoiceUserEvent(n, false);
        }
    }
    private sealed class vs
    {
        public JsonNode n;
        public uy fwd;
        internal void fwe()
        {
            fwd.fsw.OnMessage(n, true);
        }
    }
    private sealed class vt
    {
        public JsonNode n;
        public uy fwf;
        internal void fwg()
        {
            fwf.fsw.ApplyThreadReplyCountEvent(n);
        }
    }
    private sealed class vu
    {
        public JsonNode n;
        public uy fwh;
        internal void fwi()
        {
            if (!ReferenceEquals(fwh.fsw._server, fwh.connection))
            {
                return;
            }

            // Discussion permissions are applied before the cache refreshes, so those refreshes
            // run against the new rights.
            fwh.fsw.ApplyImmediateDiscussionPermissions(n);
            fwh.fsw.RefreshBookmarkAccessAsync();
            fwh.fsw.InvalidatePollAccess();
            fwh.fsw._invalidatePollVoters?.Invoke();
            fwh.fsw._invalidateCommunityBans?.Invoke();
            fwh.fsw._invalidateCommunityAudit?.Invoke();
            fwh.fsw._invalidateScheduledEvents?.Invoke();
            // Only the drawer that is open is reloaded. The thread view's access reload goes
            // through Safe, while the directory reload is called directly.
            if (fwh.fsw._drawerMode == "thread-directory" && fwh.fsw._reloadThreadDirectory != null)
            {
                fwh.fsw._reloadThreadDirectory();
            }
            if (fwh.fsw._drawerMode == "thread" && fwh.fsw._reloadThreadAccess != null)
            {
                fwh.fsw.Safe(fwh.fsw._reloadThreadAccess);
            }
            fwh.fsw.Safe(Localization.T("刷新服务器和频道列表"), fwh.fsw.RefreshStructureAsync);
        }
    }
    private sealed class vv
    {
        public JsonNode n;
        public uy fwj;
        internal void fwk()
        {
            // Read-state updates for revoked channels are dropped, so that no unread state comes
            // back for a channel the user can no longer see.
            if (!fwj.fsw.MessageChannelRevoked(Json.Int(n?["channelId"])))
            {
                fwj.fsw.ApplyReadStates(n);
            }
        }
    }
    private sealed class vw
    {
        public JsonNode n;
        public uy fwl;
        internal void fwm()
        {
            if (!fwl.fsw.MessageChannelRevoked(Json.Int(n?["channelId"])))
            {
                fwl.fsw.ApplyReadStateDelta(n);
            }
        }
    }
    private sealed class vx
    {
        public JsonNode n;
        public uy fwn;
        internal void fwo()
        {
            fwn.fsw.ApplyBookmarkState(n);
        }
    }
    private sealed class vy
    {
        public JsonNode n;
        public uy fwp;
        internal void fwq()
        {
            fwp.fsw.ApplyBootstrapItem("roles", n, false);
        }
    }
    private sealed class vz
    {
        public Func<bool> connected;
        public MainWindow fwr;
        internal bool fws()
        {
            // The supplied delegate takes precedence whenever it is set, even when it returns
            // false. Without it the check uses the window's server, and a null server counts as
            // disconnected.
            return connected?.Invoke() ?? fwr._server?.Connected == true;
        }
    }
    private sealed class wa
    {
        /// <summary>
        /// Can change after capture. fwv swaps in a renewed token, so code that reads this field
        /// later gets the latest value.
        /// </summary>
        public string token;
        public Func<ServerConnection, Task> resumeThread;
        public vz fwt;
        public Action<string> fwu;
        internal void fwv(string renewed)
        {
            token = renewed;
        }
    }
    private sealed class wb
    {
        public Func<ServerConnection, Task> resumeForward;
        public Func<ServerConnection, Task> resumePinned;
        public Func<ServerConnection, Task> resumeInbox;
        public wa fww;
    }
    private sealed class wc
    {
        public ServerConnection replacement;
        public ServerConnection pinnedConnection;
        public ServerConnection inboxConnection;
        public ChannelItem channel;
        public wb fwx;
        /// <summary>
        /// Each method binds one captured connection to its resume delegate, so every resume step
        /// runs against the connection it was created for.
        /// </summary>
        internal Task fwy()
        {
            return fwx.resumeForward(replacement);
        }
        internal Task fwz()
        {
            return fwx.resumePinned(pinnedConnection);
        }
        internal Task fxa()
        {
            return fwx.resumeInbox(inboxConnection);
        }
        internal Task fxb()
        {
            // Reaches the window through wb, wa and vz to recover voice for the captured channel,
            // passing false.
            return fwx.fww.fwt.fwr.RecoverVoiceAsync(channel, false);
        }
    }
    private sealed class wd
    {
        public ServerConnection replacement;
        public wa fxc;
        internal Task fxd()
        {
            return fxc.resumeThread(replacement);
        }
    }
    private sealed class wj
    {
        public MainWindow fxu;
        public ChannelItem selected;
        public Func<JsonNode, bool> fxv;
        public Func<JsonNode, int> fxw;
        internal bool fxx(JsonNode c)
        {
            // Keeps only non-DM channels of the current community.
            return Json.Int(c["communityId"]) == fxu._communityId && Json.Bool(c["isDm"]) == false;
        }
        internal int fxy(JsonNode c)
        {
            // Sorts a channel by its category's position, found by matching the channel's
            // categoryId in the bootstrap "categories" array.
            return Json.Int(Json.Arr(fxu._bootstrap?["categories"]).FirstOrDefault(g => g != null && Json.Int(g["id"]) == Json.Int(c["categoryId"]))?["position"]);
        }
        internal bool fxz(ChannelItem c)
        {
            return c.Id == fxu._channelId;
        }
        internal bool fya(ChannelItem c)
        {
            // Matches the last channel stored for the current community. When that community has
            // no entry, it falls back to the global LastChannel.
            return c.Id == fxu._settings.LastCommunityChannels.GetValueOrDefault(fxu._communityId, fxu._settings.LastChannel);
        }
        internal Task fyb()
        {
            return fxu.SelectChannelAsync(selected);
        }
    }
    private sealed class wk
    {
        public JsonNode c;
        internal bool fyc(JsonNode g)
        {
            return g != null && Json.Int(g["id"]) == Json.Int(c["categoryId"]);
        }
    }
    private sealed class wl
    {
        public ChannelItem channel;
        internal bool fyd(JsonNode c)
        {
            return c != null && Json.Int(c["id"]) == channel.CategoryId;
        }
    }
    private sealed class wn
    {
        public ChannelItem channel;
        public SurfaceContext session;
        public MainWindow fyg;
        public long account;
        public string origin;
        public int generation;
        internal bool fyh(JsonNode dm)
        {
            return dm != null && Json.Int(dm["channelId"]) == channel.Id;
        }
        internal bool fyi(JsonNode item)
        {
            return item != null && Json.Int(item["id"]) == channel.CommunityId;
        }
        internal bool fyj()
        {
            // Used after an async load to drop stale results. Every captured value must still
            // match the window: session, account generation, server, selected channel and load
            // generation. Voice channels skip the VIEW_CHANNEL check, but text channels need it.
            return session.SameSession(fyg)
                && account == fyg._cloudAccountGeneration
                && origin == fyg._settings.Server
                && fyg._channelId == channel.Id
                && generation == fyg._loadGeneration
                && (channel.IsVoice || fyg.ChannelAllows(channel.Id, "VIEW_CHANNEL"));
        }
    }
    private sealed class wo
    {
        public MainWindow fyk;
        public Func<bool> currentGuard;
        internal bool fyl(MessageItem row)
        {
            // Finds rows that are already present by id. Each call scans the whole message list.
            return fyk._vm.Messages.Any(old => old.Id == row.Id);
        }
        internal bool fym(MessageItem row)
        {
            return fyk._vm.Messages.Any(old => old.Id == row.Id);
        }
    }
    private sealed class wp
    {
        public SurfaceContext session;
        public long account;
        public string origin;
        public int channel;
        public int generation;
        public int target;
        public wo fyn;
        internal bool fyo()
        {
            // Same staleness checks as a channel load, except readability goes through
            // CanReadMessagePage for the captured channel.
            if (!session.SameSession(this.fyn.fyk)
                || account != this.fyn.fyk._cloudAccountGeneration
                || origin != this.fyn.fyk._settings.Server
                || channel != this.fyn.fyk._channelId
                || generation != this.fyn.fyk._loadGeneration
                || !this.fyn.fyk.CanReadMessagePage(this.channel))
            {
                return false;
            }
            // A missing extra guard counts as a pass, because null compared with false is not
            // equal.
            return this.fyn.currentGuard?.Invoke() != false;
        }
        internal bool fyp(MessageItem message)
        {
            return message.Id != this.target;
        }
    }

    private sealed class ws
    {
        public MessageItem first;
        internal bool fys(MessageItem m)
        {
            // Selects messages that sort before first: an earlier createdAt, or the same createdAt
            // with a lower id. For example, if both are at 100 and the ids are 5 and 7, then 5
            // sorts first.
            return Json.Long(m.Data["createdAt"]) < Json.Long(first.Data["createdAt"]) || Json.Long(m.Data["createdAt"]) == Json.Long(first.Data["createdAt"]) && m.Id < first.Id;
        }
    }
    private sealed class wt
    {
        public int communityId;
        internal bool fyt(JsonNode c)
        {
            return c != null && Json.Int(c["id"]) == this.communityId;
        }
    }
    private sealed class wu
    {
        public JsonNode data;
        internal bool fyu(JsonNode c)
        {
            return c != null && Json.Int(c["id"]) == Json.Int(this.data["channelId"]);
        }
    }
    private sealed class ww
    {
        public JsonNode data;
        public MainWindow fyw;
        public int channel;
        internal bool fyx(DiscussionSidebarItem row)
        {
            return row.Id == Json.Int(data["id"]);
        }
        internal bool fyy(JsonNode d)
        {
            return d != null && Json.Int(d["channelId"]) == Json.Int(data["channelId"]);
        }
        internal bool fyz(JsonNode c)
        {
            // Matches the payload's channel only if it is a DM channel.
            return Json.Int(c["id"]) == Json.Int(data["channelId"]) && Json.Bool(c["isDm"]);
        }
        internal bool fza(MessageItem m)
        {
            return m.Id == Json.Int(this.data["id"]);
        }
        internal Task fzb()
        {
            return fyw.MoveMessageViewportToEndAsync(true);
        }
    }
    private sealed class wx
    {
        public ThreadReadScope privateThread;
        public ww fzc;
        internal Task fzd()
        {
            // Reads privateThread.Current when the task starts, not when this object was created.
            return fzc.fyw.MarkChannelReadAsync(fzc.channel, false, null, privateThread.Current);
        }
    }
    private sealed class wz
    {
        public int id;
        public Func<MessageItem, bool> fzg;
        internal bool fzh(MessageItem m)
        {
            return m.UserId == id;
        }
    }
    private sealed class xb
    {
        public int id;
        internal bool fzm(KeyValuePair<int, JsonObject> p)
        {
            return p.Value.ContainsKey(this.id.ToString());
        }
    }
    private sealed class xc
    {
        public int[] ids;
        public Func<VoiceParticipantItem, bool> fzn;
        internal bool fzo(VoiceParticipantItem p)
        {
            // Keeps participants whose ids are missing from ids. Each check scans the array.
            return !this.ids.Contains(p.Id);
        }
    }
    private sealed class xd
    {
        public int id;
        internal bool fzp(VoiceParticipantItem p)
        {
            return p.Id == id;
        }
    }
    private sealed partial class xe
    {
        public MainWindow fzq;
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
        internal bool fzr(ChannelItem c)
        {
            return c.Id == fzq._channelId;
        }
        internal bool fzs()
        {
            // Send guard: it checks only session, account generation and server, so switching
            // channels during a send does not cancel it.
            return session.SameSession(fzq)
                && account == fzq._cloudAccountGeneration
                && server == fzq._settings.Server;
        }
    }
}
#pragma warning restore WPF0003
#pragma warning restore WPF0001
