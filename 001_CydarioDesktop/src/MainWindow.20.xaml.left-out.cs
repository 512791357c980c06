// Left out of the build (see the README): copies of MainWindow members from MainWindow.20.xaml.cs
// that another file builds. Kept here unchanged so that no line of the first commit is lost.
using Cydario.Core;
using Cydario.Control.Windows;
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System.Web;
using static Cydario.Core.Json;
using static Cydario.Core.Localization;

namespace Cydario.Desktop;

public partial class MainWindow
{

    /// <summary>
    /// Recounts unread event notifications for the badge. A fetch whose unread state is unknown
    /// throws TimeoutException. A result that arrives after the surface, connection, token, account
    /// or community changed is dropped. With a supplied EventApi the method only proceeds while an
    /// invalidation hook is installed.
    /// </summary>
    private async Task RefreshScheduledEventBadgeAsync(EventApi? supplied = null)
    {
        if (supplied is null && !SupportsServerFeature("scheduledEvents")) return;
        var invalidated = _invalidateScheduledEvents;
        if (invalidated is null && supplied is not null) return;
        var api = supplied ?? ScheduledApi();
        var scope = CaptureSurfaceContext();
        var connection = _server;
        var token = _token;
        var account = _ownId;
        var community = _communityId;
        var (notifications, unreadKnown) = await FetchMergedUnreadAsync("event",
            () => F("update={0}", _eventReadRevision));
        if (!unreadKnown) throw new TimeoutException();
        if (!scope() || !ReferenceEquals(_server, connection) || _token != token
            || current_account() != account || !community_current()) return;
        // Only notifications whose resourceId is above `_scheduledEventReadMark` count. For
        // example, with a mark of 40 and ids 38, 41 and 45, the badge shows 2.
        _scheduledEventUnread = notifications.OfType<JsonObject>()
            .Count(item => Int(item["resourceId"]) > _scheduledEventReadMark);
        _scheduledBadgeCommunity = community;
        _scheduledBadgeAccount = account;
        // The generation bump and the stored community and account let RefreshScheduledEventEntry
        // tell whether the count belongs to the current workspace.
        _eventBadgeGeneration++;
        RefreshScheduledEventEntry();
        if (invalidated is null) _invalidateScheduledEvents = invalidated;
        // With a supplied API, or a captured community below 1, the community test always passes.
        bool community_current() => supplied is not null || community < 1 || _communityId == community;
        long current_account() => supplied is null ? _ownId : 0;
    }

