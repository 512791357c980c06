// Left out of the build (see the README): MainWindow members from MainWindow.SocialMessageRefresh.cs that nothing calls and that
// need more than small mends (names no file holds). Kept here unchanged so that no line of the first commit is lost.

namespace Cydario.Desktop;

public partial class MainWindow
{
    private async Task ApplyPrivateCallAsync(JsonNode? call) {
        if (call == null) return;
        if (Json.Int(call["callerId"]) != _ownId && Json.Int(call["calleeId"]) != _ownId) return;
        var epoch = Json.Str(call["_callEpoch"]);
        var revision = Json.Long(call["_callRevision"]);
        if (epoch.Length > 0) {
            // Within one epoch, snapshots with a lower revision are stale and ignored; a new epoch
            // resets ordering. Calls without an epoch are never filtered here.
            if (epoch == _callSnapshotEpoch && revision < _callSnapshotRevision) return;
            _callSnapshotEpoch = epoch;
            _callSnapshotRevision = revision;
        }
        var id = Json.Str(call["id"]);
        var state = Json.Str(call["state"]);
        // Ended call ids are remembered so a late ringing or active update cannot revive the call.
        if (_endedPrivateCalls.Contains(id)) return;
        _privateCallChanges++;
        if (state == "ended") {
            _endedPrivateCalls.Add(id);
            // The ended set is capped at 100 by removing First(), which is the oldest entry only
            // if the set keeps insertion order.
            if (_endedPrivateCalls.Count > 100) _endedPrivateCalls.Remove(_endedPrivateCalls.First());
            if ((_privateCall == null ? null : Json.Str(_privateCall["id"])) != id) return;
            _privateCall = null;
            _joiningPrivateCall = "";
            _callRingTimer.Stop();
            CloseModal();
            if (_voice?.ChannelId == Json.Int(call["channelId"])) await LeaveVoiceAsync(false);
            return;
        }
        // An active call whose media is owned elsewhere is closed locally without sending
        // calls.end.
        if (state == "active" && !Json.Bool(call["mediaOwner"])) {
            _privateCall = null;
            _callRingTimer.Stop();
            CloseModal();
            if (_voice?.ChannelId == Json.Int(call["channelId"])) await LeaveVoiceAsync(false);
            return;
        }
        // A ringing call placed by this user without media ownership shows no dialog here.
        if (state == "ringing" && Json.Int(call["callerId"]) == _ownId && !Json.Bool(call["mediaOwner"])) return;
        var wasRinging = (_privateCall == null ? null : Json.Str(_privateCall["id"])) == id
            && (_privateCall == null ? null : Json.Str(_privateCall["state"])) == "ringing";
        _privateCall = call.DeepClone();
        var incoming = Json.Int(call["calleeId"]) == _ownId;
        var peer = Json.Int(call[incoming ? "callerId" : "calleeId"]);
        var title = Json.Str(call["kind"]) == "group" ? Json.Str(call["groupName"]) : UserName(peer);
        if (string.IsNullOrWhiteSpace(title)) title = T("语音通话");
        // The tick handler is attached only once and captures this first call object, not later
        // updates.
        if (!_callTimerReady) {
            _callRingTimer.Tick += (_, _) => RingPrivateCall(call);
            _callTimerReady = true;
        }
        if (state == "ringing") {
            if (!wasRinging) PlaySound(NotificationTone.CallRing, false, null);
            _callRingTimer.Start();
            if (incoming && !wasRinging && !IsActive) {
                _notificationChannel = Json.Int(call["channelId"]);
                _tray?.ShowBalloonTip(10000, "Cydario · " + title, T("邀请你进行语音通话"), WF.ToolTipIcon.None);
            }
        } else if (state == "active") {
            _callRingTimer.Stop();
            // _joiningPrivateCall stops repeated active updates from joining voice again while a
            // join is in progress.
            if (_joiningPrivateCall != id) {
                _joiningPrivateCall = id;
                if (_voice?.ChannelId != Json.Int(call["channelId"]))
                    await JoinVoiceAsync(new ChannelItem { Id = Json.Int(call["channelId"]), Name = title, IsDm = true, IsVoice = true }, false, false);
                // If joining voice failed, the call is ended on the server so the peer is not left
                // waiting.
                if (_voice == null) {
                    await _server!.MutateAsync("calls.end", new { callId = id });
                    _privateCall = null;
                    _joiningPrivateCall = "";
                    return;
                }
            }
        }
        // The dialog is rebuilt on every update, so its buttons always match the latest state.
        var panel = OpenModal(T("语音通话"), 460);
        panel.Children.Add(new RemoteImage {
            OwnerId = peer, File = _users.GetValueOrDefault(peer)?["avatar"],
            Width = 80, Height = 80, Margin = new Thickness(0, 8, 0, 18)
        });
        UiKit.Heading(panel, title, state == "ringing" ? incoming ? T("邀请你进行语音通话") : T("正在呼叫…") : T("通话已连接"));
        if (Json.Str(call["kind"]) == "group" && call["groupParticipantIds"] is JsonArray participants)
            UiKit.Heading(panel, string.Join(" · ", participants.Select(participant => UserName(Json.Int(participant)))), "");
        if (state == "ringing" && incoming) UiKit.Button(panel, T("接听"), () => AnswerPrivateCallAsync(call), true);
        if (state == "active") {
            UiKit.Button(panel, T("开关麦克风"), () => ToggleMicrophoneAsync(), false);
            UiKit.Button(panel, T("开关耳机"), () => ToggleHeadphonesAsync(), false);
        }
        UiKit.Button(panel, state == "ringing" && incoming ? T("拒绝") : T("挂断"), () => EndPrivateCallAsync(id), false);
    }
}
