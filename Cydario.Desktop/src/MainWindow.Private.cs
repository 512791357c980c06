/*
 * Applies one call snapshot to the local call state. Snapshots that don't name this account, older
 * revisions within an epoch, and ids already ended are dropped. An ended snapshot tears down the
 * matching call. Ringing starts the ring timer and sound. Active joins the voice channel, and if
 * the join misses the channel it ends the call and replays an ended snapshot through this same
 * method.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using Cydario.Core;
using Cydario.Core.Media;

namespace Cydario.Desktop;

public partial class MainWindow
{
    private async Task ReceivePrivateCallAsync(JsonNode? call, PrivateCallUiActions? actions = null)
    {
        if (call == null || Json.Int(call["callerId"]) != _ownId && Json.Int(call["calleeId"]) != _ownId) return;
        var connection = _server;
        int account = _ownId;
        // Captured so that code after each await can detect a server switch or account change and
        // stop without touching the newer session's state.
        bool connected() => connection == _server && account == _ownId;
        string epoch = Json.Str(call["_callEpoch"]);
        long revision = Json.Long(call["_callRevision"]);
        if (epoch.Length > 0)
        {
            // Within one epoch a lower revision is stale and dropped, while an equal revision is
            // applied again. A new epoch resets the baseline, and snapshots without an epoch skip
            // this check.
            if (epoch == _callSnapshotEpoch && revision < _callSnapshotRevision) return;
            _callSnapshotEpoch = epoch; _callSnapshotRevision = revision;
        }
        var id = Json.Str(call["id"]); var state = Json.Str(call["state"]);
        if (id.Length > 0 && state is "ringing" or "active" or "ended" && !_endedPrivateCalls.Contains(id))
        {
            _privateCallChanges++;
            if (state == "ended")
            {
                _endedPrivateCalls.Add(id);
                // Keeps the ended-id set at no more than 100 entries while late updates for
                // recently ended calls are still ignored.
                if (_endedPrivateCalls.Count > 100) _endedPrivateCalls.Remove(_endedPrivateCalls.First());
                if (_privateCall?["id"] is { } endedId && Json.Str(endedId) == id)
                {
                    _privateCallJoinCancellation?.Cancel();
                    _privateCall = null;
                    _joiningPrivateCall = "";
                    if (_endingPrivateCall == id) _endingPrivateCall = "";
                    _callRingTimer.Stop();
                    ClosePrivateCallModal();
                    await DeclineIncomingCallAsync();
                }
            }
            else if (state == "active" && !Json.Bool(call["mediaOwner"]))
            {
                // The call is active but this client does not hold its media, so the local call UI
                // is cleared whichever call id is held.
                _privateCallJoinCancellation?.Cancel();
                _privateCall = null;
                _joiningPrivateCall = "";
                _callRingTimer.Stop();
                ClosePrivateCallModal();
                await DeclineIncomingCallAsync();
            }
            else if (state == "ringing" && Json.Int(call["callerId"]) == _ownId && !Json.Bool(call["mediaOwner"])) return;
            else
            {
                // Read before _privateCall is overwritten, so repeated ringing snapshots for the
                // same call don't replay the sound or the tray notification.
                bool wasRinging = _privateCall?["id"] is { } oldId && Json.Str(oldId) == id && _privateCall?["state"] is { } oldState && Json.Str(oldState) == "ringing";
                _privateCall = call.DeepClone(); bool incoming = Json.Int(call["calleeId"]) == _ownId;
                int peer = Json.Int(call[incoming ? "callerId" : "calleeId"]); string title = Json.Str(call["kind"]) == "group" ? Json.Str(call["groupName"]) : UserName(peer);
                if (string.IsNullOrWhiteSpace(title)) title = Localization.T("语音通话");
                // Subscribes the tick handler once, since subscribing on every snapshot would run
                // it several times per tick.
                if (!_callTimerReady) { _callRingTimer.Tick += PrivateCallTimerElapsed; _callTimerReady = true; }
                if (state == "ringing" && _endingPrivateCall != id)
                {
                    if (!wasRinging) PlaySound(NotificationTone.CallRing);
                    _callRingTimer.Start();
                    if (incoming && !wasRinging && !IsActive)
                        ShowTrayNotification(10000, "Cydario · " + title, Localization.T("邀请你进行语音通话"),
                            restore => { RestoreWindow(); restore(); return Task.CompletedTask; });
                }
                else if (state == "active")
                {
                    _callRingTimer.Stop();
                    // A join for this call is still in flight, so a repeated active snapshot must
                    // not start a second one.
                    if (_joiningPrivateCall == id && _privateCallJoinCancellation != null) return;
                    if (_joiningPrivateCall != id && _endingPrivateCall != id)
                    {
                        _joiningPrivateCall = id;
                        bool alreadyInChannel = _voice?.ChannelId == Json.Int(call["channelId"]);
                        if (!alreadyInChannel)
                        {
                            var channel = new ChannelItem { Id = Json.Int(call["channelId"]), Name = title, IsDm = true, IsVoice = true };
                            using var cancellation = new CancellationTokenSource();
                            // Kept in a field so that an ended snapshot, or an active one without
                            // media ownership, arriving mid-join can cancel it.
                            _privateCallJoinCancellation = cancellation;
                            try
                            {
                                RenderPrivateCallModal(true);
                                if (actions == null)
                                {
                                    await JoinVoiceAsync(channel, false, false, null, connected, cancellation.Token);
                                    alreadyInChannel = _voice?.ChannelId == channel.Id;
                                }
                                else alreadyInChannel = await actions.Join(channel);
                            }
                            finally { if (ReferenceEquals(_privateCallJoinCancellation, cancellation)) _privateCallJoinCancellation = null; }
                            // The finally block clears the field only if no newer join replaced
                            // it. A cancelled join means teardown has already run, so nothing more
                            // is done.
                            if (cancellation.IsCancellationRequested) return;
                        }
                        if (!connected()) return;
                        if (!alreadyInChannel)
                        {
                            // Marks the call as ending so that the ringing and rejoin paths skip
                            // it while the end request is pending.
                            _endingPrivateCall = id;
                            try
                            {
                                await new PrivateCallSurface { connection = connection, window = this, account = account, id = id, actions = actions }
                                    .MutateCallAsync("calls.end");
                                if (!connected()) return;
                                var ended = call.DeepClone();
                                // Epoch and revision are removed so the synthetic snapshot skips
                                // the ordering check and is applied as an ended update, tearing
                                // the call down.
                                ended.AsObject().Remove("_callEpoch"); ended.AsObject().Remove("_callRevision");
                                ended["state"] = "ended";
                                await ReceivePrivateCallAsync(ended, actions);
                                return;
                            }
                            catch (Exception ex) { if (connected()) Notice(UserError.Format(ex), NoticeKind.Error); }
                        }
                    }
                }
                // Also reached after a failed end request, leaving the modal in its non-joining
                // state.
                if (connected()) RenderPrivateCallModal(false);
            }
        }
    }

    /// <summary>
    /// Call changes of this connection reach ReceivePrivateCallAsync through the listener, which
    /// drops events from a connection that is no longer the window's.
    /// </summary>
    private async Task SubscribePrivateCallsAsync(ServerConnection connection)
    {
        var listener = new PrivateCallListener { window = this, connection = connection };
        await connection.SubscribeAsync("calls.onChange", n => { if (n != null) listener.OnPrivateCall(n); });
    }

    /// <summary>
    /// Shows the held call in the call modal; connecting tells that its voice join is running.
    /// </summary>
    private void RenderPrivateCallModal(bool connecting)
    {
        if (_privateCall is not { } call) return;
        bool incoming = Json.Int(call["calleeId"]) == _ownId;
        int peer = Json.Int(call[incoming ? "callerId" : "calleeId"]);
        string title = Json.Str(call["kind"]) == "group" ? Json.Str(call["groupName"]) : UserName(peer);
        if (string.IsNullOrWhiteSpace(title)) title = Localization.T("语音通话");
        new PrivateCallSurface
        {
            connection = _server, window = this, account = _ownId, id = Json.Str(call["id"]), call = call,
            peer = peer, title = title, state = Json.Str(call["state"]), incoming = incoming
        }.Render(connecting);
    }

    /// <summary>
    /// The ring repeats on each tick while the held call is ringing and is not being ended here;
    /// any other state stops the timer.
    /// </summary>
    private void PrivateCallTimerElapsed(object? sender, EventArgs e) =>
        new PrivateCallSurface { window = this }.RingTimerTick(sender, e);

    /// <summary>
    /// A call that ended or went to another device takes its direct-message voice channel with it;
    /// any other voice channel is kept.
    /// </summary>
    private async Task DeclineIncomingCallAsync()
    {
        if (_desiredVoiceChannel is { IsDm: true, IsVoice: true } || _voice != null && _desiredVoiceChannel == null
            && _allChannels.FirstOrDefault(c => Json.Int(c["id"]) == _voice.ChannelId) is { } raw && Json.Bool(raw["isDm"]))
            await LeaveVoiceAsync(false);
    }

    sealed class PrivateCallListener
    {
        public MainWindow window;
        public ServerConnection connection;

        /// <summary>
        /// Both the connection check and the handling run inside window.Ui. An event from a
        /// connection that is no longer window._server is therefore dropped and never applied to
        /// the newer server's call state.
        /// </summary>
        internal void OnPrivateCall(JsonNode n)
        {
            window.Ui(() =>
            {
                if (window._server == connection)
                    window.Safe(() => window.ReceivePrivateCallAsync(n, null), false, null);
            });
        }
    }

    sealed class PrivateCallSurface
    {
        public ServerConnection? connection;
        public MainWindow window;
        public int account;
        public string id;
        public PrivateCallUiActions? actions;
        public JsonNode call;
        public int peer;
        public string title;
        public string state;
        public bool incoming;

        /// <summary>
        /// The surface is valid only while the same connection and the same own account are active
        /// as when it was built.
        /// </summary>
        internal bool SessionCurrent() => connection == window._server && account == window._ownId;

        /// <summary>
        /// This also requires that the window's active call has this surface's id and is not listed
        /// in _endedPrivateCalls. A missing "id" reads as "", and a missing call gives null.
        /// </summary>
        internal bool CallCurrent()
        {
            if (SessionCurrent())
            {
                string? currentId = window._privateCall == null ? null : Json.Str(window._privateCall["id"], "");
                if (currentId == id)
                    return !window._endedPrivateCalls.Contains(id);
            }
            return false;
        }

        /// <summary>
        /// With no actions, the request goes straight to the connection, and a disconnected state
        /// returns a faulted task instead of throwing, so the error appears where the task is
        /// awaited. With actions, the callId is sent as a JsonObject.
        /// </summary>
        internal Task<JsonNode> MutateCallAsync(string route)
        {
            if (actions == null)
            {
                if (!(connection?.Connected ?? false))
                    return Task.FromException<JsonNode>(new InvalidOperationException(Localization.T("尚未连接服务器。")));
                return connection.MutateAsync(route, new { callId = id }, default);
            }
            return actions.Mutate(route, new JsonObject { ["callId"] = id });
        }

        /// <summary>
        /// On each tick the ring plays again while the active call is "ringing" and is not being
        /// ended here. Any other state, including no call, stops the timer. The ! holds because
        /// callState is only "ringing" when a call exists.
        /// </summary>
        internal void RingTimerTick(object? sender, EventArgs e)
        {
            string? callState = window._privateCall == null ? null : Json.Str(window._privateCall["state"], "");
            if (callState == "ringing" && window._endingPrivateCall != Json.Str(window._privateCall!["id"], ""))
            {
                window.PlaySound(NotificationTone.CallRing, false, null);
                return;
            }
            window._callRingTimer.Stop();
        }

        /// <summary>
        /// The voice channel is left only when the current or the desired voice channel is the
        /// call's channel, so an unrelated channel is kept. A missing channelId reads as 0.
        /// </summary>
        internal Task LeaveCallVoiceAsync()
        {
            int callChannel = Json.Int(call["channelId"], 0);
            if (window._voice?.ChannelId != callChannel && window._desiredVoiceChannel?.Id != callChannel)
                return Task.CompletedTask;
            return window.LeaveVoiceAsync(false);
        }

        internal void Render(bool connecting)
        {
            StackPanel panel = window.OpenModal(Localization.T("语音通话"), 460, false);
            window._privateCallHost = window._modalHost;
            panel.Children.Add(new RemoteImage { OwnerId = peer, File = window._users.GetValueOrDefault(peer)?["avatar"], Width = 80, Height = 80, Margin = new Thickness(0, 8, 0, 18) });
            UiKit.Heading(panel, title, null);
            // Checks run in order: ending here, ringing (incoming or outgoing), connecting,
            // connected. For example, an "active" call with connecting true shows the connecting
            // text unless it is being ended.
            TextBlock statusText = UiKit.Text(window._endingPrivateCall == id ? Localization.T("本机已挂断，请重试结束通话。") : state == "ringing" ? incoming ? Localization.T("邀请你进行语音通话") : Localization.T("正在呼叫…") : connecting ? Localization.T("正在连接语音…") : Localization.T("通话已连接"), 13, "#F2F3F5", false);
            panel.Children.Add(statusText);
            // Names are listed only for group calls whose active call carries a
            // groupParticipantIds array. An unreadable id becomes 0.
            if (Json.Str(call["kind"], "") == "group" && window._privateCall?["groupParticipantIds"] is JsonArray participants)
                UiKit.Label(panel, string.Join(" · ", participants.Select(n => window.UserName(Json.Int(n, 0)))));
            if (state == "ringing" && incoming && window._endingPrivateCall != id)
                UiKit.Button(panel, Localization.T("接听"), Accept, true);
            if (state == "active" && !connecting && window._endingPrivateCall != id)
            {
                UiKit.Button(panel, Localization.T("开关麦克风"), () =>
                {
                    // CallCurrent is checked again at click time, because the modal can outlive
                    // the call.
                    if (CallCurrent()) window.Mute_Click(window, new RoutedEventArgs());
                    return Task.CompletedTask;
                }, false);
                UiKit.Button(panel, Localization.T("开关耳机"), () =>
                {
                    if (CallCurrent()) window.Deafen_Click(window, new RoutedEventArgs());
                    return Task.CompletedTask;
                }, false);
            }
            // The decline and hang-up labels both run End.
            UiKit.Button(panel, state == "ringing" && incoming ? Localization.T("拒绝") : Localization.T("挂断"), End, false);

            async Task Accept()
            {
                // Add returns false when the id is already pending, so a double click accepts only
                // once.
                if (!CallCurrent() || window._endingPrivateCall == id || !window._privateCallAcceptPending.Add(id)) return;
                panel.IsEnabled = false;
                try
                {
                    // Any existing voice session is left first. CallCurrent is checked again after
                    // each await, because the call can change while waiting.
                    if (window._voice != null) await window.LeaveVoiceAsync(false);
                    if (!CallCurrent()) return;
                    JsonNode accepted = await MutateCallAsync("calls.accept");
                    if (CallCurrent()) await window.ReceivePrivateCallAsync(accepted, actions);
                }
                finally
                {
                    // This runs even when accepting fails, so a later accept is not blocked and
                    // the panel is enabled again.
                    window._privateCallAcceptPending.Remove(id);
                    panel.IsEnabled = true;
                }
            }

            async Task End()
            {
                // The same duplicate guard applies, using _privateCallEndPending.
                if (!CallCurrent() || !window._privateCallEndPending.Add(id)) return;
                panel.IsEnabled = false;
                // This is set before any await, so re-renders and the ring timer see at once that
                // the call is ending.
                window._endingPrivateCall = id;
                window._callRingTimer.Stop();
                try
                {
                    try
                    {
                        // A voice join still in progress is cancelled before voice is left, so it
                        // cannot rejoin the call's channel.
                        window._privateCallJoinCancellation?.Cancel();
                        await LeaveCallVoiceAsync();
                        statusText.Text = state == "active" ? Localization.T("本机已挂断，请重试结束通话。") : Localization.T("正在结束通话…");
                        if (!CallCurrent()) return;
                        try
                        {
                            // A NOT_FOUND or BAD_REQUEST reply is ignored and the call is still
                            // ended locally. Other errors go to the outer catch.
                            await MutateCallAsync("calls.end");
                        }
                        catch (RpcException ex) when (ex.Code == "NOT_FOUND" || ex.Code == "BAD_REQUEST")
                        {
                        }
                        if (!CallCurrent()) return;
                        // A deep clone leaves the stored call unchanged. _callEpoch and
                        // _callRevision are removed before the copy is marked "ended" and handed
                        // on.
                        JsonNode ended = call.DeepClone();
                        ended.AsObject().Remove("_callEpoch");
                        ended.AsObject().Remove("_callRevision");
                        ended["state"] = "ended";
                        await window.ReceivePrivateCallAsync(ended, actions);
                    }
                    catch
                    {
                        // _endingPrivateCall stays set after a failure, so a re-render shows the
                        // retry status. The exception is then rethrown to the caller.
                        if (CallCurrent()) statusText.Text = Localization.T("结束通话失败，请重试。");
                        throw;
                    }
                }
                finally
                {
                    window._privateCallEndPending.Remove(id);
                    panel.IsEnabled = true;
                }
            }
        }
    }
}
