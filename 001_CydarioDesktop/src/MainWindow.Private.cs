/*
 * Applies one call snapshot to the local call state. Snapshots that don't name this account, older
 * revisions within an epoch, and ids already ended are dropped. An ended snapshot tears down the
 * matching call. Ringing starts the ring timer and sound. Active joins the voice channel, and if
 * the join misses the channel it ends the call and replays an ended snapshot through this same
 * method.
 */
using System.Text.Json.Nodes;
using Cydario.Core;
using Cydario.Core.Media;
using Ntf = Cydario.Core.Media.NotificationTone;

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
                    if (!wasRinging) PlaySound(Ntf.CallRing);
                    _callRingTimer.Start();
                    if (incoming && !wasRinging && !IsActive)
                        ShowTrayNotification(10000, "Cydario · " + title, Localization.T("邀请你进行语音通话"),
                            restore => { RestoreToVisible(); restore(); return Task.CompletedTask; });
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
                                await RequestAsync("calls.end");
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
}
