// Left out of the build (see the README): copies of MainWindow members from MainWindow.ScheduledEvents.cs
// that another file builds. Kept here so that no line of the first commit is lost.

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
    // opens go through OpenEventLinkAsync in MainWindow.NavigationActions.cs, message and channel links
    // through MainWindow.LinksAndMicCheck.cs.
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
            // operation or shows the event detail and scrolls to the linked reply, if any. A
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
                // A link that names no reply ends at the detail; there is nothing to scroll to.
                if (eventLink.ReplyId is null) return;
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

    // Another version's link check modal; message and channel links open in the modal of
    // OpenMessageLinkModalAsync (MainWindow.LinksAndMicCheck.cs).
    /// <summary>
    /// Shows a modal that checks whether a linked channel or thread is reachable and offers a
    /// retry. The channel, load generation and social-navigation generation are captured at open,
    /// and the modal closes itself as soon as any of them or the caller's `stillCurrent` changes.
    /// On success it navigates or selects the thread entry; otherwise it leaves an explanatory
    /// status under an enabled retry button.
    /// </summary>
    private async Task OpenRecoverableMessageLinkAsync(int channelId, int? messageId,
        Func<bool>? stillCurrent = null)
    {
        if (stillCurrent?.Invoke() == false) return;
        var panel = OpenModal(T(messageId is not null ? "打开消息链接" : "打开频道链接"), 460, true);
        var scope = CaptureSurfaceContext();
        var channelAtOpen = _channelId;
        var loadAtOpen = _loadGeneration;
        var navigationAtOpen = _socialNavigationGeneration;
        var server = _settings.Server;
        var busy = false;
        // Each attempt rebuilds the panel from scratch. The retry button calls this same function
        // again. The catch below replaces the status text through `panel.Children[2]`, so the
        // order in which the heading, button and text are added must stay in step with that index.
        async Task ProposeAsync()
        {
            panel.Children.Clear();
            UiKit.Heading(panel, T("打开频道链接"), T("正在查询这个频道或子区是否可访问。"));
            var button = UiKit.Button(panel, T("重试"), ProposeAsync, false);
            // The retry button stays disabled while a query runs and is re-enabled only in the
            // catch, so a success never leaves a retry button behind and attempts cannot overlap.
            button.IsEnabled = false;
            panel.Children.Add(UiKit.Text("", 13, "#DBDEE1", false));
            try
            {
                if (stillCurrent?.Invoke() == false || !scope.IsCurrent()
                    || _channelId != channelAtOpen || _loadGeneration != loadAtOpen
                    || _socialNavigationGeneration != navigationAtOpen)
                { UiKit.Close(panel); return; }
                if (_server is null) throw new TimeoutException();
                var structureRevision = _structureRefreshRevision;
                // The structure refresh's current-check also requires `_structureRefreshRevision`
                // to be unchanged, so a newer refresh supersedes this one. A TimeoutException
                // becomes a user-visible error only while `_invalidatedChannelStructureRevision`
                // is -1; otherwise it reaches the outer catch and shows the cache-refreshing text.
                try
                {
                    await RefreshLinkedChannelStructureAsync(() =>
                        stillCurrent?.Invoke() != false && scope.IsCurrent()
                        && structureRevision == _structureRefreshRevision
                        && _channelId == channelAtOpen && _loadGeneration == loadAtOpen
                        && _socialNavigationGeneration == navigationAtOpen);
                }
                catch (TimeoutException error) when (_invalidatedChannelStructureRevision == -1)
                { throw UserError.Visible(error.Message, error); }
                // The same staleness tests run again after the await, plus the structure revision,
                // because navigation or another refresh may have happened while the sync was
                // pending.
                if (stillCurrent?.Invoke() == false || !scope.IsCurrent()
                    || _channelId != channelAtOpen || _loadGeneration != loadAtOpen
                    || _socialNavigationGeneration != navigationAtOpen
                    || _structureRefreshRevision != structureRevision) { UiKit.Close(panel); return; }
                // Resolution order: a channel already known to the client is navigated to
                // directly, then a thread-directory entry is selected. Only when neither matches
                // does the code decide between "channel cache not loaded yet" (nothing loaded or
                // the list is empty) and the private-channel explanation.
                if (ChannelPair(channelId) is not null) { UiKit.Close(panel); NavigateToChannel(channelId); return; }
                if (SelectThreadDirectoryChannel(channelId)) { UiKit.Close(panel); return; }
                if (!_messageChannelsLoaded || _messageChannels.Count == 0)
                    throw visibleException();
                throw new InvalidOperationException(T("这个非公开频道或子区是私密的;当前公开引荐已确认收到消息可见权限并允许作品链接加入。可重试,或向服务器或频道所属家庭管理员索取该频道固定 ID 的链接引荐(不可使用继承该频道作用域的家庭范围引荐)。"));
                static InvalidOperationException visibleException() => UserError.Visible(
                    T("截至打开时频道缓存尚无可关联的已知频道,正在刷新;请稍后重试或在服务器目录查看。"), null, "network");
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                // A caller that is no longer current gets the modal closed instead of an error
                // message, even when the failure happened mid-query.
                if (stillCurrent?.Invoke() == false) { UiKit.Close(panel); return; }
                button.IsEnabled = true;
                // Timeout maps to the cache-refreshing text; InvalidOperationException and
                // permission errors are formatted with the public-referral fallback; anything else
                // gets the generic query-failed text. The two expected categories are drawn in
                // amber and unexpected failures in red.
                var msg = error is TimeoutException
                    ? T("截至打开时频道缓存尚无可关联的已知频道,正在刷新;请稍后重试或在服务器目录查看。")
                    : error is InvalidOperationException || IsPermissionError(error)
                    ? UserError.Format(error, T("除服务器权限不足外,这个公开频道或子区在本次能力覆盖范围内可以加入;该限制仅作用于当前公开引荐,不授予后续可见性。"))
                    : SafeUiError(T("查询频道失败，请重试。"), error);
                panel.Children[2] = UiKit.Text(msg, 13, (error is TimeoutException or InvalidOperationException
                        || IsPermissionError(error)) ? "#F0B232" : "#F04747", false);
            }
        }
        // Only the first attempt is started here; any later attempt comes from the retry button
        // created inside ProposeAsync.
        await ProposeAsync();
    }

    // Another version's event detail, confirmation and roster surfaces; the built ones run on
    // ScheduledEventDetail (MainWindow.Notifications.cs), EventConfirmation and EventInterest
    // (MainWindow.ScheduledEventHelpers.cs).
    /// <summary>
    /// Shows one event in a modal, with back and refresh buttons inserted at the top. The captured
    /// connection, token, account and workspace guard every load result. The installed hooks let
    /// change notifications invalidate or reload this detail.
    /// </summary>
    private async Task ShowEventDetailAsync(int id, EventApi api, bool notification = false, int? scopeCommunity = null)
    {
        RequireEvents();
        var connection = _server;
        var account = _ownId;
        var token = _token;
        var workspaceCommunity = _communityId;
        var community = scopeCommunity ?? workspaceCommunity;
        _scheduledSurfaceCommunity = community;
        var panel = OpenModal(T("计划活动"), 560, false);
        var host = _modalHost!;
        var status = UiKit.Text(T("正在加载活动…"), 13, "#F2F3F5", false);
        panel.Children.Add(status);
        var body = new StackPanel(); panel.Children.Add(body);
        var actionsPanel = new WrapPanel();
        panel.Children.Insert(0, actionsPanel);
        var version = 0;
        EventButton(actionsPanel, T("返回活动列表"), () => ShowScheduledEventsAsync(api, scopeCommunity: scopeCommunity), false)
            .Margin = new Thickness(0, 0, 8, 8);
        var refresh = EventButton(actionsPanel, T("刷新活动详情"), Load, false);
        refresh.Style = (Style)FindResource("QuietButton"); refresh.FontSize = 12;
        refresh.Padding = new Thickness(8, 5, 8, 5); refresh.Margin = new Thickness(0, 0, 0, 8);
        _invalidateScheduledEvents = () => version++;
        _reloadScheduledEvents = () =>
        {
            if (!ReferenceEquals(_server, connection) || panel.Parent is null ||
                _token != token || _communityId != workspaceCommunity || _ownId != account) return Task.CompletedTask;
            return Load(); };
        await Load();
        async Task Load()
        {
            version++; var loadVersion = version;
            body.Children.Clear(); status.Text = T("正在加载活动…"); refresh.IsEnabled = false;
            try
            {
                var result = await api.Query("communityEvents.get", new JsonObject { ["id"] = id });
                if (!ReferenceEquals(_server, connection) || panel.Parent is null ||
                loadVersion != version || _token != token || _ownId != account || _communityId != workspaceCommunity) return;
                // The response must list the scoped community and the event must belong to it;
                // otherwise the event is treated as not visible, through TimeoutException.
                if (result?["communities"] is not JsonArray communities ||
                    communities.OfType<JsonObject>().FirstOrDefault(value => Json.Int(value["id"]) == community)
                        is not { } scopedCommunity || Json.Int(scopedCommunity["id"]) != community)
                    throw new TimeoutException();
                var item = EventNode(result?["event"]);
                if (Json.Int(item["communityId"]) != community) throw new TimeoutException();
                // Opening from a notification marks an unread event read in the background.
                if (notification && Json.Bool(item["isUnread"]))
                    _ = MarkReadAsync("event", id, token, false, connection.Uri.ControlUri().AbsoluteUri,
                        scopeCommunityId: Json.Int(item["communityId"]));
                await RenderDetailAsync(result!, api);
                body.Children.Add(new JsonViewportEntry(id, result!));
                status.Foreground = ParseColor("#B5BAC1"); status.Text = ""; refresh.IsEnabled = true;
            }
            catch (InvalidOperationException)
            {
                if (!ReferenceEquals(_server, connection) || panel.Parent is null ||
                loadVersion != version || _token != token || _ownId != account || _communityId != workspaceCommunity) return;
                status.Text = T("当前服务器尚不支持计划活动。"); refresh.IsEnabled = false;
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                if (!ReferenceEquals(_server, connection) || panel.Parent is null ||
                loadVersion != version || _token != token || _ownId != account || _communityId != workspaceCommunity) return;
                // JSON, timeout and permission failures mean the event is no longer visible; other
                // errors show the generic load failure. Refresh stays disabled after either.
                status.Text = error is JsonException or TimeoutException || IsPermissionError(error)
                    ? T("这个活动已经不可见。")
                    : SafeUiError(T("加载活动失败，请重试。"), error); refresh.IsEnabled = false;
            }
        }
    }

    /// <summary>
    /// Confirms a start, complete, cancel or delete on an event. The mutation runs through a
    /// wrapped API that sends the event's last-seen `updatedAt` and gives up after 15 seconds. Any
    /// operation other than the three state changes is titled and handled as delete.
    /// </summary>
    private void ShowEventConfirmation(JsonNode? item, string operation, EventApi api)
    {
        RequireEvents(); var connection = _server; var account = _ownId; var token = _token; var community = _communityId;
        var id = Json.Int(item?["id"]);
        var title = operation switch
        {
            "active" => T("开始活动"),
            "completed" => T("结束活动"),
            "canceled" => T("取消活动"),
            _ => T("删除活动")
        };
        _scheduledSurfaceCommunity = Json.Int(item?["communityId"]);
        var panel = OpenModal(title, 460, false);
        var host = _modalHost!;
        UiKit.Heading(panel, Json.Str(item?["title"]), operation == "active"
            ? T("开始后会通知已关注的成员，但不会自动加入语音。")
            : operation == "delete" ? T("删除后活动及其通知不可恢复。") : T("此操作完成后不能重新开启该活动。"));
        EventButton(panel, T("返回活动"),
            () => ShowEventDetailAsync(id, api, scopeCommunity: Json.Int(item?["communityId"])), false);
        EventButton(panel, T("确认") + " · " + title, async () =>
        {
            // The previous hooks are saved, and invalidation is switched off while the action
            // runs, so a change notification cannot bump the underlying surface mid-action.
            var scope = CaptureSurfaceContext(); var oldVersion = _invalidateScheduledEvents; var oldReload = _reloadScheduledEvents;
            _invalidateScheduledEvents = null; var inFlight = new AsyncGate();
            // Used when the action surface is gone or the action was invalidated: both hooks are
            // cleared and the gate is invalidated, so nothing older reacts.
            void SupersedeActionSurface()
            {
                _invalidateScheduledEvents = null;
                _reloadScheduledEvents = null;
                inFlight.Invalidate();
            }
            // Used after a failure while the surface is still current: the hooks of the surface
            // underneath come back.
            void RestoreSupersededSurface()
            {
                _invalidateScheduledEvents = oldVersion;
                _reloadScheduledEvents = oldReload;
            }
            // Each call copies the input and adds `expectedUpdatedAt` from the item. A stale
            // scope, a null answer or a 15-second timeout all surface as TimeoutException.
            async Task<JsonNode?> Send(Func<string, JsonObject, Task<JsonNode?>> target, string route, JsonObject? value)
            {
                var input = value?.DeepClone().AsObject() ?? new JsonObject();
                input["expectedUpdatedAt"] = Json.Long(item?["updatedAt"]);
                return scope()
                    ? (await target(route, input).WaitAsync(TimeSpan.FromSeconds(15)) ?? throw new TimeoutException())
                    : throw new TimeoutException();
            }
            // Exits quietly if the session or community changed. Cancellation is rethrown
            // untouched, and invalidation supersedes the surface. Any other failure restores the
            // old hooks while still in scope, or supersedes them otherwise. Every exception is
            // rethrown to the confirmation dialog.
            async Task Mutate()
            {
                if (!ReferenceEquals(_server, connection) || panel.Parent is null || _token != token ||
                    _ownId != account || _communityId != community) return;
                var scopedApi = new EventApi(
                    (route, value) => Send(api.Query, route, value),
                    (route, value) => Send(api.Mutate, route, value));
                try
                {
                    if (scope()) await inFlight.RunAsync(() =>
                        EventActionAsync(operation, item, scopedApi));
                    else SupersedeActionSurface();
                }
                catch (OperationCanceledException) { throw; }
                catch (OperationInvalidatedException) { SupersedeActionSurface(); throw; }
                catch { if (scope()) RestoreSupersededSurface(); else SupersedeActionSurface(); throw; }
            }
            // Delete additionally requires a named confirmation against the event id, formatted
            // with the invariant culture, and the event title.
            if (operation == "delete")
                await ConfirmNamedActionAsync(title, title, new IdentityReference(id.ToString(CultureInfo.InvariantCulture), Json.Str(item?["title"]), v => v), Mutate);
            else await ConfirmActionAsync(title, title, Mutate);
        }, true);
    }

    /// <summary>
    /// Lists the members interested in an event, 50 per page. `busy` prevents overlapping loads,
    /// `seen` removes repeats across pages, and `version` lets the change hook discard a load in
    /// flight. The reload hook continues from the current cursor.
    /// </summary>
    private async Task ShowEventRosterAsync(JsonNode? item, EventApi api)
    {
        RequireEvents(); var connection = _server!; var id = Json.Int(item?["id"]);
        var token = _token; var account = _ownId; var community = _communityId;
        _scheduledSurfaceCommunity = Json.Int(item?["communityId"]);
        var panel = OpenModal(T("感兴趣的成员"), 460, false);
        var host = _modalHost!;
        UiKit.Heading(panel, Json.Str(item?["title"]), null);
        var rows = new StackPanel(); panel.Children.Add(rows);
        var status = UiKit.Text("", 12, "#F2F3F5", false); panel.Children.Add(status);
        int? cursor = null;
        var seen = new HashSet<int>(); var busy = false; var version = 0;
        var more = null as Button;
        more = EventButton(panel, T("加载更多成员"), Load, false);
        EventButton(panel, T("返回活动"), () => ShowEventDetailAsync(id, api, scopeCommunity: Json.Int(item?["communityId"])), false);
        _invalidateScheduledEvents = () => version++; _reloadScheduledEvents = Load;
        await Load();
        async Task Load()
        {
            if (busy) return; version++; var loadVersion = version;
            busy = true; status.Text = T("正在加载…");
            try
            {
                var input = new JsonObject { ["id"] = id, ["limit"] = 50 };
                if (cursor is int from) input["cursor"] = from;
                var result = await api.Query("communityEventInterestedMembers.list", input);
                if (!ReferenceEquals(_server, connection) || panel.Parent is null ||
                loadVersion != version || _token != token || _ownId != account || _communityId != community) return;
                var members = result?["users"] is JsonArray items ? items.OfType<JsonObject>().ToArray() : [];
                // Membership data may come as an object keyed by user id or as an array of entries
                // with a nested user; array entries without a user become default pairs and are
                // filtered out.
                var reported = result?["memberships"] is JsonObject list ? list.OfType<KeyValuePair<string, JsonNode?>>().Select(pair => KeyValuePair.Create(pair.Key, pair.Value as JsonObject))
                    : result?["members"] is JsonArray array ? array.OfType<JsonObject>().Select(value => value["user"] is JsonObject user
                        ? KeyValuePair.Create(Json.Str(user["id"]), value) : default).Where(value => value.Key is not null)
                    : [];
                // A user is rendered only with a non-empty id, a positive createdAt, and an id not
                // already in `seen`.
                var requested = members.Where(value => Json.Str(value["id"]).Length > 0 &&
                    Json.Long(value["createdAt"], 0, long.MaxValue) > 0 && AddWireId(seen, value["id"])).ToDictionary(value => Json.Str(value["id"]), value => value);
                // Two passes over `reported`. The first keeps the first matching, non-bot
                // membership per user that was also returned in `users`. The second renders in
                // membership order, and Remove makes each user render once. For example,
                // memberships A, B, A with users B and A render A then B.
                var activeMembers = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
                foreach (var pair in reported)
                {
                    if (pair.Value is not { } value || Json.Str(value["userId"]) != pair.Key || Json.Int(value["communityId"]) != community) continue;
                    if (activeMembers.ContainsKey(pair.Key) || Json.Bool(value["isBot"]) || !requested.TryGetValue(pair.Key, out var user)) continue;
                    activeMembers.Add(pair.Key, user);
                }
                foreach (var pair in reported)
                {
                    if (pair.Value is not { } value || Json.Str(value["userId"]) != pair.Key || Json.Int(value["communityId"]) != community) continue;
                    if (activeMembers.Remove(pair.Key, out var user))
                    {
                        var name = NickText(Json.Str(user["nickname"], Json.Str(user["username"], T("已删除的用户"))),
                            user["nameStyle"] as JsonObject);
                        var entry = UiKit.Column(0, 8, UiKit.MemberListItem(rows, (Json.Str(user["avatar"]) is { Length: > 0 } avatarUrl
                            ? new EnlargeableImage(PlateformMedia.Avatar(avatarUrl, Json.Str(user["avatarFrame"]), true), 34)
                            { Width = 34, Height = 34, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Top }
                            : new Avatar(UiKit.Ellipse("#404249", 34), Initial(name)) { Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Top },
                            name, null, UiKit.ProfileCard(community, user, () => _ownId, status: value, token: token,
                            referenceTimestampMs: Json.Long(result?["serverTime"]),
                            connection: _server?.MintedUri(community), wireHost: connection, wireSourceCommunityId: community))));
                        foreach (var reaction in value["reactions"] is JsonArray reactions
                            ? reactions.OfType<JsonObject>() : [])
                        {
                            addPayload(entry, Json.Str(reaction?["emoji"]), reaction);
                        }
                        foreach (var reply in value["replies"] is JsonArray replies
                            ? replies.OfType<JsonObject>() : [])
                        {
                            var author = reply["user"] as JsonObject;
                            addPayload(entry, Json.Str(reply?["text"]), reply, author?["avatar"] is JsonNode avatar
                                ? EmojiImage.Create(Json.Str(avatar), 16) : avatarFallback(author),
                                author is null ? null : Json.Str(author["nickname"], Json.Str(author["username"])));
                        }
                        foreach (var pin in value["pinnedDiscussions"] is JsonArray pins
                            ? pins.OfType<JsonObject>() : [])
                        {
                            addPayload(entry, Json.Str(pin?["content"]), pin);
                        }
                        // Adds a reaction, reply or pinned-discussion capsule under the member
                        // entry. An item counts as expired when its `expiresAt` is above 0 and no
                        // later than the larger of the tick count and the server time. For
                        // example, expiresAt 500 with serverTime 800 is expired.
                        void addPayload(StackPanel panel, string text, JsonObject source,
                            UIElement? leading = null, string? authorName = null)
                        {
                            var host = new Border { Margin = new Thickness(0, 3, 0, 0) };
                            var capsule = ChatMarkdown.ReactionCapsule(connection, source, text ?? "",
                                    expired: Json.Long(source["expiresAt"], 0, long.MaxValue) is > 0 and var expires &&
                                        expires <= Math.Max(Environment.TickCount64, Json.Long(result?["serverTime"])),
                                    revealImages: false, revealLinkPreviews: false,
                                    leading: leading, authorName: authorName);
                            host.Child = capsule;
                            panel.Children.Add(host);
                        }
                        Avatar avatarFallback(JsonObject? user) => new Avatar(UiKit.Ellipse("#404249", 16),
                            Initial(NickText(Json.Str(user?["nickname"], Json.Str(user?["username"])), user?["nameStyle"] as JsonObject))) {
                            Width = 16, Height = 16
                        };
                    }
                }
                // The "load more" button stays visible while the response has a `nextCursor` key,
                // even when its value is null.
                cursor = Number(result?["nextCursor"]);
                status.Text = rows.Children.Count is 0 ? T("暂无已加载成员。") : cursor is null ? T("已加载全部成员。") : F("已加载 {0} 名成员", rows.Children.Count);
                if (result?.AsObject().ContainsKey("nextCursor") != true) more.Visibility = Visibility.Collapsed;
                else
                    more.Visibility = Cydario.Core.SafeSearch.SearchVisibility(more, "", panel);
            }
            catch (InvalidOperationException)
            {
                if (!ReferenceEquals(_server, connection) || panel.Parent is null ||
                loadVersion != version || _token != token || _ownId != account || _communityId != community) return;
                status.Text = T("当前服务器尚不支持计划活动。");
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                if (!ReferenceEquals(_server, connection) || panel.Parent is null ||
                    loadVersion != version || _token != token || _ownId != account || _communityId != community) return;
                status.Text = error is JsonException or TimeoutException || IsPermissionError(error)
                    ? T("这个活动已经不可见。") : SafeUiError(T("加载活动成员失败，请重试。"), error);
            }
            finally { busy = false; }
        }
    }
}
