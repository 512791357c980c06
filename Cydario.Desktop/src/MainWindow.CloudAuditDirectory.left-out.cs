// Left out of the build (see the README): MainWindow members from MainWindow.CloudAuditDirectory.cs that nothing calls and that
// need more than small mends (names no file holds). Kept here unchanged so that no line of the first commit is lost.

namespace Cydario.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Uploads pending cloud changes through a single owner task. The _cloudFlushTask slot holds
    /// the running owner. A caller that finds it unfinished waits for it and then loops, rechecking
    /// whether anything is still pending. A change of _cloudAccountGeneration while waiting ends
    /// the loop. Exceptions from the owner are swallowed here, and community icons and notification
    /// mutes are refreshed after every exit from the loop.
    /// </summary>
    private async Task FlushCloudChangesAsync(ServerConnection connection,
        Func<string, JsonObject, Task<JsonNode?>>? offlineMutation = null,
        Func<Task<JsonNode?>>? offlineQuery = null)
    {
        // Signing in can validate the session and need to upload pending
        // cloud state. A transient failure on one item or one connection must
        // not prevent the signed-in client from retrying the rest; connection
        // lifecycle reports real failures and reconnects.
        while (true)
        {
            // When an offline query is supplied, only that query runs. Its failure is ignored, and
            // pending uploads are not attempted on this call.
            if (offlineQuery is not null)
            {
                try { await offlineQuery(); }
                catch { }
                break;
            }
            // With nothing pending, no owner task is started.
            if (_cloudPending.Count == 0) break;
            // Only one connection may process/clear the shared local pending object at a
            // time. Otherwise two socket instances can read and mutate the same files.
            var version = Interlocked.Read(ref _cloudAccountGeneration);
            // Exchange takes whatever task is in the slot and leaves null. An unfinished task is
            // awaited before the loop repeats. A finished task, or an empty slot, means this
            // caller starts the next owner.
            var flushing = Interlocked.Exchange(ref _cloudFlushTask, null);
            if (flushing is { IsCompleted: false })
            {
                try { await flushing; }
                catch { }
                if (Interlocked.Read(ref _cloudAccountGeneration) != version) break;
                continue;
            }
            // The owned flush runs on the thread pool, with the same connection and optional
            // offline callbacks.
            var owner = Task.Run(() => FlushCloudChangesOwnedAsync(
                connection, offlineMutation, offlineQuery));
            _ = owner.ContinueWith(_ => { },
                TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
            // Published in the slot so that concurrent callers find this owner and wait on it
            // instead of starting their own.
            _cloudFlushTask = owner;
            try { await owner; }
            catch { }
            if (Interlocked.Read(ref _cloudAccountGeneration) != version) break;
            break;
        }
        // Runs whether the loop ended by finishing, by a generation change or through the offline
        // query path.
        _communityIcons.Reload();
        RefreshNotificationMutes();
    }
    /// <summary>Shows public metadata and one advertised Community's safe preview before joining it.</summary>
    private async Task ShowCommunityDirectoryDetailAsync(int communityId, string searchText,
        ManagementApi? api = null)
    {
        // With no api passed, the window's management client is used, and its Refresh hook is
        // replaced with one bound to this modal's context.
        var isModal = api is not null; if (api is null) api = ManagementClient();
        var shell = OpenModal(Localization.T("查看服务器"));
        var host = _modalHost;
        var context = CaptureSurfaceContext();
        var account = _cloudAccountGeneration;
        var server = _settings.Server; var channel = _channelId;
        var navigation = _socialNavigationGeneration;
        var settings = _settingsFormGeneration;
        var ownsRefresh = false;
        if (!isModal)
            api = api with
            {
                Refresh = async () =>
                {
                    // The replacement refresh cancels if the server, channel, navigation or
                    // settings generation changed, or the shell closed. It checks both before and
                    // after refreshing.
                    if (server != _settings.Server || channel != _channelId ||
                        navigation != _socialNavigationGeneration ||
                        settings != _settingsFormGeneration || !shell.IsAlive())
                        throw new OperationCanceledException();
                    var first = _server;
                    // Reuses a directory token refresh already in progress; otherwise it starts a
                    // refresh on the current server.
                    var task = _directoryTokenRefresh.ValueOrDefault ?? RefreshAsync(first, false);
                    await task;
                    var second = _server;
                    // Cancels when the server object changed during the refresh, or the awaited
                    // task is not the one stored in _serverRefresh.
                    if (!ReferenceEquals(first, second) || task != _serverRefresh ||
                        server != _settings.Server || channel != _channelId ||
                        navigation != _socialNavigationGeneration ||
                        settings != _settingsFormGeneration || !shell.IsAlive())
                        throw new OperationCanceledException();
                }
            };
        var content = new StackPanel();
        shell.Children.Add(content);
        var footer = new StackPanel { Margin = new Thickness(24, 8, 24, 16) };
        var status = UiKit.Text("", 13);
        footer.Children.Add(status);
        var actions = new WrapPanel();
        footer.Children.Add(actions);
        // Status and actions sit in the modal footer so they stay visible while the content
        // changes.
        SetModalFooter(footer);
        var reading = false;
        var joining = false;
        // Set only by the acknowledge button; a join is refused without it.
        var acknowledged = false;
        Button? join = null, retry = null;
        // Goes back by closing this modal and reopening the directory with the same search text
        // and api, but only while the modal host is alive.
        var back = DirectoryActionButton(actions, Localization.T("返回目录"),
            () => !reading && !joining, () =>
            {
                CloseModalOf(shell);
                if (host.IsAlive()) ShowCommunityDirectory(searchText, api);
                return Task.CompletedTask;
            });
        // Hidden until a load fails or returns a warning.
        retry = DirectoryActionButton(actions, Localization.T("重试"),
            () => !reading && !joining, () => LoadAsync(), false);
        retry.Visibility = Visibility.Collapsed;
        // Hidden until the preview shows a valid external provider.
        join = DirectoryActionButton(actions, Localization.T("加入服务器"),
            () => !reading && !joining, () => JoinAsync(), true);
        join.Visibility = Visibility.Collapsed;
        await LoadAsync();

        // Fetches the preview and validates it through CommunityPortableInvite, then shows the
        // entry matching communityId with an acknowledge button. The result is dropped if the
        // account, server or channel changed or the shell closed. Afterwards any refresh queued on
        // api runs.
        async Task LoadAsync()
        {
            var hold = BusyHold.Scope(ref reading);
            if (hold is null) return;
            using var _ = hold;
            retry.Visibility = Visibility.Collapsed; join.Visibility = Visibility.Collapsed;
            status.Text = Localization.T("正在读取并校验公开服务器资料…");
            UiKit.SetActionsEnabled(shell, false);
            AppLog.Write($"Directory.Preview.{communityId}.{_communityId}.{_channelId}");
            // The failure is captured as a message so the block below handles both outcomes in one
            // place.
            JsonNode? result = null; string? error = null;
            try { result = await api!.Client.GetAsync(Endpoints.CommunityDirectoryPreview(communityId)); }
            catch (Exception ex) { error = ex.Message; }
            {
                // On a stale context the method returns without touching the UI and without
                // running the queued refresh.
                if (account != _cloudAccountGeneration || server != _settings.Server ||
                    channel != _channelId || !shell.IsAlive()) return;
                UiKit.SetActionsEnabled(shell, true);
                if (error is null)
                {
                    content.Children.Clear();
                    // Acknowledgement resets whenever a new preview is shown, so a join always
                    // needs a fresh confirmation.
                    acknowledged = false;
                    var parsed = CommunityPortableInvite.Parse(result, Json.Str(result?["canonicalOrigin"]));
                    var message = CommunityPortableInvite.GetWarning(parsed);
                    // A parser warning stops the preview there, showing the warning and offering a
                    // retry.
                    if (!string.IsNullOrEmpty(message))
                    {
                        status.Text = message;
                        retry.Visibility = Visibility.Visible;
                        return;
                    }
                    var preview = parsed!.Preview;
                    // The preview list must contain this community's id; otherwise the community
                    // is treated as no longer listed.
                    var entry = preview?.FirstOrDefault(value => Json.Int(value?["id"]) == communityId);
                    if (entry is null) { status.Text = Localization.T("服务器已不再提供公开目录资料，请重新搜索。"); return; }
                    var body = new StackPanel { Margin = new Thickness(24, 16, 24, 0) };
                    content.Children.Add(body);
                    var box = UiKit.Box(body, Json.Str(entry["name"]));
                    if (!string.IsNullOrWhiteSpace(Json.Str(entry["description"]))) box.Children.Add(UiKit.Text(Json.Str(entry["description"]), 13, "#F2F3F5"));
                    box.Children.Add(UiKit.Text($"{Json.Int(entry["membersCount"])} {Localization.T("名成员")} · {Json.Int(entry["onlineCount"])} {Localization.T("名在线")}", 13, "#83888D"));
                    box.Children.Add(UiKit.Text(parsed.Warning, 12, "#5865F2"));
                    acknowledged = false;
                    Button? button = null;
                    button = UiKit.Button(box, Localization.T("我已查看此公开提供方"),
                        () =>
                        {
                            // Records the acknowledgement locally and on the parsed invite, then
                            // disables the button so it applies once.
                            acknowledged = true; parsed.Acknowledge(true); parsed.RequireAcknowledgement = true;
                            status.Text = parsed.IsValidExternalProvider
                                ? Localization.T("公开提供方已确认；仍需输入 UUID 并确认加入。")
                                : Localization.T("此公开目录只能向服务器公开通道查询资料；服务器 ID:") +
                                    communityId + Localization.T("。加入或查看私密通道需要使用服务器邀请。");
                            button!.IsEnabled = false;
                            return Task.CompletedTask;
                        });
                    // The join button appears only for a valid external provider; otherwise the
                    // user can acknowledge but cannot join.
                    if (parsed.IsValidExternalProvider)
                    {
                        join.Visibility = Visibility.Visible;
                        status.Text = Localization.T("请先核对提供方来源，再输入 UUID 确认身份并加入。");
                    }
                    else status.Text = Localization.T("必须先确认正在查看的 Cydario 服务器公开资料。");
                }
                else { status.Text = Localization.T("公开服务器资料读取失败：") + error; retry.Visibility = Visibility.Visible; }
            }
            // Runs after both success and failure, but not after a stale return.
            await api.RunQueuedRefreshAsync();
        }
        // Joins the previewed community. It re-fetches and re-validates the preview and requires
        // the user's acknowledgement. It then joins through api.Local and runs
        // AppState.RunDirectoryJoinMutation to commit domain, credentials, cloud settings,
        // categories, the community record and shared channels, and to activate the session. On
        // success the server settings view opens; on failure a started binding is rolled back.
        async Task JoinAsync()
        {
            if (account != _cloudAccountGeneration || server != _settings.Server ||
                channel != _channelId ||
                navigation != _socialNavigationGeneration || settings != _settingsFormGeneration ||
                !shell.IsAlive()) return;
            // A join lease is required. The callback returns true once the captured context has
            // changed, which makes the wait give up.
            if (!await AcquireDirectoryJoinLeaseAsync(() =>
                account != _cloudAccountGeneration || server != _settings.Server || channel != _channelId ||
                navigation != _socialNavigationGeneration ||
                settings != _settingsFormGeneration || !shell.IsAlive())) return;
            var hold = Cydario.Control.BusyHold.Scope(ref joining);
            if (hold is null) return;
            using var guard = hold;
            // All actions are disabled during the join, and they stay disabled afterwards.
            join.IsEnabled = false; retry.IsEnabled = false; UiKit.SetActionsEnabled(shell, false);
            status.Text = Localization.T("正在执行公开提供方独立验证…");
            var connectionBefore = _server;
            ServerConnection? connection = null;
            AuthSession? expected = null;
            Cydario.Control.MutationIntent? intent = null;
            string? joinedInviteKey = null;
            try
            {
                // The preview is fetched again, not reused from the screen, so a change since it
                // was displayed is caught. The origin comes from api.GetOrigin on the thread pool.
                var parsed = CommunityPortableInvite.Parse(await api!.Client.GetAsync(Endpoints.CommunityDirectoryPreview(communityId)), Json.Str(await Task.Run(() => api.GetOrigin())));
                // Even without a parser warning, the join fails unless the user acknowledged and
                // the provider is a valid external one.
                var warning = CommunityPortableInvite.GetWarning(parsed) ??
                    (acknowledged && parsed!.IsValidExternalProvider
                        ? null : Localization.T("提供方资料已变化或未被确认。请刷新并重新确认。"));
                if (warning is not null) throw new InvalidOperationException(warning);
                parsed!.Acknowledge(acknowledged); parsed.RequireAcknowledgement = true;
                var joined = await api.Local.JoinCommunityAsync(parsed.Url!, "");
                intent = Json.Object(joined?["intent"]);
                var invite = Json.Object(joined?["invite"]);
                var expiresAt = Json.Str(invite?["expiresAt"]);
                // expiresAt must parse as an integer string; otherwise the join stops before the
                // mutation below runs.
                if (!long.TryParse(expiresAt, out _))
                    throw new InvalidOperationException(Localization.T("本机创建的服务器恢复邀请没有有效过期时间。"));
                // The key joins target, recovery id and expiry with bars, for example
                // "srv|abc|99". It is stored on the shell for matching later.
                joinedInviteKey = Json.Str(joined?["to"]) + "|" +
                    Json.Str(Json.Object(joined?["recovery"])?["id"]) + "|" + expiresAt;
                shell.SetValue(DirectoryInviteKeyProperty, joinedInviteKey);
                connection = ServerConnection.Restore(Json.Str(joined?["to"]),
                    Json.Str(Json.Object(joined?["session"])?["token"]),
                    Json.Str(Json.Object(joined?["account"])?["email"]));
                expected = AuthSession.Pending(Json.Str(Json.Object(joined?["account"])?["email"]));
                var record = Json.Object(joined?["record"]);
                var recordInvite = Json.Object(record?["invite"]);
                var recordCommunity = Json.Object(joined?["community"]);
                var sharedChannels = Json.Arr(joined?["sharedChannels"]);
                // Everything inside apply runs as one directory join mutation, checked against the
                // expected recovery and endpoint.
                await AppState.RunDirectoryJoinMutation(
                    Json.Int(parsed.Domain?["id"]),
                    parsed.Url!,
                    expectedRecovery: Json.Str(recordInvite?["recoveryId"], Json.Str(invite?["id"])),
                    expectedEndpoint: connection,
                    apply: async mutation =>
                    {
                        // Order matters: domain first, then credentials and cloud settings for the
                        // new connection, then server data under the switch gate.
                        await mutation.CommitDomainAsync(Json.Object(joined?["domain"]));
                        await _credentialConnections.ApplyAsync(connection, expected,
                            async credentials => await credentials.SaveAsync(Json.Str(Json.Object(joined?["account"])?["email"]),
                                Json.Str(Json.Object(joined?["session"])?["token"])),
                            false, false);
                        await _cloudSettings.ReassignAsync(connection, expected);
                        // Category and channel saves hold _switchGate's write side, so they do not
                        // interleave with other writers.
                        await _switchGate.WriteAsync(async () =>
                        {
                            foreach (var category in Json.Arr(joined!["categories"]))
                            {
                                if (category is null || Json.Int(category["id"]) <= 0) continue;
                                await AppState.Servers.SaveCategoryPageAsync(Json.Object(joined!["domain"])!,
                                    category, connection.AccountScope);
                            }
                            // Each cursor page is one atomic save. Cancellation or any
                            // malformed page prevents the record and leaves no partial
                            // registered join transaction.
                            var communityId = Json.Int(recordCommunity?["id"]);
                            if (communityId <= 0)
                                throw new JsonException(Localization.T("邀请加入响应缺少此服务器资料。"));
                            // With no shared channels, the protocol is required and the community
                            // is committed directly inside the record save.
                            if (sharedChannels.Count == 0) mutation.RequireProtocol();
                            await AppState.Servers.SaveRecordWithChannelsAsync(connection.AccountScope, record!,
                            mutation.AllocatedLease, async handle =>
                            {
                                if (sharedChannels.Count == 0)
                                {
                                    await mutation.CommitCommunityAsync(recordCommunity!, async single =>
                                        await AppState.Servers.ReconcileCreatedCommunityProjectionAsync(
                                            connection.AccountScope, recordCommunity!, handle, single));
                                    return;
                                }
                                // Each sharedChannels element is an expected total; channel pages
                                // are read by cursor until the cursor is null.
                                for (var index = 0; index < Json.Arr(joined["sharedChannels"]).Count; index++)
                                {
                                    var page = joined["sharedChannels"]?[index];
                                    var expectedTotal = Json.Int(page);
                                    if (expectedTotal <= 0)
                                        throw new JsonException(Localization.T("共享频道页缺少有效总数。"));
                                    JsonNode? cursor = null;
                                    var total = -1;
                                    var opened = false;
                                    var emitted = 0;
                                    do
                                    {
                                        var body = new JsonObject { ["cursor"] = cursor?.DeepClone() };
                                        // The account id at request time; used to check membership
                                        // lists and to detect an account change during the read.
                                        var accepted = _ownId;
                                        // Uses a channel lister registered for this connection
                                        // when there is one; otherwise the channels endpoint is
                                        // read through mutation.ReadCanonicalAsync.
                                        var readTask = _directoryChannelLister.Find(connection)?.Invoke(
                                            communityId, body);
                                        var result = readTask is not null ? await readTask
                                            : await mutation.ReadCanonicalAsync(async () =>
                                            await api.Client.GetAsync(Endpoints.Community(communityId) + "/channels",
                                                body));
                                        // Cancels if the connection was replaced or the account
                                        // changed during the read.
                                        if (!ReferenceEquals(connection, _server) || accepted != _ownId)
                                            throw new OperationCanceledException();
                                        // A null result ends paging, but only if the items
                                        // received already equal the expected total. Any other
                                        // non-object result is rejected.
                                        if (Json.Object(result) is not { } channelPage)
                                        {
                                            if (result is not null) throw new JsonException(Localization.T("邀请共享频道响应无效。"));
                                            if (emitted != expectedTotal) throw new JsonException(Localization.T("邀请共享频道数量与响应不符。"));
                                            return;
                                        }
                                        // Every small channel, and every channel inside a big
                                        // category, needs a positive id and must not already list
                                        // the joining user.
                                        if (!Json.Arr(channelPage["small"]).All(entry => entry is not null &&
                                                Json.Int(entry["id"]) > 0 &&
                                                !Json.Arr(entry["users"]).Any(user => Json.Int(user?["id"]) == accepted)) ||
                                            !Json.Arr(Json.Arr(channelPage["big"]).SelectMany(c =>
                                                    Json.Arr(Json.Object(c)?["channels"]))).All(entry => entry is not null &&
                                                Json.Int(entry["id"]) > 0 &&
                                                !Json.Arr(entry["users"]).Any(user => Json.Int(user?["id"]) == accepted)))
                                            throw new JsonException(Localization.T("邀请共享频道缺少完整校准成员准入信息。"));
                                        var pageItems = Json.Arr(channelPage["small"]).Concat(
                                            Json.Arr(channelPage["big"]).SelectMany(category =>
                                                Json.Arr(Json.Object(category)?["channels"]))).ToList();
                                        // Categories with positive ids count as items along with
                                        // channels.
                                        var categoryCount = Json.Arr(channelPage["big"]).Count(category => Json.Int(category?["id"]) > 0);
                                        if (pageItems.Count + categoryCount == 0)
                                            throw new JsonException(Localization.T("邀请共享频道页缺少可接收项目。"));
                                        // StartChannelsAsync runs once, on the first non-empty
                                        // page.
                                        if (!opened)
                                        {
                                            await handle.StartChannelsAsync();
                                            total = 0;
                                            opened = true;
                                        }
                                        total += pageItems.Count + categoryCount;
                                        // Overflow is checked before saving. For example,
                                        // expecting 5 with 3 already received, a page of 3 fails.
                                        if (emitted + pageItems.Count + categoryCount > expectedTotal)
                                            throw new JsonException(Localization.T("邀请共享频道数量与响应不符。"));
                                        emitted += pageItems.Count + categoryCount;
                                        foreach (var small in Json.Arr(channelPage["small"]))
                                        {
                                            if (Json.Int(small?["id"]) <= 0) continue;
                                            // Small channels that SafeChannel rejects are not
                                            // saved but still count toward the total.
                                            if (CommunityEntityLimits.SafeChannel(communityId, small) is null)
                                                continue;
                                            await handle.SaveSmallChannelAsync(communityId, small!);
                                        }
                                        foreach (var category in Json.Arr(channelPage["big"]))
                                        {
                                            if (Json.Int(category?["id"]) <= 0) continue;
                                            await handle.SaveCategoryTreeAsync(category!, communityId);
                                        }
                                        cursor = channelPage["cursor"]?.DeepClone();
                                    } while (cursor is not null);
                                    // After the last page the counts must match exactly; for
                                    // example, 4 received against an expected 5 fails.
                                    if (!opened || emitted != expectedTotal || total != Json.Int(page))
                                        throw new JsonException(Localization.T("邀请共享频道数量与响应不符。"));
                                }
                            },
                                async earlyMutation =>
                                {
                                    // The early hook always requires the protocol and, when there
                                    // are no shared channels, commits the community there too.
                                    earlyMutation.RequireProtocol();
                                    if (sharedChannels.Count == 0)
                                        await earlyMutation.CommitCommunityAsync(recordCommunity!, async single =>
                                            await AppState.Servers.ReconcileCreatedCommunityProjectionAsync(
                                                connection.AccountScope, recordCommunity!, single));
                                });
                        });
                        // Session public info is saved with the connection's de-elevated token.
                        await _credentialConnections.ApplyAsync(connection, expected,
                            _ => AppState.Sessions.SaveAsync(
                                Json.Object(joined["publicInfo"]), null, connection.Logout.DeelevatedToken(), true),
                            false, false);
                        // Use the recovery result through the same authenticated device
                        // preflight as protocol join before channel/security/password startup.
                        await ActivateAuthenticatedServerSessionAsync(connection, expected, "join",
                            result: joined, resultInitialized: false,
                            earlyHook: async earlyMutation =>
                            {
                                earlyMutation.RequireProtocol();
                                // The activation's early mutation must carry no intent JSON and
                                // must match the outer mutation's origin, recovery id and expiry.
                                // Any difference rejects the join.
                                if (earlyMutation.IntentJson != null ||
                                    earlyMutation.OriginKey != mutation.OriginKey ||
                                    earlyMutation.RecoveryId != mutation.RecoveryId ||
                                    earlyMutation.Expiry != mutation.Expiry)
                                    throw new JsonException(Localization.T("邀请加入尝试无效。"));
                                // With shared channels, the community projection is committed at
                                // this point instead of inside the record save.
                                if (sharedChannels.Count > 0)
                                    await earlyMutation.Commit(earlyMutation.IntentJson, async () =>
                                        await AppState.Servers.ReconcileCreatedCommunityProjectionAsync(
                                            connection.AccountScope, recordCommunity!, null));
                            });
                        await Task.Run(() => QueueBootstrapHydration());
                        // Cleared once apply finishes, so the finally block skips
                        // CommitMutationAsync.
                        intent = null;
                    }, connection: connectionBefore);
                // A missing connection or session after the mutation is treated as a cancellation.
                if (connection is null || expected is null) throw new OperationCanceledException();
                status.Text = Localization.T("已创建恢复邀请并加入服务器。");
                // When the host still holds a panel and the app is not shutting down, the modal
                // closes and server settings open. Otherwise a projection refresh is queued.
                var panel = host.FindChild<StackPanel>();
                if (panel is not null && !_isShuttingDown)
                {
                    CloseModal(); ShowServerSettings(panel);
                }
                else
                {
                    // Invite consumption changes server state, so address one
                    // immediately even when its former authenticated preview is gone.
                    QueueMainProjectionRefresh(connection);
                }
                _ = RefreshNotificationSettingsAsync(connection);
                // With no mute data loaded, an empty object is set at once and the mutes are
                // reloaded in the background.
                if (_notificationMutes is null)
                {
                    _notificationMutes = new JsonObject();
                    _ = Localization.TranslateAsync(Localization.T("通知设置可能已变化。请重新打开此局部。"));
                    _ = LoadNotificationMutesAsync();
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // When a connection was built, the binding is rolled back unless the activation
                // task stored on the shell has completed. The last argument tells whether that
                // connection is current and the auth session matches.
                if (connection is not null && expected is not null)
                {
                    var activation = shell.GetValue(DirectoryJoinActivationProperty) as Task;
                    if (activation?.IsCompleted is not true)
                        await QueueBindingRollbackAsync(connection, expected,
                            _server is not null && ReferenceEquals(connection, _server) &&
                            _authSession?.IsCurrentFor(expected) == true);
                }
                else if (shell.GetValue(DirectoryJoinActivationProperty) is Task startup)
                {
                    // Without a connection, a completed startup whose keys include this join's key
                    // clears the intent, so the finally block will not commit it.
                    var keys = shell.GetValue(DirectoryStartupKeysProperty) as HashSet<string>;
                    if (startup is { IsCompleted: true } &&
                        keys?.Contains(joinedInviteKey!) == true)
                        intent = null;
                }
                // Rethrown after cleanup so the action runner sees the failure.
                throw;
            }
            finally
            {
                // An intent still set here is committed with a no-op callback and expectLock, on
                // both the success and the failure path.
                if (intent != null)
                    await api.Local.CommitMutationAsync(intent,
                        async () => { }, expectLock: true);
            }
        }
    }
}