    // Another version's link router (story outcomes, committed router fences); the event links it
    // opens go through OpenEventLinkAsync in CydarioView.Navigation.cs, message and channel links
    // through MainWindow.37.xaml.cs.
    /// <summary>
    /// Routes a web link either to the event flow or to the message/channel flow. A URL that
    /// `WebLinks.Parse` rejects with InvalidOperationException is ignored without any feedback.
    /// Every failure path ends by completing the durable link or reporting an abandoned outcome, so
    /// the link is not left pending.
    /// </summary>
    private async Task OpenEventMessageUrlAsync(Uri uri, EventApi? supplied = null,
        Func<bool>? externalCurrent = null)
    {
        string rawPath;
        Dictionary<string, string> query;
        try { (rawPath, query) = WebLinks.Parse(uri); }
        catch (InvalidOperationException) { return; }
        var server = _settings.Server;
        var token = _token;
        // Used whenever the event can no longer be opened in this session. It completes the
        // durable link with the event-ended message and the `true` flag.
        void NotCurrent() => CompleteDurableLink(uri, Cydario.Core.Localization.T("这个活动都结束了，再找找其他活动吧！"), true);
        if (MainWindow.WebLinkSpec.Parse(rawPath) is { IsEvent: true } eventLink)
        {
            // Event links need a live connection and a token; without both the link is completed
            // as ended instead of trying to log in.
            if (_server is not { } activeServer || _token is null)
            {
                NotCurrent();
                return;
            }
            var panel = OpenModal(T("打开活动"), 460, true);
            var scope = CaptureSurfaceContext();
            var close = CaptureSurfaceCloser();
            var direct = _socialNavigationGeneration;
            var connection = activeServer;
            UiKit.Heading(panel, T("打开活动"), T("正在连接服务器并加载活动。"));
            // `current` combines the surface context with `EventOpenCurrent`, which is given the
            // server, connection, token and operation captured here, so any later switch of those
            // invalidates the open.
            var current = ActiveEventCurrent(scope, () => ValueTask.FromResult(this.EventOpenCurrent(uri, server, connection, token, eventLink.Operation, externalCurrent)));
            // Refreshes the session, validates the route, then either performs the link's
            // operation or shows the event detail and scrolls to the linked reply. A
            // navigation-generation change or a failed session refresh closes the surface and
            // completes the link as ended.
            async Task OpenAsync()
            {
                if (externalCurrent?.Invoke() == false) return;
                if (_socialNavigationGeneration != direct || !await RefreshSessionAsync())
                { close(true); NotCurrent(); return; }
                // A non-null `ResolvedRouteOutcome` means validation already decided how the link
                // ends, for example that the target is gone. The surface closes and that outcome
                // completes the durable link.
                var missing = ResolvedRouteOutcome(await NativeStoryActivity.ValidateAfterOutcome(
                    this, connection, activeServer == connection && current.Invoke(),
                    NativeCommittedRouter.FenceEpoch(), eventLink.ScopeCommunityId));
                if (missing is not null)
                {
                    close(true);
                    await DurableLinkCompleteAsync(uri, missing.Item1, missing.Item2);
                    return;
                }
                // Links that carry an operation run the mutation at once and show the confirmation
                // surface for the returned item. An exception is swallowed only when the open is
                // no longer current; while still current it propagates to the connect-path catches
                // below.
                if (eventLink.Operation is not null)
                {
                    try
                    {
                        var item = await ExecuteEventMutationAsync(eventLink.Operation, eventLink.ScopeCommunityId!.Value, eventLink.Id, null, current: current);
                        if (!current()) return;
                        close(true);
                        ShowEventConfirmation(item, eventLink.Operation, ScheduledApi());
                    }
                    catch when (!current())
                    {
                        close(true);
                        CompleteDurableLink(uri, T("这个活动都结束了，再找找其他活动吧！"), true);
                    }
                    return;
                }
                // Marking the event read is fire-and-forget, so a failure there never blocks
                // opening the detail.
                _ = MarkReadAsync("event", eventLink.Id, token, false, server, scopeCommunityId: eventLink.ScopeCommunityId);
                await ShowEventDetailAsync(eventLink.Id, ScheduledApi(), notification: eventLink.Notification, scopeCommunity: eventLink.ScopeCommunityId);
                var detailScope = CaptureSurfaceContext();
                // The base padding comes from the first child of the DockPanel that hosts the
                // modal; it is null when the host has no DockPanel parent, and the reply is then
                // treated as missing.
                Thickness? basePadding = _modalHost is { Parent: DockPanel parent }
                    ? ((ContentControl)parent.Children[0]).Padding
                    : null;
                var beforeScroll = _eventDetailViewport?.Subtree[eventLink.ReplyId!.Value];
                // The offset is the reply's top minus the base top padding. For example, a reply
                // at 340 under 20 padding gives 320.
                var offset = beforeScroll is { } start ? start.Top - basePadding!.Value.Top : 0;
                // The reply counts as missing if it is not in the viewport, there is no padding,
                // the offset is negative, or the offset exceeds the scrollable height. For
                // example, offset 320 with ScrollableHeight 200 is reported as missing, with two
                // outcome reports, and no scroll happens.
                if (beforeScroll is null || basePadding is null || offset < 0 || offset > Math.Max(0, _eventDetailViewport!.ScrollableHeight))
                {
                    Notice(T("该讨论已被删除, 无法定位"));
                    NativeStoryActivity.ReportOutcome(this, detailScope(), eventLink.Id, 6,
                        "delete", _token, new DeviceStoryOutcome(
                            ScopeCommunityId: eventLink.ScopeCommunityId, ResourceId: eventLink.ReplyId.Value,
                            ResourceRunEpoch: 1, ReplyId: eventLink.ReplyId.Value));
                    NativeStoryActivity.ReportOutcome(this, detailScope(), eventLink.ReplyId.Value, 15,
                        "discussion.missing", _token, new DeviceStoryOutcome(
                            ScopeCommunityId: eventLink.ScopeCommunityId));
                    return;
                }
                // The field is cleared before the old clear action is invoked, so that action
                // cannot reach itself again through `_eventDetailPulseClear`.
                var previousPulse = _eventDetailPulseClear;
                _eventDetailPulseClear = null;
                previousPulse?.Invoke();
                ScrollTimeline(_eventDetailScroll!, MouseWheelSnapshot.Absolute(offset), default);
                // An offset under 1 means the reply is already at the top, and the padding shift
                // is skipped.
                var left = offset < 1;
                // Top padding is reduced by the offset so the reply sits at the top even near the
                // end of the content. For example, padding 20 and offset 320 give a top of -300.
                if (!left && _modalHost!.Parent is DockPanel p)
                    ((ContentControl)p.Children[0]).Padding =
                        new Thickness(basePadding.Value.Left, basePadding.Value.Top - offset,
                        basePadding.Value.Right, basePadding.Value.Bottom);
                // The clear action marks the highlight as left. It queues a padding restore on the
                // dispatcher only when `detailScope()` reports false.
                _eventDetailPulseClear = () => { left = true; if (!detailScope()) _modalHost?.Dispatcher.BeginInvoke(() =>
                    { if (_modalHost!.Parent is DockPanel dock) ((ContentControl)dock.Children[0]).Padding = basePadding.Value; }); };
                // One-shot 1.5-second timer. On its tick it stops and, if the highlight has not
                // been left yet, calls whatever `_eventDetailPulseClear` holds at that moment.
                var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
                timer.Tick += (_, _) => { timer.Stop(); if (!left) { left = true; _eventDetailPulseClear(); } };
                timer.Start(); left = false;
            }
            // A supplied EventApi means the caller is already connected, so only OpenAsync runs.
            // Otherwise the session connection comes first, then the open, then the verified story
            // boundary, which uses the membership generation of the new connection.
            if (supplied is not null) await OpenAsync();
            else
            {
                try
                {
                    var connected = await ConnectServerInSessionAsync(server, token);
                    await OpenAsync();
                    await VerifiedStoryStartBoundary.Apply(this, () => Task.CompletedTask,
                        this, connected.Item1, MobileStoryOpenKind.Event, _ => connected.Item2,
                        reportOutcome: false, MobileStoryOpenKind.Event, connected.Item1.Rpc.MembershipGeneration > 0,
                        current, close, true);
                }
                catch (MainWindow.ServerAccessCanceledException generation)
                {
                    // A superseded server-access prompt is reported separately and recorded as
                    // abandoned, with no notice shown, because a newer attempt owns the screen.
                    ReportSuppressedServerAccessPrompt(generation);
                    NativeStory.ReportOutcome(this, NonPersistentReporter(server), null,
                        MobileStoryOpenKind.Event.Code(), eventLink.Id, null, _token,
                        new DeviceStoryOutcome(ScopeCommunityId: eventLink.ScopeCommunityId, AttemptState: "abandoned"));
                    return;
                }
                catch (Exception error) when (!current())
                {
                    // Failures after the open stopped being current are recorded as abandoned
                    // without any UI.
                    NativeStory.ReportOutcome(this, NonPersistentReporter(server), null,
                        MobileStoryOpenKind.Event.Code(), eventLink.Id, null, _token,
                        new DeviceStoryOutcome(ScopeCommunityId: eventLink.ScopeCommunityId, AttemptState: "abandoned"));
                    return;
                }
                catch (Exception error)
                {
                    // Other failures close the surface and record abandonment. A prepared route
                    // outcome completes the link if one exists; otherwise an actionable notice
                    // offers to retry the whole URL or to report a resume failure. The report
                    // delegate answers true when the report call returns and false when it throws.
                    close(true);
                    NativeStory.ReportOutcome(this, NonPersistentReporter(server), null,
                        MobileStoryOpenKind.Event.Code(), eventLink.Id, null, _token,
                        new DeviceStoryOutcome(ScopeCommunityId: eventLink.ScopeCommunityId, AttemptState: "abandoned"));
                    var outcome = ResolvedRouteOutcome(
                        NativeStoryActivity.PrepareOutcome(NonPersistentReporter(server), false));
                    if (outcome is not null)
                    {
                        await DurableLinkCompleteAsync(uri, outcome.Item1, outcome.Item2);
                        return;
                    }
                    panel.Children.Add(ActionableNotice(panel, InviteUnavailableText(error, true),
                        () => OpenEventMessageUrlAsync(uri), async () =>
                        {
                            try
                            {
                                await Cydario.Core.ServerConnection.ReportResumeFailureAsync(
                                    server, token, T("服务器无法确认这条链接是否有效，请稍后再试。"));
                                return true;
                            }
                            catch { return false; }
                        }));
                    return;
                }
            }
            return;
        }
        // Non-event paths must parse as a message link; anything else is ignored.
        if (WebLinkMessage.TryParse(rawPath, query) is not { } link)
        {
            return;
        }
        try
        {
            // The resolvers are tried first. The channel resolver runs only when the message
            // resolver did not resolve the link, and either success completes the durable link
            // immediately.
            if (await ChatMarkdown.ResolveMessageLink(this, uri, token, server, externalCurrent))
            {
                CompleteDurableLink(uri);
                return;
            }
            if (!link.Resolved && await ChatMarkdown.ResolveChannelLink(this, uri, token, server, externalCurrent))
            {
                CompleteDurableLink(uri);
                return;
            }
            // `current` is built before the session refresh and rebuilt afterwards, because the
            // refresh may replace `_server` or `_token`, and the check must track the session that
            // is actually live.
            var current = EventOpenCurrent(uri, server,
                _server is not null && _token is not null, _server, _token, null, externalCurrent);
            if (!current() || !await RefreshSessionAsync())
            {
                NotCurrent();
                return;
            }
            current = EventOpenCurrent(uri, server, _server is not null && _token is not null,
                _server, _token, null, externalCurrent);
            // A link without a channel id is resolved by scope. It is rebuilt with the fresh
            // `current` check, so the scoped resolution aborts if the session changes.
            if (link.ChannelId is not { } scopedChannelId)
            {
                link = new(link.MessageId, link.Channels, current);
                await ChatMarkdown.ResolveScopedMessageOutcome(AppendLauncherStoryArrival(uri), token, server, current, link, CompleteDurableLink);
                return;
            }
            // The remembered scope outcome counts as confirmed only when the link is both
            // confirmed and targets a message.
            var scopeOutcome = ResolvedRouteOutcome(NativeStoryActivity.RememberScopedChannelOutcome(
                _server!, scopedChannelId, link.Confirmed && link.MessageId is not null,
                NativeCommittedRouter.FenceEpoch()));
            if (scopeOutcome is not null)
            {
                await DurableLinkCompleteAsync(uri, scopeOutcome.Item1, scopeOutcome.Item2);
                return;
            }
            if (link.MessageId is not { } messageId)
            {
                // `Single` needs exactly one channel entry with the scoped id; zero or several
                // make it throw, and the generic catch below shows the link as unusable.
                var scheduledCommunity = link.Channels!.Single(channel => channel.Id == scopedChannelId).CommunityId;
                _ = MarkReadAsync("resource", scopedChannelId, token, false, server, scopeCommunityId: scheduledCommunity);
                await OpenChannelFromLinkAsync(scopedChannelId, scheduledCommunity, confirmed: link.Confirmed);
                await VerifiedStoryStartBoundary.Apply(this, () => Task.CompletedTask, this,
                    _server ?? throw new TimeoutException(), MobileStoryOpenKind.Channel,
                    link.Channels, current: current, close: () => UiKit.CloseAll(OverlayHost),
                    reportOutcome: false, MobileStoryOpenKind.Channel, true);
                return;
            }
            // Message links open the message first; the story boundary then checks that the
            // confirmed message context is still current, using the link's context token.
            await OpenMessageLinkAsync(messageId, scopedChannelId, confirmed: link.Confirmed);
            await VerifiedStoryStartBoundary.Apply(this, () => Task.CompletedTask, this,
                _server ?? throw new TimeoutException(), NativeMessageOpenTarget.ReportKind(false),
                link.Channels, messageId, current, close: () => UiKit.CloseAll(OverlayHost),
                reportOutcome: false, NativeMessageOpenTarget.ReportKind(true),
                ConfirmedMessageContextCurrent(link.Channels, messageId, _server, "release", link.ContextToken));
        }
        catch (MainWindow.ServerAccessCanceledException generation)
        {
            ReportSuppressedServerAccessPrompt(generation);
            // In all three catches the reported kind is the channel code when there is no message
            // id, and the reported id falls back from message to channel to 0.
            NativeStory.ReportOutcome(this, NonPersistentReporter(server), null,
                link.MessageId is null
                    ? MobileStoryOpenKind.Channel.Code()
                    : NativeMessageOpenTarget.ReportKind(false),
                link.MessageId ?? link.ChannelId ?? 0, null, _token,
                new DeviceStoryOutcome(ScopeCommunityId: link.ScopeCommunityId, AttemptState: "abandoned"));
        }
        catch (Exception error) when (externalCurrent?.Invoke() == false)
        {
            NativeStory.ReportOutcome(this, NonPersistentReporter(server), null,
                link.MessageId is null
                    ? MobileStoryOpenKind.Channel.Code()
                    : NativeMessageOpenTarget.ReportKind(false),
                link.MessageId ?? link.ChannelId ?? 0, null, _token,
                new DeviceStoryOutcome(ScopeCommunityId: link.ScopeCommunityId, AttemptState: "abandoned"));
        }
        catch (Exception error)
        {
            // Generic failures prefer a prepared route outcome; only when none exists is a notice
            // shown and abandonment recorded.
            var outcome = ResolvedRouteOutcome(
                NativeStoryActivity.PrepareOutcome(NonPersistentReporter(server), true));
            if (outcome is not null)
            {
                await DurableLinkCompleteAsync(uri, outcome.Item1, outcome.Item2);
                return;
            }
            Notice(UserError.Format(error,
                Cydario.Core.Localization.T("链接无效，服务器或频道不可用，或你暂不能访问。")));
            NativeStory.ReportOutcome(this, NonPersistentReporter(server), null,
                link.MessageId is null
                    ? MobileStoryOpenKind.Channel.Code()
                    : NativeMessageOpenTarget.ReportKind(false),
                link.MessageId ?? link.ChannelId ?? 0, null, _token,
                new DeviceStoryOutcome(ScopeCommunityId: link.ScopeCommunityId, AttemptState: "abandoned"));
        }
    }
}
