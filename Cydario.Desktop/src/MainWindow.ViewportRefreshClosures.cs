/*
 * Backs the main chat window with small handler objects that hold their state in public fields and
 * expose one method each, used as event handlers or LINQ predicates. Notification and
 * group-mention handlers write the window's settings, save them, then refresh the counts and
 * badges that depend on them. Viewport restore passes compare the channel, load generation and
 * restore counter they captured against the window before scrolling, so a pass stops acting once a
 * newer load or restore starts. Refresh-window rows are filtered to the requested selection,
 * channel and thread, and merged with retained attachment data. The poll editor tracks live
 * permissions, the reply target and send state, and keeps an unconfirmed poll so a retry resends
 * it unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Text.Json.Nodes;
using Cydario.Core;

namespace Cydario.Desktop;

public partial class MainWindow : Window
{
    sealed partial class NotificationModeOption
    {
        /// <summary>
        /// A null mode removes the override entry for target.key, and a value replaces any earlier
        /// one. When target.channel holds, the channel id is also taken out of MutedChannels, so the
        /// chosen mode is stored without a mute entry beside it.
        /// </summary>
        internal void ApplyNotificationMode(object sender, RoutedEventArgs e)
        {
            if (!target.IsCurrent())
                return;
            if (mode is { } value)
                target.window._settings.NotificationOverrides[target.key] = value;
            else
                target.window._settings.NotificationOverrides.Remove(target.key);
            if (target.channel)
                target.window._settings.MutedChannels.Remove(target.id);
            target.window._settings.Save();
            target.window.RefreshNavigationBadges();
        }
    }
    sealed class MentionSuppressionToggle
    {
        public bool everyone; public MenuItem item; public NotificationMenuScope target;
        public MentionSuppressionToggle()
        {
        }
        internal void Toggle(object sender, RoutedEventArgs e)
        {
            if (!target.IsCurrent())
                return;
            // A missing entry starts with both flags false. The with-expression copies the record
            // and changes only the flag this toggle owns, so the other flag is kept: with current
            // (true, false), everyone false and the item checked, the result is (true, true).
            var current = target.window._settings.GroupMentionSuppressions.GetValueOrDefault(target.key) ?? new GroupMentionSuppression(false, false);
            target.window._settings.GroupMentionSuppressions[target.key] = everyone
                ? current with { Everyone = item.IsChecked }
                : current with { Roles = item.IsChecked };
            target.window._settings.Save();
            // Counts are recalculated before the refreshes that follow, so the badges and social
            // rows are built from counts under the new suppression.
            target.window.RecalculateMentionCounts();
            target.window.RefreshNavigationBadges();
            target.window.RefreshSocialRows();
        }
    }
    sealed class ChannelIdMatch
    {
        public int channelId;
        public ChannelIdMatch()
        {
        }
        /// <summary>
        /// Predicate that holds the channel id for searches over JSON rows, matching on the row's
        /// "id".
        /// </summary>
        internal bool Matches(JsonNode item) => Json.Int(item["id"]) == channelId;
    }
    sealed class AttachmentDownloadGuard
    {
        public MainWindow window; public AttachmentItem attachment; public SurfaceContext context; public AttachmentDownloadTransfer transfer;
        public AttachmentDownloadGuard()
        {
        }
        /// <summary>
        /// All three checks must hold. A null RevealCurrent counts as allowed.
        /// </summary>
        internal bool IsAvailable() => context.SameSession(window) && window.CanViewAttachmentSource(attachment, attachment.SourceChannelId) && (attachment.RevealCurrent?.Invoke() ?? true);
        internal void OnProgress(object sender, EventArgs e)
        {
            // This runs on every progress event, so losing the session, view access to the source
            // channel or the reveal state partway through cancels the transfer.
            if (!IsAvailable())
                transfer.CancelUnavailable();
        }
    }
    sealed class TextChannelMatch
    {
        public int channel;
        public TextChannelMatch()
        {
        }
        /// <summary>
        /// Matches only text-style rows: the same id, a type other than "VOICE", and no
        /// privateDiscussion node.
        /// </summary>
        internal bool Matches(JsonNode row) => Json.Int(row["id"]) == channel && Json.Str(row["type"]) != "VOICE" && row["privateDiscussion"] == null;
    }
    sealed class ViewportRestore
    {
        public int channel; public MainWindow window; public int generation; public int restore; public Func<bool> currentGuard; public MessageViewport viewport; public bool openingPage; public bool scrollToLoadedEnd;
        public ViewportRestore()
        {
        }
        /// <summary>
        /// Any channel switch, new load generation or new restore counter makes this snapshot
        /// stale. currentGuard is optional, and null counts as current.
        /// </summary>
        internal bool IsCurrent() => channel == window._channelId && generation == window._loadGeneration && restore == window._messageViewportRestore && (currentGuard?.Invoke() ?? true);
    }
    sealed class ViewportRestorePass
    {
        public bool firstPass; public ViewportRestore state;
        public ViewportRestorePass()
        {
        }
        /// <summary>
        /// Returns false when the snapshot is stale, no viewer or messages exist, or the view is
        /// already within half a pixel of its target. Otherwise it returns true after laying out.
        /// </summary>
        internal bool Apply()
        {
            if (!state.IsCurrent())
                return false;
            // Records the saved at-latest flag even when a later step bails out.
            state.window._atLatest = state.viewport.AtLatest;
            // Only the first pass of a freshly opened page makes a coarse jump before layout. It
            // goes to the end for an at-latest chronological timeline, or to the saved offset when
            // an anchor message and a positive offset exist.
            if (firstPass && state.openingPage && state.window.MessageScrollViewer() is { } firstViewer)
            {
                if (state.viewport.AtLatest && state.window.MessageTimelineIsChronological())
                    firstViewer.ScrollToEnd();
                else if (state.viewport.MessageId.HasValue && state.viewport.Offset > 0)
                    firstViewer.ScrollToVerticalOffset(state.viewport.Offset);
            }
            // Forces layout so the viewer's extent and the item containers reflect the loaded
            // messages before anything is measured.
            state.window.MessageList.UpdateLayout();
            if (state.window.MessageScrollViewer() is not { } viewer || state.window._vm.Messages.Count == 0)
                return false;
            if (state.viewport.AtLatest || state.scrollToLoadedEnd)
            {
                var chronological = state.window.MessageTimelineIsChronological();
                // Later passes only re-pin the end in a chronological timeline, and stop once the
                // viewer is already there. With ScrollableHeight 1000 and VerticalOffset 999.7 the
                // gap is 0.3, so the pass stops. If new content grows the height to 1200, the gap
                // is 200.3 and the pass scrolls again.
                if (!firstPass && (!chronological || viewer.ScrollableHeight - viewer.VerticalOffset < .5))
                    return false;
                // Scrolling the last item into view first makes its container exist even when the
                // list is virtualized.
                state.window.MessageList.ScrollIntoView(state.window._vm.Messages[^1]);
                state.window.MessageList.UpdateLayout();
                if (chronological)
                    viewer.ScrollToEnd();
            }
            else if (state.viewport.MessageId is { } id)
            {
                // Uses the exact anchor id, or else the loaded message whose id is nearest. With a
                // saved id 50 and loaded ids 40, 48 and 60, it picks 48. The long cast keeps the
                // subtraction from overflowing int.
                var current = state.window._vm.Messages.FirstOrDefault(m => m.Id == id) ?? state.window._vm.Messages.MinBy(m => Math.Abs((long)m.Id - id));
                if (current == null)
                    return false;
                // A virtualized item may have no container yet. Scrolling it into view and laying
                // out creates one so it can be measured.
                if (state.window.MessageList.ItemContainerGenerator.ContainerFromItem(current) is not FrameworkElement)
                {
                    state.window.MessageList.ScrollIntoView(current);
                    state.window.MessageList.UpdateLayout();
                }
                if (state.window.MessageList.ItemContainerGenerator.ContainerFromItem(current) is FrameworkElement element)
                {
                    // y is the element's top relative to the viewer. The target puts that top
                    // viewport.Top pixels below the viewer's top: an offset of 300, y of 120 and
                    // Top of 40 give 380, clamped to the range 0 to ScrollableHeight.
                    var y = element.TransformToAncestor(viewer).Transform(new Point()).Y;
                    var target = Math.Clamp(viewer.VerticalOffset + y - state.viewport.Top, 0, viewer.ScrollableHeight);
                    // A target within half a pixel counts as already in place, which lets repeated
                    // passes end.
                    if (Math.Abs(target - viewer.VerticalOffset) < .5)
                        return false;
                    viewer.ScrollToVerticalOffset(target);
                }
            }
            else
            {
                // The clamped value is used only to decide whether the view is already in place.
                var target = Math.Min(state.viewport.Offset, viewer.ScrollableHeight);
                if (Math.Abs(target - viewer.VerticalOffset) < .5)
                    return false;
                viewer.ScrollToVerticalOffset(state.viewport.Offset);
            }
            // Lays out after the scroll so the next pass measures the new positions.
            state.window.MessageList.UpdateLayout();
            return true;
        }
    }
    sealed class MessageIdMatch
    {
        public int id;
        public MessageIdMatch()
        {
        }
        internal bool Matches(MessageItem m) => m.Id == id;
        /// <summary>
        /// Gives the same nearest-id distance as the restore pass, and computes it in long for the
        /// same overflow reason.
        /// </summary>
        internal long Distance(MessageItem m) => Math.Abs((long)m.Id - id);
    }
    sealed class RefreshWindowRequest
    {
        public ServerConnection live; public SurfaceContext session; public MainWindow window; public long account; public string origin; public ServerConnection connection; public int generation; public long access; public int channel; public int? parent; public int drawer;
        public RefreshWindowRequest()
        {
        }
        internal Task<JsonNode?> Query(JsonObject input) => live.QueryAsync("messages.refreshWindow", input);
        /// <summary>
        /// A refresh result only applies if the session, cloud account generation, server,
        /// connection instance, load generation and permission revision are all unchanged, and the
        /// channel is still unrevoked and viewable. Thread requests also need the same drawer
        /// generation and open thread id.
        /// </summary>
        internal bool IsCurrent() => session.SameSession(window) && account == window._cloudAccountGeneration && origin == window._settings.Server && ReferenceEquals(connection, window._server) && generation == window._loadGeneration && access == window._messageChannelPermissionRevision && !window.MessageChannelRevoked(channel) && window.ChannelAllows(channel, "VIEW_CHANNEL") && (parent is null || (drawer == window._drawerGeneration && parent == window._threadId));
    }
    sealed class RefreshWindowRows
    {
        public HashSet<int> selected;
        public HashSet<int> returnedIds;
        public Dictionary<int, MessageItem> retained;
        public RefreshWindowRequest request;
        public RefreshWindowRows()
        {
        }
        /// <summary>
        /// Rejects non-object rows, ids that were not requested, repeated ids (Add fails on the
        /// second copy), rows from another channel, and rows whose parent differs. When no parent
        /// is requested, the parent is compared against 0. The Add only runs after the selection
        /// check passes, so unrequested ids are never recorded.
        /// </summary>
        internal bool IsRejected(JsonNode row) => row is not JsonObject || (!selected.Contains(Json.Int(row["id"])) || !returnedIds.Add(Json.Int(row["id"])) || Json.Int(row["channelId"]) != request.channel || Json.Int(row["parentMessageId"]) != (request.parent ?? 0));
        internal bool IsSelected(MessageItem row) => selected.Contains(row.Id);
        /// <summary>
        /// A row with a retained earlier copy is merged through MergeAttachmentUpdate against the
        /// old data. Other rows pass through unchanged.
        /// </summary>
        internal JsonNode Merge(JsonObject row) => retained.TryGetValue(Json.Int(row["id"]), out var old) ? MessageChangeJournal.MergeAttachmentUpdate(old.Data, row) : row;
        internal bool IsUnselected(MessageItem row) => !selected.Contains(row.Id);
    }
    sealed partial class CommunityReadScope
    {
        public SurfaceContext scope; public MainWindow window; public long account; public string server; public int navigation; public int communityId; public int? categoryId;
        public Func<JsonNode, bool> gnz; public Func<Task> goa;
        public CommunityReadScope()
        {
        }
        /// <summary>
        /// True only while the scope and a connected connection still hold, the account generation,
        /// server and social navigation generation are unchanged, no inspection is active, and the
        /// user is still a member of the community.
        /// </summary>
        internal bool IsCurrent() => scope.SameScope(window) && (scope.Connection?.Connected ?? false) && account == window._cloudAccountGeneration && server == window._settings.Server && navigation == window._socialNavigationGeneration && !window._inspectionActive && window._vm.Communities.Any(community => community.Id == communityId && community.IsMember);
        /// <summary>
        /// True when the channel has unread messages, a manual read state, mentions, or any known
        /// mention read-state count above zero.
        /// </summary>
        internal bool HasUnread(int channelId) => window._unread.GetValueOrDefault(channelId) > 0 || window._readState.IsManual(channelId) || window._mentions.GetValueOrDefault(channelId) > 0 || (window._mentionReadStates.TryGetValue(channelId, out var known) && known.Values.Any(count => count > 0));
    }
}
