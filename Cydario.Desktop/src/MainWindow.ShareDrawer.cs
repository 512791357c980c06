/*
 * Builds the member-management drawer, whose buttons change a member's roles, move them between
 * voice channels, or disconnect or ban them. It also runs advanced screen sharing for the active
 * voice room. An AdvancedRoom binds one voice session to one server connection, and IsCurrent
 * rechecks that binding after every await so work for a replaced room is dropped.
 * ObserveAdvancedRoomAsync merges push events and an eight-second poll into room.Streams and the
 * stream cards. PublishAdvancedAsync and WatchAdvancedAsync each build an AdvancedMedia, connect
 * it with server credentials and start RenewAdvancedAsync, while the Stop, Release and Leave
 * methods undo this. _advancedPublisher and _advancedViewer each hold at most one media, and
 * ReferenceEquals checks on them make each teardown run once.
 */
using System.Text.Json.Nodes;
using Cydario.Core;
using static Cydario.Core.Localization;
using Cydario.Core.Media;

namespace Cydario.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Opens nothing when the caller lacks MANAGE_USERS or the user is unknown. Every button below
    /// shares one pending flag and one captured context, so at most one mutation from this drawer
    /// runs at a time, and all checks use the same captured connection whenever they are
    /// clicked.
    /// </summary>
    void ShowMemberManagement(int userId)
    {
        if (!Can("MANAGE_USERS") || !_users.ContainsKey(userId)) return;
        SettingsOverlay.Visibility = Visibility.Collapsed;
        var panel = OpenDrawer(T("管理成员"), "details");
        var context = CaptureSurfaceContext();
        // A snapshot taken when the drawer opens; the role labels, the assign/remove choice and
        // the ban button text are computed from it once and are not recomputed after a refresh.
        var user = _users.GetValueOrDefault(userId);
        // Set before each mutation and cleared in finally, so a second click while a call is
        // outstanding returns before any dialog is shown.
        var pending = false;
        var operationStatus = UiKit.Text("", 12, "#F2F3F5");
        UiKit.Heading(panel, UserName(userId), T("账号与身份组在整个 Cydario 平台生效。"));
        panel.Children.Add(operationStatus);
        // An empty message collapses the status line; any other text makes it visible.
        void SetStatus(string message)
        {
            operationStatus.Text = message;
            operationStatus.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
        }
        // One toggle button per role; null entries are skipped, and a missing roles list produces
        // no buttons.
        foreach (var role in (_bootstrap?["roles"]?.Arr() ?? Enumerable.Empty<JsonNode>()).Where(r => r is not null))
        {
            var roleId = role!["id"].Int(0);
            // A missing roleIds array yields null, which the == true comparison turns into "not
            // assigned".
            var assigned = user?["roleIds"]?.Arr().Any(value => value.Int() == roleId) == true;
            var roleAction = (assigned ? T("移除身份组 · ") : T("授予身份组 · ")) + role["name"].Str();
            UiKit.Button(panel, roleAction, async () =>
            {
                // pending is checked before the confirmation dialog, and only a confirmed dialog
                // leads to a server call.
                if (pending || !Confirm(T("修改身份组"), $"{roleAction}？")) return;
                pending = true;
                SetStatus(T("正在更新身份组…"));
                // On success the bootstrap is refreshed, but the action and label captured in this
                // closure stay as computed when the drawer opened.
                try { await _server!.MutateAsync("auth.mutateRole", new { action = assigned ? "remove" : "assign", userId, roleId }); await RefreshStructureAsync(); }
                catch (Exception ex) { SetStatus(ex is OperationCanceledException ? T("操作已取消。") : ex.Message); }
                finally { pending = false; }
            });
        }
        // Moving is offered only with MOVE_MEMBERS, only among the view model's voice channels,
        // and the first one is preselected.
        if (Can("MOVE_MEMBERS"))
        {
            var voiceChoices = _vm.Channels.Where(c => c.IsVoice)
                .Select(c => new Choice(c.Id, c.Name)).ToList();
            var target = UiKit.Select(panel, T("移动到语音频道"), voiceChoices, voiceChoices.FirstOrDefault());
            UiKit.Button(panel, T("移动成员"), async () =>
            {
                if (pending) return;
                // Read at click time, so whatever channel is selected now is used.
                var Target = target.Selected;
                // Finds this user's bootstrap voiceChannels entry; its email is used in the
                // confirmation text.
                var membership = _bootstrap?["voiceChannels"]?.Arr().FirstOrDefault(n =>
                    n?["userId"].Int(0) == userId);
                var current = _users.GetValueOrDefault(userId)?["voice"];
                // The move is refused with a status message when no such entry exists, or when the
                // user's live voice record already shows the target channel.
                if (membership is null || current?["channelId"].IntOrNull() == Target.Id)
                {
                    SetStatus(T(membership is null
                        ? "该成员已离开语音频道，请刷新后重试。"
                        : "该成员已在目标语音频道中。"));
                    return;
                }
                var email = membership["email"].Str();
                var confirmation = $"{T("将扬声器上的 ")}{UserName(userId)}{T(" 移动到 ")}{Target.Name}？";
                // The email line is appended only when it is non-empty.
                if (email.Length > 0) confirmation += "\n\n" + email;
                if (!Confirm(T("移动成员"), confirmation)) return;
                pending = true;
                SetStatus(T("正在移动成员…"));
                try
                {
                    // ifCurrent carries the channel id and presenceSeq read before the dialog,
                    // with presenceSeq defaulting to 0, or null when the user had no voice record.
                    await _server!.MutateAsync("voice.moveMember",
                        new { userId, channelId = Target.Id,
                              ifCurrent = current is null ? null
                                  : new { channelId = current["channelId"].IntOrNull(),
                                          presenceSeq = current["presenceSeq"].Int(0) } });
                }
                catch (RpcException ex) when (ex.Code is "NOT_FOUND" or "CONFLICT")
                {
                    // On NOT_FOUND or CONFLICT the realtime snapshot is reapplied before asking
                    // the admin to retry. If that refresh fails with FORBIDDEN or UNAUTHORIZED,
                    // authentication-loss handling takes over and no status is set; finally still
                    // clears pending.
                    try { await RefreshStructureAsync(); }
                    catch (RpcException refreshFailure) when (refreshFailure.Code is "FORBIDDEN" or "UNAUTHORIZED")
                    { await SessionReplacedAsync(context.Connection, refreshFailure.Message); return; }
                    SetStatus(T("该成员已离开语音频道，请刷新后重试。"));
                }
                catch (Exception ex) { SetStatus(ex is OperationCanceledException ? T("操作已取消。") : ex.Message); }
                finally { pending = false; }
            });
        }
        if (Can("VIEW_USER_SENSITIVE_DATA")) UiKit.Button(panel, T("登录历史"), () => ShowRecentLoginsAsync(userId));
        // Disconnect, ban and the reason field are never built for the admin's own account.
        if (userId == _ownId) return;
        // One reason box is shared by disconnect and ban; its text is trimmed, and null becomes an
        // empty string.
        var reason = UiKit.Input(panel, T("原因（可选）"), "", 240);
        UiKit.Button(panel, T("断开此成员的连接…"), async () =>
        {
            // Disconnect is also skipped when the captured connection is no longer open or the
            // user has vanished from _users since the drawer opened.
            if (pending || !context.Connection.Connected || !_users.ContainsKey(userId)
                || !Confirm(T("断开连接"), T("这会结束该成员当前的会话，不会删除账号。"))) return;
            pending = true;
            SetStatus(T("正在断开连接…"));
            // Only disconnect reports success in the status line; the role path refreshes instead,
            // and ban sets no success text.
            try { await _server!.MutateAsync("auth.mutateMember", new { action = "disconnect", userId, reason = reason.Text?.Trim() ?? "" }); SetStatus(T("已断开该成员的连接。")); }
            catch (Exception ex) { SetStatus(ex is OperationCanceledException ? T("操作已取消。") : ex.Message); }
            finally { pending = false; }
        });
        // Taken from the opening snapshot, so the button toggles the state seen then; a missing
        // banned field counts as not banned.
        var banned = user?["banned"].Bool(false) == true;
        UiKit.Button(panel, banned ? T("解除封禁") : T("封禁此成员…"), async () =>
        {
            // Both are blocked while another action is pending or the captured connection is no
            // longer open.
            if (pending || !context.Connection.Connected || !Confirm(banned ? T("解除封禁") : T("封禁成员"), T(banned ? "解除封禁不会恢复已断开的会话。" : "封禁后该成员无法登录，并会断开未完成的传输。"))) return;
            pending = true;
            SetStatus(T(banned ? "正在解除封禁…" : "正在封禁该成员…"));
            try { await _server!.MutateAsync("auth.mutateMember", new { action = banned ? "unban" : "ban", userId, reason = reason.Text?.Trim() ?? "" }); }
            catch (Exception ex) { SetStatus(ex is OperationCanceledException ? T("操作已取消。") : ex.Message); }
            finally { pending = false; }
        });
    }

    /// <summary>
    /// True only after a publish has finished and set Published; a publisher that is still starting
    /// does not count as sharing.
    /// </summary>
    bool AdvancedSharing => _advancedPublisher?.Published == true;

    /// <summary>
    /// A room is current only while it is still the active room, its voice session and connection
    /// are still the active ones, the connection is Connected, and the server still advertises
    /// advancedScreenSharing. Async steps recheck this after awaiting so results for a replaced
    /// room are discarded.
    /// </summary>
    bool IsCurrent(AdvancedRoom room) => ReferenceEquals(
        _advancedRoom, room) && ReferenceEquals(_voice, room.Voice)
        && ReferenceEquals(_server, room.Connection) && room.Connection.Connected
        && SupportsServerFeature("advancedScreenSharing");

    /// <summary>
    /// Accepts only a JSON object for this room's voice channel with a session id of 1 to 149
    /// characters, a positive publisher id, and a publisher uid in the unsigned 32-bit range
    /// 1..4294967295. Anything else yields null. For example, publisherUid 4294967296 is rejected.
    /// </summary>
    static AdvancedStream? ReadAdvancedStream(AdvancedRoom room, JsonNode? value)
    {
        if (value is not JsonObject || value["channelId"].Int(0) != room.Voice.ChannelId) return null;
        var stream = new AdvancedStream(value["sessionId"].Str(), value["publisherId"].Int(0),
            value["publisherUid"].Long(0));
        return stream.Id.Length is > 0 and < 150 && stream.PublisherId > 0
            && stream.PublisherUid is > 0 and <= 4_294_967_295L
            ? stream : null;
    }

    /// <summary>
    /// Runs for the life of a room. It subscribes to change events, then polls
    /// voice.getAdvancedScreens every eight seconds until the room stops being current or its Stop
    /// token is cancelled.
    /// </summary>
    async Task ObserveAdvancedRoomAsync(AdvancedRoom room)
    {
        try
        {
            var server = room.Connection;
            var cancellation = room.Stop.Token;
            // Events run on the UI thread and are ignored once the room is no longer current. Each
            // applied event bumps Revision so that a poll begun before it cannot overwrite it.
            var subscription = await server.SubscribeAsync("voice.onAdvancedScreenChange", data => Ui(() =>
            {
                if (!IsCurrent(room) || data is not JsonObject payload) return;
                var stream = ReadAdvancedStream(room, payload["session"]);
                if (stream is null) return;
                // Statuses other than started or stopped are ignored and leave Revision unchanged.
                var status = payload["status"].Str();
                if (status == "started")
                {
                    room.Revision++;
                    SetAdvancedStream(room, stream);
                }
                else if (status == "stopped")
                {
                    room.Revision++;
                    RemoveAdvancedStream(room, stream);
                }
            }), room.Scope);
            // If the room was replaced while subscribing, the new subscription is removed at once
            // rather than stored.
            if (!IsCurrent(room)) { await server.UnsubscribeAsync(subscription); return; }
            room.Subscription = subscription;
        }
        catch (Exception) when (room.Stop.IsCancellationRequested) { return; }
        catch (Exception)
        {
            // The periodic query below still reconstructs state if subscription fails.
        }
        while (IsCurrent(room))
        {
            try
            {
                // Revision is read before the query. If an event lands meanwhile, the snapshot is
                // discarded and the next poll retries: for example, 3 is read, a started event
                // makes it 4, and this snapshot is skipped.
                var revision = room.Revision;
                var snapshot = await room.Connection.QueryAsync("voice.getAdvancedScreens",
                    room.Scope, room.Stop.Token);
                if (IsCurrent(room) && revision == room.Revision && snapshot?["sessions"] is JsonArray values)
                {
                    var current = values.Select(v => ReadAdvancedStream(room, v))
                        .OfType<AdvancedStream>().ToArray();
                    // The snapshot is applied as the full state: listed streams are added or
                    // replaced, and stored streams it lacks are removed.
                    foreach (var stream in current) SetAdvancedStream(room, stream);
                    foreach (var old in room.Streams.Values.ToArray())
                        if (!current.Any(stream => stream == old)) RemoveAdvancedStream(room, old);
                    // If the server no longer lists our own published stream, the publisher is
                    // stopped with notifyServer false.
                    if (_advancedPublisher is { Published: true } publishingForUi)
                    {
                        var publishing = publishingForUi.Stream;
                        if (publishing is not null && !current.Any(stream => stream == publishing))
                            await StopAdvancedPublisherAsync(room, publishingForUi, false);
                    }
                }
                await Task.Delay(TimeSpan.FromSeconds(8), room.Stop.Token);
            }
            catch (OperationCanceledException) when (room.Stop.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                // FORBIDDEN, UNAUTHORIZED or NOT_FOUND on a current room clears every stream and
                // stops the publisher without a server call. Other errors only wait and retry, and
                // cancellation during that wait ends the loop.
                if (IsCurrent(room) && ex is RpcException { Code: "FORBIDDEN" or "UNAUTHORIZED" or "NOT_FOUND" })
                {
                    foreach (var old in room.Streams.Values.ToArray()) RemoveAdvancedStream(room, old);
                    if (_advancedPublisher is { } publisher)
                        await StopAdvancedPublisherAsync(room, publisher, false);
                }
                try { await Task.Delay(TimeSpan.FromSeconds(8), room.Stop.Token); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    /// <summary>
    /// Our own stream never gets a card here, because publishing adds its own. An equal stream is a
    /// no-op. A different session from the same publisher is removed first, so its card and any
    /// viewer are torn down before the new card is added.
    /// </summary>
    void SetAdvancedStream(AdvancedRoom room, AdvancedStream stream)
    {
        if (stream.PublisherId == _ownId) return;
        if (room.Streams.TryGetValue(stream.PublisherId, out var previous))
        {
            if (previous == stream) return;
            RemoveAdvancedStream(room, previous);
        }
        room.Streams[stream.PublisherId] = stream;
        _vm.Streams.Add(new StreamItem(stream.PublisherId, AdvancedScreenKind,
            UserName(stream.PublisherId) + T(" 的高级屏幕共享")));
    }

    /// <summary>
    /// If the stream is our own publish, the publisher is stopped without a server call, and that
    /// task is not awaited. Removal then happens only if the stored entry equals this stream, so a
    /// stale stopped event for an older session leaves the newer one alone.
    /// </summary>
    void RemoveAdvancedStream(AdvancedRoom room, AdvancedStream stream)
    {
        if (_advancedPublisher is { } publisher && publisher.Stream is { } publishing && publishing == stream)
            StopAdvancedPublisherAsync(room, publisher, false);
        if (!room.Streams.TryGetValue(stream.PublisherId, out var current) || current != stream) return;
        room.Streams.Remove(stream.PublisherId);
        RemoveAdvancedCard(stream.PublisherId);
        // A viewer of the removed stream is ended without a failure notice.
        if (_advancedViewer is { Stream: { } viewing } viewer && viewing == stream)
            _ = EndAdvancedViewerAsync(viewer, false);
    }

    void RemoveAdvancedCard(int userId)
    {
        // Removes only the first card matching both the user and the advanced kind.
        if (_vm.Streams.FirstOrDefault(item =>
            item.UserId == userId && item.Kind == AdvancedScreenKind) is { } card)
            _vm.Streams.Remove(card);
    }

    /// <summary>
    /// Refuses to start while the advanced capability is still being checked. It then requires a
    /// connected voice session and the screenSharing feature, asks the current advanced room
    /// whether this client may publish there, and opens the share picker, which offers the
    /// advanced path only when that capability allows it.
    /// </summary>
    async Task OpenScreenShareAsync(VoiceSession voice)
    {
        if (_checkingAdvancedShare)
        {
            Notice(T("正在确认当前服务器的音视频能力…"), NoticeKind.Info);
            return;
        }
        if (!voice.IsConnected) return;
        if (!SupportsServerFeature("screenSharing"))
        {
            Notice(T("服务器暂不支持屏幕共享。"), NoticeKind.Warning);
            return;
        }
        await StartAdvancedShare(voice);
    }

    async Task StartAdvancedShare(VoiceSession voice)
    {
        // Returns early if the session was replaced, a capability check is already running, or
        // an advanced publisher exists, so two checks or shares cannot overlap.
        if (!ReferenceEquals(_voice, voice) || _checkingAdvancedShare || _advancedPublisher != null) return;
        var room = _advancedRoom;
        var scope = CaptureSurfaceContext();
        long versionAtOpen = _modalOpenVersion;
        bool advanced = false;
        if (room != null && IsCurrent(room))
        {
            _checkingAdvancedShare = true;
            try
            {
                // A failed or cancelled query leaves advanced false, so the picker still opens
                // without the advanced option. The finally block clears the flag so that a
                // failure does not block later attempts.
                var capability = await room.Connection.QueryAsync("voice.advancedScreenCapability", room.Scope, room.Stop.Token);
                advanced = capability != null && Json.Bool(capability["canPublish"]) && IsCurrent(room);
            }
            catch { }
            finally
            {
                _checkingAdvancedShare = false;
            }
        }
        // The picker opens only if the surface session and voice session are unchanged and no
        // modal has been opened since the check began.
        if (!scope.SameSession(this) || !ReferenceEquals(_voice, voice) || _modalOpenVersion != versionAtOpen) return;
        // The picker takes the source and the audio choice; quality comes from the settings, and
        // a room that lets this client publish takes the share on the advanced path.
        if (Dialogs.Share(this, _settings) is not { } picked || !CanStartScreenShare(voice)) return;
        await StartScreenShareAsync(voice, new ScreenShareChoice(picked.Source, _settings.ShareHeight, _settings.ShareFps,
            _settings.ShareBitrateKbps, _settings.AdaptiveShareBitrate, picked.Audio, advanced, _settings.AdvancedSharePreference));
    }

    /// <summary>
    /// The picker's start: an advanced choice publishes in the current advanced room, any other
    /// choice starts a standard share. Any failure becomes a warning notice.
    /// </summary>
    async Task StartScreenShareAsync(VoiceSession voice, ScreenShareChoice choice)
    {
        try { await ApplyScreenShareChoiceAsync(voice, choice.Advanced ? _advancedRoom : null, choice); }
        catch (Exception ex)
        {
            AppLog.Write("screen-share", ex.Message);
            Notice(T("屏幕共享启动失败，请重试。"), NoticeKind.Warning);
        }
    }

    /// <summary>
    /// A share can start only on the current, connected voice session while nothing is shared.
    /// </summary>
    bool CanStartScreenShare(VoiceSession voice) =>
        ReferenceEquals(_voice, voice) && voice.IsConnected && !voice.IsSharing && _advancedPublisher is null;

    /// <summary>
    /// Throws when the room isn't current, a publisher already exists, voice is already sharing, or
    /// another publisher operation (start or stop) is counted. _advancedPublisher is set before the
    /// first await, so a concurrent call fails this check; PublisherOperations counts this call
    /// until finally.
    /// </summary>
    async Task PublishAdvancedAsync(AdvancedRoom room, ScreenShareChoice choice)
    {
        if (!IsCurrent(room) || _advancedPublisher is not null || room.Voice.IsSharing
            || room.PublisherOperations != 0)
            throw AdvancedConnectionError();
        var context = CaptureSurfaceContext();
        var media = new AdvancedMedia(new AdvancedScreenRenderer(true))
        {
            Preference = choice.Preference
        };
        var capture = new AdvancedScreenCapture(media.Renderer);
        media.Capture = capture;
        _advancedPublisher = media;
        room.PublisherOperations++;
        var server = room.Connection;
        var cancellation = media.Stop.Token;
        // Renderer notifications are handled on the UI thread.
        media.Renderer.Notification += message => Ui(() =>
        {
            switch (message["type"].Str())
            {
                case "publisher-state":
                    var connected = message["state"].Str() == "connected";
                    media.Connected = connected;
                    // After a device-lost, the next connected state clears Reconnecting and asks
                    // the renderer to restore the preference.
                    if (connected && media.Reconnecting)
                    {
                        media.Reconnecting = false;
                        _ = media.Renderer.RequestAsync("restore-preference", null, cancellation, 18);
                    }
                    break;
                case "device-lost":
                    media.Reconnecting = true;
                    break;
                case "restart-capture":
                    // The publisher does not restart its capture with another choice, so the
                    // publisher is stopped.
                    _ = StopAdvancedPublisherAsync(room, media);
                    break;
                case "renewal-failed":
                    // If the voice session reports a screen broadcast, that broadcast is stopped;
                    // otherwise the advanced publisher is stopped.
                    _ = (room.Voice.IsSharing
                        ? room.Voice.StopShareAsync()
                        : StopAdvancedPublisherAsync(room, media));
                    break;
                case "failed":
                    _ = StopAdvancedPublisherAsync(room, media);
                    Notice(T("高级屏幕共享发布中断，请重新开始。"), NoticeKind.Warning);
                    break;
                default:
                    OnAdvancedPublisherMessage(message, room, media);
                    break;
            }
        });
        capture.Failed += () => Ui(() => _ = StopAdvancedPublisherAsync(room, media));
        try
        {
            // The renderer view is parked as an invisible 1×1 child of Workspace before the
            // renderer is initialized and capture starts.
            ParkAdvancedPublisher(media);
            await media.Renderer.InitializeAsync(cancellation);
            await capture.StartAsync(choice, cancellation);
            // Losing the room after capture starts throws, so the catch tears the capture down.
            if (!IsCurrent(room)) throw AdvancedConnectionError();
            // Called with a default token, so cancelling media.Stop does not abort this start
            // request.
            var result = await server.MutateAsync("voice.startAdvancedScreen", room.Scope, default);
            var stream = ReadAdvancedStream(room, result?["session"])
                ?? throw AdvancedConnectionError();
            // Stream isn't stored on media yet, so the teardown in catch would not release it; the
            // session is released here before throwing, also when the publisher was stopped while
            // the request was in flight.
            if (!IsCurrent(room) || cancellation.IsCancellationRequested)
            {
                await ReleaseAdvancedPublisherAsync(room, stream);
                throw AdvancedConnectionError();
            }
            // From here on, any failure makes the catch release the session through
            // StopAdvancedPublisherAsync.
            media.Stream = stream;
            var credentials = ReadAdvancedCredentials(result);
            // The publisher connects deafened, with muted passed as true.
            await ConnectAdvancedMediaAsync(media, stream, credentials, muted: true);
            await server.MutateAsync("voice.confirmAdvancedScreen",
                new { channelId = room.Voice.ChannelId, sessionId = stream.Id,
                    hasAudio = choice.Audio }, cancellation);
            if (!IsCurrent(room)) throw AdvancedConnectionError();
            // Marks the change so a poll already in flight is discarded rather than applied over
            // the new state.
            room.Revision++;
            media.Published = true;
            RememberAdvancedPreference(choice.Preference);
            _vm.Streams.Add(new StreamItem(_ownId, AdvancedScreenKind,
                T("你的高级屏幕共享")));
            UpdateSharingButtons();
            PlaySound(NotificationTone.ShareOn);
            // The renewal loop runs unawaited for as long as this media lives.
            _ = RenewAdvancedAsync(room, media, credentials, publish: true);
            await WatchStreamAsync(room.Voice, _ownId, AdvancedScreenKind);
        }
        catch
        {
            // Every failure tears the publisher down and rethrows to the caller.
            await StopAdvancedPublisherAsync(room, media);
            throw;
        }
        finally { room.PublisherOperations--; }
    }

    /// <summary>
    /// Detaches the view and shrinks it to a transparent, non-hit-testable 1×1 element at index 0
    /// of Workspace, beneath its other children. The renderer keeps running without showing video;
    /// this is used at start and when we stop watching our own share.
    /// </summary>
    void ParkAdvancedPublisher(AdvancedMedia media)
    {
        media.Renderer.Detach();
        var view = media.Renderer.View;
        view.Width = view.Height = 1;
        ((UIElement)view).Opacity = 0;
        view.IsHitTestVisible = false;
        Workspace.Children.Insert(0, view);
    }

    static InvalidOperationException AdvancedConnectionError() => new(T("高级屏幕共享连接失败，请重试。"));

    /// <summary>
    /// Requires non-empty appId, channel and token, a positive expiresAt, and a uid in the unsigned
    /// 32-bit range, and returns a deep clone detached from the response.
    /// </summary>
    static JsonObject ReadAdvancedCredentials(JsonNode? result)
    {
        if (result?["credentials"] is not JsonObject credentials
            || credentials["appId"].Str().Length == 0
            || credentials["channel"].Str().Length == 0
            || credentials["token"].Str().Length == 0
            || credentials["expiresAt"].Long(0) <= 0
            || credentials["uid"].Long(0) is <= 0
                or > 4_294_967_295L)
            throw AdvancedConnectionError();
        return (JsonObject)credentials.DeepClone();
    }

    static Task ConnectAdvancedMediaAsync(AdvancedMedia media, AdvancedStream stream,
        JsonObject credentials, bool muted)
    {
        // The renderer receives a separate copy of the credentials, so the caller's object can be
        // replaced during renewal.
        return media.Renderer.RequestAsync("connect", new JsonObject
            {
                ["publisherUid"] = stream.PublisherUid,
                ["credentials"] = credentials.DeepClone(),
                ["deafened"] = muted
            }, media.Stop.Token, 18);
    }

    /// <summary>
    /// Waits until 30 seconds before expiry, clamped between 1 second and 1 hour, then renews and
    /// passes only the new token to the renderer. For example, 120000 ms left waits 90000 ms; 10000
    /// ms left waits 1000 ms; two hours left renews after one hour.
    /// </summary>
    async Task RenewAdvancedAsync(AdvancedRoom room, AdvancedMedia media,
        JsonObject credentials, bool publish)
    {
        var cancellation = media.Stop.Token;
        try
        {
            while (IsCurrent(room))
            {
                // The loop ends once media has no stream.
                if (media.Stream is not { } stream) return;
                var remaining = credentials["expiresAt"].Long(0)
                    - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // Credentials that have already expired are treated as a failure.
                if (remaining <= 0) throw AdvancedConnectionError();
                await Task.Delay(TimeSpan.FromMilliseconds(Math.Clamp(
                    remaining - 30000, 1_000, 3_600_000)), cancellation);
                var result = await room.Connection.MutateAsync("voice.renewAdvancedScreen",
                    new { channelId = room.Voice.ChannelId, sessionId = stream.Id,
                        role = publish ? "publisher" : "viewer" }, cancellation);
                credentials = ReadAdvancedCredentials(result);
                await media.Renderer.RequestAsync("renew", new JsonObject
                {
                    ["token"] = credentials["token"].Str()
                }, cancellation, 18);
            }
        }
        catch (Exception) when (cancellation.IsCancellationRequested) { return; }
        catch
        {
            // A renewal failure for the active publisher stops it, with a warning only if the room
            // is still current. A viewer failure ends the viewer and reports the failure. A
            // publisher that is no longer active is left alone.
            if (publish && ReferenceEquals(_advancedPublisher, media))
            {
                await StopAdvancedPublisherAsync(room, media);
                if (IsCurrent(room)) Notice(T("高级屏幕共享连接失败，请重试。"), NoticeKind.Warning);
                return;
            }
            if (!publish)
                await EndAdvancedViewerAsync(media, true);
        }
    }

    /// <summary>
    /// Needs the current room bound to this voice session. Watching our own published stream just
    /// shows the local publisher's view, with no second connection.
    /// </summary>
    async Task WatchAdvancedAsync(VoiceSession voice, int userId)
    {
        if (_advancedRoom is not { } room || !IsCurrent(room)
            || !ReferenceEquals(room.Voice, voice)) throw AdvancedConnectionError();
        if (userId == _ownId && _advancedPublisher is { Published: true } local)
        {
            AttachAdvancedVideo(local);
            return;
        }
        // Only streams already recorded in room.Streams can be watched.
        if (!room.Streams.TryGetValue(userId, out var stream)) throw AdvancedConnectionError();
        // _advancedViewer is assigned before any await, so teardown and the notification checks
        // below can recognise this media.
        var media = new AdvancedMedia(new AdvancedScreenRenderer(false)) { Stream = stream };
        _advancedViewer = media;
        AttachAdvancedVideo(media);
        // ended ends the viewer as a failure and source-ended ends it normally. viewer-state
        // applies only while this media is the active viewer, the watched card is this publisher's
        // advanced stream, and Stop has not been requested.
        media.Renderer.Notification += message =>
        {
            var type = message["type"].Str();
            if (type == "ended") _ = EndAdvancedViewerAsync(media, true);
            else if (type == "source-ended") _ = EndAdvancedViewerAsync(media, false);
            else if (type == "viewer-state" && ReferenceEquals(_advancedViewer, media)
                && _watchUser == stream.PublisherId && _watchKind == AdvancedScreenKind
                && !media.Stop.IsCancellationRequested)
            {
                media.Reconnecting = message["state"].Str() == "reconnecting";
                // Bumping StatsRevision and clearing _watchSample restart the displayed
                // statistics.
                media.StatsRevision++;
                _watchSample = null;
                RefreshWatchStatus();
            }
        };
        var cancellation = media.Stop.Token;
        try
        {
            await media.Renderer.InitializeAsync(cancellation);
            var result = await room.Connection.MutateAsync("voice.watchAdvancedScreen",
                room.Session(stream.Id), cancellation);
            // The response must describe the same stream by value equality; any other session is a
            // connection error.
            if (ReadAdvancedStream(room, result?["session"]) != stream)
                throw AdvancedConnectionError();
            var credentials = ReadAdvancedCredentials(result);
            // Connects with the current deafened state, then applies it again after connecting.
            await ConnectAdvancedMediaAsync(media, stream, credentials, _deafened);
            // If this viewer was replaced or cancelled while connecting, it returns without
            // marking Ready or starting renewal.
            if (!ReferenceEquals(_advancedViewer, media) || cancellation.IsCancellationRequested)
                return;
            media.Ready = true;
            media.Renderer.SetDeafened(_deafened);
            _ = RenewAdvancedAsync(room, media, credentials, publish: false);
        }
        catch
        {
            // The viewer is always stopped. The error is rethrown unless cancellation was
            // requested and the user is no longer watching this publisher's advanced stream.
            await StopAdvancedViewerAsync(media);
            if (!cancellation.IsCancellationRequested
                || _watchUser == userId && _watchKind == AdvancedScreenKind) throw;
        }
    }

    /// <summary>
    /// Moves the renderer view into VideoViewport and clears the parked size and opacity so it
    /// takes its natural layout; it takes no input or focus.
    /// </summary>
    void AttachAdvancedVideo(AdvancedMedia media)
    {
        media.Renderer.Detach();
        var view = media.Renderer.View;
        view.ClearValue(WidthProperty);
        view.ClearValue(HeightProperty);
        view.ClearValue(OpacityProperty);
        view.IsHitTestVisible = false;
        view.Focusable = false;
        VideoViewport.Children.Add(view);
        RefreshAdvancedFocusPreview();
    }

    /// <summary>
    /// The video view shows either the advanced renderer or the frame image: the frame image gives
    /// way while an advanced renderer view sits in VideoViewport.
    /// </summary>
    void RefreshAdvancedFocusPreview()
    {
        bool advanced = VideoViewport.Children.OfType<UIElement>().Any(child =>
            ReferenceEquals(child, _advancedViewer?.Renderer.View) || ReferenceEquals(child, _advancedPublisher?.Renderer.View));
        VideoImage.Visibility = advanced ? Visibility.Collapsed : Visibility.Visible;
    }

    async Task UpdateWatchStatsAsync(AdvancedMedia media, VoiceSession voice, long generation)
    {
        long revision = media.StatsRevision;
        // A stats result counts only if no newer poll has changed StatsRevision, the voice
        // session and generation match, and the media has not been stopped.
        bool stillCurrent() => media.StatsRevision == revision
            && ReferenceEquals(_voice, voice)
            && _videoFrames.Generation == generation
            && !media.Stop.IsCancellationRequested;
        // Polling stays true for the duration of the request and is cleared in finally, even
        // on failure.
        media.Polling = true;
        try
        {
            var result = await media.Renderer.RequestAsync("stats", new JsonObject(), media.Stop.Token, seconds: 3);
            if (!stillCurrent())
                return;
            if (result != null && Json.Bool(result["playing"]))
            {
                // The bitrate is divided by 1000, so a sampled 2500 becomes 2.5. A missing
                // metric stays null.
                _watchSample = new ReceiveSample(
                    FormatResolution(ReadStreamMetric(result, "width"), ReadStreamMetric(result, "height"), "—"),
                    ReadStreamMetric(result, "receiveFps"),
                    ReadStreamMetric(result, "bitrateKbps") is { } sampledKbps ? sampledKbps / 1000d : null,
                    ReadStreamMetric(result, "lossPercent"),
                    Environment.TickCount64,
                    DateTimeOffset.Now);
            }
            else
            {
                // A null result or one that is not playing clears the sample, so the status
                // shows no stats.
                _watchSample = null;
            }
            RefreshWatchStatus();
        }
        catch (Exception) when (!stillCurrent())
        {
        }
        catch (Exception failure)
        {
            // Stale failures are dropped silently by the filtered catch above. Current ones
            // are logged by exception type name only, and the status is refreshed.
            AppLog.Write("watch-stats", failure.GetType().Name);
            RefreshWatchStatus();
        }
        finally
        {
            media.Polling = false;
        }
    }

    async Task StopWatchingStreamAsync(VoiceSession voice, int userId, string kind)
    {
        // Non-advanced kinds are handled by the voice session. For our own stream the publisher
        // keeps running and only its view is parked; a viewer of that user is stopped.
        if (kind != AdvancedScreenKind) { await voice.StopWatchingAsync(userId, kind); return; }
        if (userId == _ownId && _advancedPublisher is { } publishing)
            ParkAdvancedPublisher(publishing);
        else if (_advancedViewer?.Stream?.PublisherId == userId)
            await StopAdvancedViewerAsync(_advancedViewer);
    }

    void ClearAdvancedVideo(int userId)
    {
        // Acts only when the watched item is this user's advanced stream; it then resets the
        // watched user, frames, image and pop-out window.
        if (_watchUser != userId || _watchKind != AdvancedScreenKind) return;
        _watchUser = 0;
        _videoFrames.Clear();
        VideoImage.Source = null;
        _popout?.Close();
        UpdateVideoPresentation();
    }

    async Task EndAdvancedViewerAsync(AdvancedMedia media, bool reportFailure)
    {
        if (!ReferenceEquals(_advancedViewer, media) || media.Stream is not { } stream) return;
        // showing is captured before ClearAdvancedVideo resets _watchUser.
        var showing = _watchUser == stream.PublisherId && _watchKind == AdvancedScreenKind;
        ClearAdvancedVideo(stream.PublisherId);
        var generation = _videoFrames.Generation;
        if (showing && !reportFailure) Notice(T("屏幕共享已结束"), NoticeKind.Info);
        await StopAdvancedViewerAsync(media);
        // The failure notice appears only if nothing new started being watched during teardown
        // (_watchUser still 0 and the frame generation unchanged) and the room is still current.
        if (showing && reportFailure && _watchUser == 0 && _videoFrames.Generation == generation
            && _advancedRoom is { } room && IsCurrent(room))
            Notice(T("高级屏幕共享连接失败，请重试。"), NoticeKind.Warning);
    }

    async Task StopAdvancedViewerAsync(AdvancedMedia media)
    {
        // Clears the field before any await, so a repeated or concurrent call for the same media
        // returns at once.
        if (!ReferenceEquals(_advancedViewer, media)) return;
        _advancedViewer = null;
        media.Stop.Cancel();
        media.Renderer.Detach();
        await media.Renderer.DisposeAsync();
    }

    /// <summary>
    /// Runs once per media. PublisherOperations counts this teardown so a new publish can't start
    /// until the release finishes. The capture is disposed before the renderer, the renderer is
    /// disposed even if that fails, and the server release runs even if disposal throws.
    /// </summary>
    async Task StopAdvancedPublisherAsync(AdvancedRoom room, AdvancedMedia media, bool notifyServer = true)
    {
        if (!ReferenceEquals(_advancedPublisher, media)) return;
        room.PublisherOperations++;
        _advancedPublisher = null;
        media.Stop.Cancel();
        media.Renderer.Detach();
        if (media.Published)
        {
            ClearAdvancedVideo(_ownId);
            RemoveAdvancedCard(_ownId);
            UpdateSharingButtons();
            // The stop sound plays only while the room's voice session is still the active one.
            if (ReferenceEquals(_voice, room.Voice))
                PlaySound(NotificationTone.ShareOff);
        }
        try
        {
            try
            {
                if (media.Capture is { } capture) await capture.DisposeAsync();
            }
            finally { await media.Renderer.DisposeAsync(); }
        }
        finally
        {
            if (notifyServer && media.Stream is { } stream)
                await ReleaseAdvancedPublisherAsync(room, stream);
            room.PublisherOperations--;
        }
    }

    static async Task ReleaseAdvancedPublisherAsync(AdvancedRoom room, AdvancedStream stream)
    {
        // Skipped when disconnected; otherwise the server gets four seconds, and every error is
        // swallowed so teardown always completes.
        if (!room.Connection.Connected) return;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(4));
        try
        {
            await room.Connection.MutateAsync("voice.stopAdvancedScreen", room.Session(stream.Id), timeout.Token);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Binds the advanced room to a joined voice session on the current connection and starts its
    /// observer; LeaveAdvancedRoomAsync undoes it when voice is left. Without the server feature
    /// there is no room.
    /// </summary>
    void EnterAdvancedRoom(VoiceSession voice)
    {
        if (_advancedRoom != null || _server is not { } connection || !SupportsServerFeature("advancedScreenSharing")) return;
        var room = new AdvancedRoom(connection, voice);
        _advancedRoom = room;
        _ = ObserveAdvancedRoomAsync(room);
    }

    async Task LeaveAdvancedRoomAsync()
    {
        if (_advancedRoom is not { } room) return;
        // Clearing the room first makes IsCurrent false for everything tied to it, and cancelling
        // Stop ends the observer loop and its delays.
        _advancedRoom = null;
        room.Stop.Cancel();
        // Publisher and viewer teardown start together and are awaited only after the video is
        // cleared and the subscription removed, with unsubscribe errors ignored.
        var publishing = _advancedPublisher is { } publisher
            ? StopAdvancedPublisherAsync(room, publisher)
            : Task.CompletedTask;
        var watching = _advancedViewer is { } viewer
            ? StopAdvancedViewerAsync(viewer)
            : Task.CompletedTask;
        ClearAdvancedVideo(_watchUser);
        if (room.Subscription is { } subscription)
            try { await room.Connection.UnsubscribeAsync(subscription); }
            catch (Exception) { }
        await Task.WhenAll(publishing, watching);
    }

    /// <summary>
    /// Any value other than motion or detail, including null, becomes balanced.
    /// </summary>
    static string NormalizeSharePreference(string? value) => value is "motion" or "detail"
        ? value : "balanced";

    void RememberAdvancedPreference(string value)
    {
        // The preference stays applied in memory even if saving fails; IO and access errors give a
        // warning, and other exceptions propagate.
        _settings.AdvancedSharePreference = value;
        try { _settings.Save(); }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        { Notice(T("偏好已应用，但未能保存到本机。"), NoticeKind.Warning); }
    }
}
