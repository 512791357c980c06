/*
 * Loads older timeline history, keeps the reading position steady while media loads, and decides
 * message notifications. PrefetchOlderMessagePage fetches the next older page in the background
 * and keeps it in _olderMessagePage, keyed by channel, load generation and cursor.
 * FetchOlderMessagePageAsync validates each page and reconciles it against the change journal. A
 * scroll near the top goes through LoadOlderMessagesNearTop and OpenOlderMessagePageAsync, which
 * allow one load per channel and generation. Most operations record channel, load generation,
 * account generation and server first, then compare them after each await or dispatcher hop and
 * drop stale work.
 */
using Cydario.Core;
using Microsoft.Web.WebView2.Core;
using System.Buffers;
using System.Collections.Frozen;
using System.Globalization;
using System.Collections;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using WF = System.Windows.Forms;

namespace Cydario.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Gets the source from lookup, or from the captured connection's messages.getForwardSource
    /// query, then opens it through navigate or NavigateBookmarkedMessageAsync; callers can replace
    /// either step.
    /// </summary>
    private async Task OpenForwardSourceAsync(int messageId,
        Func<Task<JsonNode?>>? lookup = null, Func<int, Task>? navigate = null)
    {
        if (!SupportsServerFeature("messageForwarding"))
            throw new InvalidOperationException(Localization.T("当前服务器尚不支持查看转发来源。"));
        // Everything OwnerCurrent compares is recorded before the first await, so a channel
        // switch, reload, account or server change, or modal, drawer or settings-form change
        // during the query makes the result stale.
        SurfaceContext origin = CaptureSurfaceContext();
        long account = _cloudAccountGeneration;
        string server = _settings.Server;
        int channel = _channelId, generation = _loadGeneration;
        long modal = _modalOpenVersion, drawer = _drawerGeneration,
             drawerOpen = _messageSearchDrawerOpenVersion,
             settings = _settingsFormGeneration;
        // The beforeDrawers callback sets this once navigation starts closing drawers;
        // OwnerCurrent then returns false, so any fault raised after that point is swallowed by
        // the catch filter.
        bool ownedClose = false;
        bool OwnerCurrent() => !ownedClose && StillCurrent(origin, account, server, channel,
            generation, modal, id => drawer == _drawerGeneration && drawerOpen
                == _messageSearchDrawerOpenVersion && settings == _settingsFormGeneration);
        try
        {
            // Without a lookup, a disconnected connection throws here; the catch reports that only
            // if the owner is still current.
            JsonNode? source = lookup is null
                ? origin.Connection is { Connected: true } connection
                    ? await connection.QueryAsync("messages.getForwardSource",
                        new { messageId })
                    : throw new InvalidOperationException(Localization.T("尚未连接服务器。"))
                : await lookup();
            // A stale result is dropped before validation, so a user who has moved on never sees
            // an error for it.
            if (!OwnerCurrent()) return;
            // A missing object, or a messageId or channelId that is not positive, is reported as a
            // deleted or inaccessible original.
            if (source is not JsonObject data || Json.Int(data["messageId"]) <= 0
                || Json.Int(data["channelId"]) <= 0)
                throw new InvalidOperationException(
                    Localization.T("原消息已删除或你没有访问权限。转发副本仍可阅读。"));
            if (navigate is not null)
            {
                await navigate(Json.Int(data["messageId"]));
                return;
            }
            await NavigateBookmarkedMessageAsync(Json.Int(data["messageId"]), stillCurrent: () => ownedClose || OwnerCurrent(),
                closeDrawer: () => { ownedClose = true; CloseDrawer(); });
        }
        // Disposing a modal closes its connection while its query is in flight.
        // That owner-scoped disconnect is expected, and it reopening this modal
        // would be wrong. Current-session query faults remain user-visible.
        catch (Exception) when (!OwnerCurrent()) { }
    }
    /// <summary>
    /// Starts fetching the next older page early so a later scroll can reuse it. It does nothing
    /// with no channel or cursor, on an unreadable or non-chronological timeline, for private
    /// discussions, or when a matching prefetch already exists, so repeated calls for one cursor
    /// start only one fetch.
    /// </summary>
    private void PrefetchOlderMessagePage()
    {
        int channel = _channelId;
        if (channel <= 0 || _olderCursor is not { } cursor || !CanReadMessagePage(channel) ||
            !MessageTimelineIsChronological() || _vm.Channels.Any(row => row.Id == channel && row.IsPrivateDiscussion) ||
            MatchingOlderMessagePage(channel, cursor) is not null) return;
        SurfaceContext session = CaptureSurfaceContext();
        long account = _cloudAccountGeneration;
        string origin = _settings.Server;
        int generation = _loadGeneration;
        // The cursor is deep-cloned because a JsonNode that already has a parent cannot be added
        // to another object.
        JsonObject input = new()
        {
            ["channelId"] = channel, ["cursor"] = cursor.DeepClone(),
            ["limit"] = MessageHistoryPageLimit
        };
        // Sessions, switching and permission changes are normal: retain the
        // reader as before. Every real message insertion/deletion bumps the
        // journal revision and discards this cache instead.
        Task<JsonNode?> result = FetchOlderMessagePageAsync(channel, input, CaptureMessagePageQuery(),
            () => session.SameSession(this) && account == _cloudAccountGeneration &&
                origin == _settings.Server && channel == _channelId &&
                generation == _loadGeneration && CanReadMessagePage(channel));
        // The record keeps its own clone, so later changes to _olderCursor cannot change the key
        // that MatchingOlderMessagePage compares.
        OlderMessagePage page = new(channel, generation, cursor.DeepClone(), result);
        _olderMessagePage = page;
        // Not awaited: the observer clears the slot when the fetch yields null or throws.
        ObserveOlderMessagePrefetchAsync(page);
    }
    /// <summary>
    /// A bumped load generation makes the retained page unmatchable without clearing the field;
    /// cursors are compared by deep JSON equality.
    /// </summary>
    private OlderMessagePage? MatchingOlderMessagePage(int channel, JsonNode? cursor)
    {
        OlderMessagePage? page = _olderMessagePage;
        return page is not null && page.Channel == channel &&
            page.Generation == _loadGeneration && JsonNode.DeepEquals(page.Cursor, cursor)
                ? page : null;
    }
    /// <summary>
    /// Clears the slot only while it still holds this page, so a newer prefetch that replaced it
    /// survives. Exceptions are caught here, so the background fetch never faults unobserved.
    /// </summary>
    private async Task ObserveOlderMessagePrefetchAsync(OlderMessagePage page)
    {
        try
        {
            if (await page.Result is not null) return;
        }
        catch (Exception) { }
        if (ReferenceEquals(_olderMessagePage, page)) _olderMessagePage = null;
    }
    // A cursor names a position, not a logical server session. The captured
    // request revision travels with the cache/store transaction, while the
    // account/server guard still rejects a stale login before that store. A
    // conflict rebases onto the current store rather than rolling back a newer
    // account/server cache.
    private async Task<JsonNode?> FetchOlderMessagePageAsync(int channel, JsonObject input,
        Func<JsonObject, Task<JsonNode?>> query, Func<bool> current)
    {
        using MessageChangeJournal.ReadLease read = _messageChanges.BeginRead();
        // The read lease is taken before the query, so read.Revision predates the request and
        // Reconcile can account for changes recorded while it was in flight; the lease is released
        // when the method returns.
        JsonNode? page;
        try
        {
            page = await query(input);
        }
        catch (RpcException ex) when (ex.Code is "FORBIDDEN" or "NOT_FOUND")
        {
            // A forbidden or missing channel is revoked only if the request is still current;
            // either way the null result lets the observer discard the prefetch.
            if (current()) RevokeMessageChannel(channel);
            return null;
        }
        // Staleness yields null rather than an exception, so a switched channel or login produces
        // no error.
        if (!current()) return null;
        // A page whose nextCursor equals the requested cursor would make paging repeat the same
        // position, so it is rejected together with malformed pages.
        if (!IsValidMessagePage(page, channel) ||
            JsonNode.DeepEquals(input["cursor"], page!["nextCursor"]))
            throw new InvalidOperationException(Localization.T("服务器返回的消息列表无效。"));
        // The reconciled rows are materialized once because they are used twice: for preview
        // warming and in the returned object.
        JsonNode?[] items = _messageChanges.Reconcile(channel, read.Revision,
            Json.Arr(page["messages"]).OfType<JsonObject>()).ToArray();
        // Reversing the order makes the 64-row cap in WarmMessageLinkPreviews count from the end
        // of the page.
        WarmMessageLinkPreviews(items.Reverse());
        // Only the reconciled messages and a cloned nextCursor are returned; any other fields of
        // the server page are dropped.
        return new JsonObject
        {
            ["messages"] = new JsonArray(items),
            ["nextCursor"] = page["nextCursor"]?.DeepClone()
        };
    }
    /// <summary>
    /// Reading needs a page reader and VIEW_CHANNEL permission; voice channels are always excluded.
    /// </summary>
    private bool CanReadMessagePage(int channel) => HasMessagePageReader &&
        ChannelAllows(channel, "VIEW_CHANNEL") &&
        !_vm.Channels.Any(row => row.Id == channel && row.IsVoice);
    /// <summary>
    /// A page needs a messages array and a nextCursor that is absent, null or an object. Every row
    /// must be an object with a positive, unique id, the given channel and no parent message. For
    /// example, ids 5 and 5 fail because the second HashSet.Add returns false. An empty array
    /// passes unless a target id is required.
    /// </summary>
    private static bool IsValidMessagePage(JsonNode? page, int channel,
        int? target = null)
    {
        if (page is not JsonObject data || data["messages"] is not JsonArray messages ||
            data["nextCursor"] is not (null or JsonObject)) return false;
        HashSet<int> ids = [];
        return messages.All(row => row is JsonObject &&
            Json.Int(row["id"]) > 0 && ids.Add(Json.Int(row["id"])) &&
            Json.Int(row["channelId"]) == channel &&
            Json.Int(row["parentMessageId"]) == 0) && (target is null || ids.Contains(target.Value));
    }
    /// <summary>
    /// Only a completed prefetch is dropped; an in-flight one stays, and its observer clears it if
    /// it returns null. Disk removal runs unawaited and only when an account key is set.
    /// </summary>
    private void InvalidateRetainedMessagePage(int channel, bool discardPrefetch = true)
    {
        _messagePages.Invalidate(channel);
        if (discardPrefetch && _olderMessagePage?.Channel == channel &&
            _olderMessagePage.Result.IsCompleted) _olderMessagePage = null;
        if (_messageAccount.Length > 0)
            _ = _diskMessagePages.RemoveAsync(_messageAccount, channel);
    }
    /// <summary>
    /// The near-top threshold is the smaller of 160 and 30% of the viewport: 400 gives 120, and 800
    /// gives 160. A load already running for this channel and generation blocks a second start.
    /// </summary>
    private void LoadOlderMessagesNearTop(System.Windows.Controls.ScrollViewer scroll)
    {
        if (scroll.VerticalOffset > Math.Min(160, scroll.ViewportHeight * 0.3) ||
            _olderCursor is null || !MessageTimelineIsChronological() ||
            _switchingChannel || _restoringMessageViewport ||
            _olderMessageLoad is { } load && load.Channel == _channelId &&
            load.Generation == _loadGeneration)
            return;
        int channel = _channelId;
        int generation = _loadGeneration;
        // A top inset or odd row height can leave a small positive offset after
        // the remembered offset has been restored. Revalidate in the next layout
        // pass and before starting so those mutations never autoload.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
        {
            // After the hop, the channel, generation, scroll viewer and restore state are checked
            // again, and the offset must still be within the threshold.
            if (channel == _channelId && generation == _loadGeneration &&
                ReferenceEquals(scroll, MessageScrollViewer()) && !_restoringMessageViewport &&
                scroll.VerticalOffset <= Math.Min(160, scroll.ViewportHeight * 0.3))
                _ = OpenOlderMessagePageAsync();
        });
    }
    /// <summary>
    /// The ownership tuple pairs channel and load generation, so a load left over from an older
    /// generation does not block a new one. A provisional page for the current channel also blocks
    /// loading.
    /// </summary>
    private async Task OpenOlderMessagePageAsync()
    {
        (int Channel, int Generation) owner = (_channelId, _loadGeneration);
        // A preexisting foreign prefetch is discarded by LoadMessagesAsync; its
        // completed cancellation clears _olderMessageLoad. Do not hold a false
        // owner until that task eventually unwinds.
        if (_olderCursor is null || _olderMessageLoad is { } ownership &&
            ownership.Channel == owner.Channel && ownership.Generation == owner.Generation ||
            _provisionalMessagePageChannel == _channelId) return;
        // Ownership is claimed before the await, so triggers that arrive during the load return
        // early.
        _olderMessageLoad = owner;
        OlderButton.IsEnabled = false;
        try
        {
            await Safe(Localization.T("加载更早的消息"), () => LoadMessagesAsync(preserveHistory: true));
        }
        finally
        {
            // Ownership and the button are released only if this load still owns them; a newer
            // owner keeps its own state.
            if (_olderMessageLoad is { } current && current.Channel == owner.Channel &&
                current.Generation == owner.Generation)
            {
                _olderMessageLoad = null;
                OlderButton.IsEnabled = true;
            }
        }
    }
    /// <summary>
    /// The jump button is hidden only when the timeline is at the latest message and not detached;
    /// that path also clears the channel's arrived-while-reading list.
    /// </summary>
    private void UpdateLatestIndicator()
    {
        // Manual loading can return to the old latest cursor without showing the
        // server's already-inserted newer rows. Stay detached until a fresh latest
        // fetch really fills the gap; ordinary live appends keep the old path.
        if (_atLatest && !_messageHistoryDetached)
        {
            _arrivedWhileReading.Remove(_channelId);
            JumpLatest.Visibility = System.Windows.Visibility.Collapsed;
        }
        else
            JumpLatest.Visibility = System.Windows.Visibility.Visible;
        // A channel with three arrivals shows the count form of the label; with none it shows the
        // plain jump label.
        int count = _arrivedWhileReading.GetValueOrDefault(_channelId)?.Count ?? 0;
        JumpLatest.Content = count > 0
            ? Localization.F("{0} 条新消息 · 回到最新", count)
            : Localization.T("回到最新消息");
    }
    /// <summary>
    /// Considers at most the first 64 rows and only top-level rows of the current channel. It warms
    /// image artwork for at most six preview cards, and does nothing for a revoked or unviewable
    /// channel.
    /// </summary>
    private void WarmMessageLinkPreviews(IEnumerable<JsonNode?> recent)
    {
        if (_channelId <= 0 || MessageChannelRevoked(_channelId) ||
            !ChannelAllows(_channelId, "VIEW_CHANNEL")) return;
        foreach (MessageLinkPreview card in recent.Take(64)
            .Where(row => Json.Int(row?["channelId"]) == _channelId &&
                Json.Int(row?["parentMessageId"]) == 0)
            .SelectMany(MessageLinkPreview.From).Where(card => card.Images.Length > 0).Take(6))
            LinkPreviewArtwork.Warm(card.Images);
    }
    /// <summary>
    /// Own messages, do-not-disturb status and a global "none" default never notify. Otherwise the
    /// mute rule, the default mode and the mode resolved for the community and channel must all
    /// allow the message. Example: a message in a DM channel with no mention gets community 0,
    /// direct true and reply false.
    /// </summary>
    private bool ShouldNotifyMessage(JsonNode data)
    {
        if (Json.Int(data["userId"]) == _ownId ||
            Json.Str(_users.GetValueOrDefault(_ownId)?["status"]) == "dnd" ||
            _settings.DefaultNotificationMode == MessageNotificationMode.None) return false;
        int messageChannel = Json.Int(data["channelId"]);
        JsonNode? sourceChannel = _allChannels.FirstOrDefault(item => Json.Int(item["id"]) == messageChannel);
        // A DM channel, or a channel not in _allChannels, resolves to community 0.
        int community = sourceChannel is not null && Json.Bool(sourceChannel["isDm"]) ? 0
            : sourceChannel is null ? 0 : Json.Int(sourceChannel["communityId"]);
        GroupMentionSuppression suppression = _settings.GroupMentionSuppressions.GetValueOrDefault(
            MessageNotifications.Key(_settings, _ownId, community, false)) ?? new(false, false);
        // The server's per-user mention source is looked up by own id formatted with the invariant
        // culture, and it is filtered by the group suppressions. Without it, mention falls back to
        // the content and mentionedUserIds.
        JsonNode? mentionOutcome = data["mentionSources"]?[_ownId.ToString(CultureInfo.InvariantCulture)];
        bool mention = mentionOutcome is not null
            ? MessageNotifications.AllowsMentionSource(Json.Int(mentionOutcome), suppression)
            : MessageNotifications.HasMention(Json.Str(data["content"]), _ownId,
                Json.Arr(data["mentionedUserIds"]).Select(Json.Int));
        bool direct = mention || sourceChannel is not null && Json.Bool(sourceChannel["isDm"]);
        // A reply counts only when the replied-to message's author is the current user.
        bool reply = Json.Int(data["replyToMessageId"]) > 0 &&
            Json.Int(data["replyTo"]?["userId"]) == _ownId;
        return NotificationMutes.AllowsNotification(IsChannelNotificationMuted(messageChannel),
                mention) &&
            MessageNotifications.Includes(_settings.DefaultNotificationMode, direct, reply) &&
            MessageNotifications.Includes(
                MessageNotifications.Resolve(_settings, _ownId, community, messageChannel),
                direct, reply);
    }
    /// <summary>
    /// Returns the first ScrollViewer inside MessageList, or null before the template has built
    /// one.
    /// </summary>
    private System.Windows.Controls.ScrollViewer? MessageScrollViewer() => VisualDescendants(MessageList).OfType<System.Windows.Controls.ScrollViewer>().FirstOrDefault();
    /// <summary>
    /// Media outside MessageList is handed to the thread handler. For the main timeline, the first
    /// visible message is kept in the same place once media layout settles.
    /// </summary>
    internal void PreserveMediaReadingPosition(System.Windows.FrameworkElement media)
    {
        // Thread footers and composers have their own scroll viewers. Asynchronous
        // media layout there must not re-trigger a restore of the main timeline.
        if (!MessageList.IsAncestorOf(media))
        {
            PreserveThreadMediaReadingPosition(media);
            return;
        }
        // The queued flag coalesces bursts of media remeasures into one pass; at latest there is
        // no anchor to hold.
        if (_mediaLayoutQueued || _switchingChannel || _restoringMessageViewport || _atLatest) return;
        var viewport = CaptureMessageViewport();
        int channel = _channelId, generation = _loadGeneration;
        int intent = _messageViewportRestore;
        _mediaLayoutQueued = true;
        // Media can remeasure before async message state, ownership or drawer
        // visibility has settled. Both detached timelines and a channel's first
        // read anchor at the newest message; replacing that timeline with a
        // latest/new-separator snapshot would violate the same non-yanking rule.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            // The flag is cleared first, so later media can queue again even when this pass
            // returns early.
            _mediaLayoutQueued = false;
            if (channel != _channelId || generation != _loadGeneration ||
                intent != _messageViewportRestore || _restoringMessageViewport || _atLatest ||
                MessageScrollViewer() is not { } scroll)
                return;
            // If the offset moved by at least half a pixel since capture, the user scrolled, and
            // the new position is kept.
            if (Math.Abs(scroll.VerticalOffset - viewport.Offset) >= 0.5) return;
            if (_vm.Messages.FirstOrDefault(m => m.Id == viewport.MessageId) is not { } target ||
                MessageList.ItemContainerGenerator.ContainerFromItem(target) is not System.Windows.FrameworkElement container ||
                !scroll.IsAncestorOf(container))
                return;
            // Example: the anchor was captured at top 40 and, after a 60-pixel image grows above
            // it, sits at 100; delta is 60, so the offset grows by 60. The result is clamped at
            // zero.
            double delta = container.TransformToAncestor(scroll)
                .Transform(new System.Windows.Point()).Y - viewport.Top;
            // Only real media geometry growth moves the anchor. The ScrollViewer's
            // own normal adjustment leaves this unchanged, so it cannot compete.
            if (Math.Abs(delta) < 0.5) return;
            scroll.ScrollToVerticalOffset(Math.Max(0, scroll.VerticalOffset + delta));
        });
    }
    /// <summary>
    /// The anchor is the first realized container that overlaps the viewport. With height 600, a
    /// row at top −30 with height 50 still counts because its bottom is at 20. Unrealized rows are
    /// skipped.
    /// </summary>
    private MessageViewport CaptureMessageViewport()
    {
        if (MessageScrollViewer() is not { } scroll)
            return new(_atLatest, null, 0, 0, _messageHistoryDetached);
        foreach (MessageItem message in _vm.Messages)
        {
            if (MessageList.ItemContainerGenerator.ContainerFromItem(message) is not System.Windows.FrameworkElement container)
                continue;
            double top = container.TransformToAncestor(scroll)
                .Transform(new System.Windows.Point()).Y;
            if (top + container.ActualHeight <= 0 || top >= scroll.ActualHeight) continue;
            return new(_atLatest && !_messageHistoryDetached, message.Id, top, scroll.VerticalOffset,
                _messageHistoryDetached);
        }
        return new(_atLatest && !_messageHistoryDetached, null, 0, scroll.VerticalOffset, _messageHistoryDetached);
    }
    /// <summary>
    /// Records the viewport only for a visible, readable, non-provisional timeline that has
    /// messages and is not switching or restoring.
    /// </summary>
    private Task RememberMessageViewport()
    {
        if (_channelId == 0 || _switchingChannel || _restoringMessageViewport ||
            !MessageList.IsVisible || _vm.Messages.Count == 0 ||
            _provisionalMessagePageChannel == _channelId ||
            !ChannelAllows(_channelId, "VIEW_CHANNEL")) return Task.CompletedTask;
        // At 128 stored channels, a new channel evicts the first key in the collection's
        // enumeration order.
        if (_messageViewports.Count >= 128 && !_messageViewports.ContainsKey(_channelId))
            _messageViewports.Remove(_messageViewports.Keys.First());
        var viewport = CaptureMessageViewport();
        _messageViewports[_channelId] = viewport;
        // Anchor identity is useful after a transport reconnect, but its visual
        // offset belongs to the current viewport only. Never store a present
        // offset in the durable account/server/channel cache.
        return RetainMessagePage(_channelId, viewport);
    }
    /// <summary>
    /// The disk cache requires a remembered login, a known own id, the same retention session, a
    /// granted VIEW_CHANNEL permission in the bootstrap data, and a channel that is not revoked,
    /// not voice and not a private discussion.
    /// </summary>
    private bool CanUseDiskMessagePage(int channel) => _settings.RememberLogin &&
        _ownId > 0 && (_messageRetentionSession?.SameSession(this) ?? false) &&
        _bootstrap?["channelPermissions"]?[channel.ToString()]?["permissions"] is { } permissions &&
        Json.Bool(permissions["VIEW_CHANNEL"]) &&
        !MessageChannelRevoked(channel) &&
        _allChannels.Any(row => Json.Int(row["id"]) == channel &&
            Json.Str(row["type"]) != "VOICE" && row["privateDiscussion"] is null);
}
