// Left out of the build (see the README): members of VoiceSession.cs from another version of the class, whose
// helpers exist in no file. The built class uses the other parts' versions of these steps instead:
// GetAudioListenersAsync is VoiceSession.ServerCalls.cs's; the share adaptation loop AdaptShareAsync is VoiceSession.ProducerReconciliation.cs's
// HealthMonitorAsync; ReconfigureShareAsync has the body of VoiceSession.PeerMonitor.cs's RunShareReconfigurationAsync;
// the node-channel JoinAsync, CreateSenderAsync and ReconcileAudioLoopAsync give way to a JoinAsync built from
// VoiceSession.ServerCalls.cs's JoinAsync(int, bool) and ConnectSenderAsync, with VoiceSession.ProducerReconciliation.cs's
// ReconcileAudioAvailabilityAsync as the reconciliation. Kept here so that no line of the first commit is lost,
// unchanged but for JoinAsync, which reads its initial mute flags as the built one does.
namespace Cydario.Core.Media;

public sealed partial class VoiceSession
{
/// <summary>
/// When no NativeAudio has started, a new instance answers the query.
/// </summary>
public async Task<IReadOnlyDictionary<int, AudioListener[]>> GetAudioListenersAsync() =>
        (_audio ?? new NativeAudio()).GetActiveListeners();
    /// <summary>
    /// Every five seconds passes the share send counters to the controller and reconfigures when it
    /// returns a bitrate. The reconfiguration is labelled congestion or headroom according to the
    /// controller's Congested flag. Cancelling the token ends the loop through the delay's
    /// OperationCanceledException.
    /// </summary>
    private async Task AdaptShareAsync(CaptureSource source, bool testPattern, AdaptiveShareBitrate controller, CancellationToken stop)
    {
        while (!stop.IsCancellationRequested && !_disposed)
        {
            await Task.Delay(TimeSpan.FromSeconds(5), stop);
            // && binds tighter than ||, so a sample counts as degraded when send ICE is
            // disconnected or failed, or when the member is muted while audio could otherwise be
            // sent.
            var degraded = _sender?.iceConnectionState is RTCIceConnectionState.disconnected or RTCIceConnectionState.failed
                || _muted && CanSendAudio;
            var next = controller.Sample(ShareVideoCounters, null, degraded);
            if (next is { } bitrate)
                await ReconfigureShareAsync(source, testPattern, controller, bitrate, stop,
                    controller.Congested ? "bitrate-feedback:congestion" : "bitrate-feedback:headroom");
        }
    }
    /// <summary>
    /// Restarts the share at a new bitrate under the share gate. The server's catalog answer
    /// decides the result: its bitrateKbps overrides the requested value, and if that equals the
    /// current bitrate only the controller is updated. For example, a request of 4000 answered with
    /// 3000 while 3000 is already running just calls SetActual(3000). Otherwise a fresh capture
    /// starts with the adopted profile and becomes current. A new adaptation loop then runs on the
    /// new lifetime, mute is reapplied, the old capture is disposed, and the adopted values are
    /// written back to settings.
    /// </summary>
    private async Task ReconfigureShareAsync(CaptureSource source, bool testPattern,
        AdaptiveShareBitrate controller, int bitrate, CancellationToken stop, string feedback)
    {
        await _shareGate.WaitAsync(stop);
        try
        {
            if (_capture is not { } active || stop.IsCancellationRequested) return;
            var catalog = await _server.MutateAsync("voice.updateScreenCapture", new { feedback });
            var adopted = catalog?["bitrateKbps"]?.GetValue<int>() ?? bitrate;
            if (adopted == _actualShareBitrate)
            {
                controller.SetActual(adopted);
                return;
            }
            var previous = active;
            // Cancelling the old lifetime ends the adaptation loop for the previous capture. The
            // new source is linked, so it also ends with the shared server lifetime or with the
            // passed token.
            _shareLifetime?.Cancel();
            _shareLifetime = CancellationTokenSource.CreateLinkedTokenSource(ServerLifetime.Shared, stop);
            var life = _shareLifetime.Token;
            var capture = CreateShareCapture();
            await capture.StartAsync(source, CaptureSettings(adopted), testPattern, adapter: source.Display.ToString());
            ApplyShareCodec(capture);
            // A catalog without a producerId causes the new capture to be disposed, and _capture
            // keeps pointing at the previous capture.
            if (catalog?["producerId"]?.GetValue<string?>() is null)
            {
                await capture.DisposeAsync();
                return;
            }
            CurrentShareHeight = capture.RequestedHeight;
            CurrentShareFps = capture.RequestedFps;
            _actualShareBitrate = adopted;
            _capture = capture;
            controller.SetActual(adopted);
            _ = AdaptShareAsync(source, testPattern, controller, life);
            // The new capture starts muted when the member is muted or deafened, or when an
            // application audio producer is active.
            await capture.SetMutedAsync(_muted || _deafened || _hasApplicationProducer);
            await previous.DisposeAsync();
            _settings.ShareHeight = CurrentShareHeight;
            _settings.ShareFps = CurrentShareFps;
            _settings.ShareBitrateKbps = adopted;
        }
        finally { _shareGate.Release(); }
    }
    /// <summary>
    /// Every two seconds sends a node heartbeat and logs each active, non-closing audio entry. The
    /// announced set lives as long as the loop, so a remote/producer pair is logged only once
    /// unless its producer id changes.
    /// </summary>
    private Task ReconcileAudioLoopAsync()
    {
        var announced = new HashSet<string>();
        return RunReconciliationTicksAsync(async () =>
        {
            await SendNodeHeartbeatAsync();
            foreach (var entry in _entries.ToArray())
            {
                if (!entry.Active || entry.Kind != "audio" || entry.Closing)
                    continue;
                if (announced.Add(entry.RemoteId + ":" + entry.ProducerId))
                    AppLog.Write("audio", $"remote={entry.RemoteId} consumer={entry.ConsumerId} producer={entry.ProducerId} receiveCodec={entry.ReceiveCodec ?? ""} receiveSslFingerprint={entry.ReceiveSslFingerprint ?? ""} csrcObservedLast={entry.ExposesCsrc} activeTalkers={entry.LastActiveTalkers}");
            }
        }, ex => AppLog.Write("audio-reconciliation", ex.GetType().Name), TimeSpan.FromSeconds(2), _stop.Token);
    }
    /// <summary>
    /// Tears down any previous session first and clears _disposed so the instance can be reused.
    /// The first voice.join advertises capabilities, and its clientProtocol answer picks the path.
    /// The node-channel protocol starts audio and hands off to ConnectNodeMediaAsync. Otherwise the
    /// transports are read, and a missing send transport is an error. The send peer must connect
    /// before the second voice.join, whose snapshot supplies the revision and the receive offer.
    /// </summary>
    public async Task JoinAsync(int channelId, bool useAudioDevices = true, bool? initiallyMuted = null, bool initiallyDeafened = false, bool forceTokyo = false, bool resumeOnly = false, CancellationToken cancellationToken = default)
    {
        _joined = false;
        _resumeOnly = resumeOnly;
        if (_sender is not null || _receiver is not null || _capture is not null || _audio is not null)
        {
            await DisposeAsync();
            _disposed = false;
        }
        SetLocalMute(initiallyMuted ?? _muted, initiallyDeafened);
        var response = await _server.MutateAsync("voice.join",
            new { channel = channelId, forceTokyo, caps = new { apps = ScreenApplicationCatalog.GetVisibleApplications().Select(app => new { id = app.Id, name = app.Name, icon = app.IconBase64 }), enhancedScreenAudio = true, accessibleVideoSurface = true } }, cancellationToken);
        _nodeProtocol = string.Equals(Json.Str(response?["clientProtocol"]), Transport.Protocol.nodeChannel, StringComparison.Ordinal);
        if (_nodeProtocol)
        {
            _audio ??= new NativeAudio();
            _audio.Start(useAudioDevices);
            ChannelId = channelId;
            var node = Json.Obj(response?["mediaNode"]);
            await ConnectNodeMediaAsync(node, Json.Str(response?["transport"]), cancellationToken);
            return;
        }
        _capabilities = response?["capabilities"];

        ChannelId = channelId;
        _audio ??= new NativeAudio();
        _audio.Start(useAudioDevices);
        _sendTransport = Json.Obj(response?["sendTransport"]) ?? throw new IOException(Localization.T("缺少发送传输"));
        _receiveTransport = Json.Obj(response?["receiveTransport"]);

// Disposes peers from earlier negotiation and completes every pending consumer task with an empty
// pair, so nothing keeps waiting on the old connection.
_sender?.Dispose();
        _receiver?.Dispose();
        _videoSenders.Clear();
        _sharedClocks.Clear();
        foreach (var extra in _byIndex.Values) extra.ConsumerTask.TrySetResult((null, null));
        _sender = _createPeer();
        await CreateSenderAsync(cancellationToken);
        _receiver = _receiveTransport is null ? null : _createPeer();
        _receiver?.GetRtpChannel().KeepNominatedPairOnConsent = true;
        _reports.Clear();
        _senderReports.Clear();
        _connectionClock.Restart();
        // Observers are attached before the receive offer is applied, so an early connected or
        // failed state is still seen.
        var receiveConnected = _receiver is null ? null : ObserveConnection(_receiver, Localization.T("观看连接"));
        if (_receiver is not null)
            _receiver.GetRtpChannel().OnStunMessageReceived += ObserveIceMessage;
        _sender.GetRtpChannel().OnStunMessageReceived += ObserveIceMessage;
        var sendConnected = ObserveConnection(_sender, Localization.T("发送连接"));
        // A send connection that closes or fails before connecting surfaces here as an
        // IOException, before the second join.
        await sendConnected;

        var result = await _server.MutateAsync("voice.join", null, cancellationToken);
        _joined = true;
        if (result is not null) JoinResult = result;
        var snapshot = result?["snapshot"] ?? result;
        _revision = Json.RequiredInt(snapshot?["revision"], "snapshot.revision");

        try
        {
            if (_receiver is not null)
            {
                // The server sends the receive offer. The answer's SHA-256 fingerprint goes back
                // as server-role DTLS parameters, with the snapshot's media node id or
                // BootstrapNodeId when it is absent.
                _receiver.setRemoteDescription(new RTCSessionDescriptionInit
                { type = RTCSdpType.offer, sdp = Json.Str(snapshot?["recvSdp"], string.Empty) });
                var answer = _receiver.createAnswer();
                await _receiver.setLocalDescription(answer);
                var remoteNode = Json.Str(snapshot?["mediaNodeId"], BootstrapNodeId);
                await _server.MutateAsync("voice.completeReceive", new
                {
                    dtlsParameters = new
                    {
                        role = "server",
                        fingerprints = new[] { new { algorithm = "sha-256", value = Signal.SslFingerprint(answer.sdp) } }
                    },
                    targetMediaNodeId = remoteNode
                }, cancellationToken);
                if (receiveConnected is not null) await receiveConnected;
            }
        }
finally
        {
            // Runs even if receive setup throws: audio healing, then a mute update sent only when
            // both muted and deafened and audio can be sent, then the reconciliation loop.
            await HealAudioAfterCompleteSetupAsync(_stop.Token);
            if (_muted && _deafened && CanSendAudio)
                await SendMuteStateAsync();
            _audioReconciliation = ReconcileAudioLoopAsync();
        }
    }
    /// <summary>
    /// Reuses the mids of the previous send offer, collected in reverse order. The last two entries
    /// of that reversed list, which are the old offer's first two mids, become video transceivers,
    /// and the rest become audio. For mids a, b, c, d the reversed list is d, c, b, a, so d and c
    /// are audio and b and a are video. The first call has no previous offer and adds no
    /// transceivers. The new offer is kept for producer RTP parameters.
    /// </summary>
    private async Task CreateSenderAsync(CancellationToken cancellationToken)
    {
        var mids = _sendOffer is null ? [] : _sendOffer.Replace("\r\n", "\n").Split('\n')
            .Where(line => line.StartsWith("a=mid:", StringComparison.Ordinal)).Select(line => line[6..]).Reverse().ToArray();
        for (var i = 0; i < mids.Length; i++)
        {
            var mid = mids[i];
            AddTransceiver(mid, i >= mids.Length - 2 ? MediaStreamTrackType.Video : MediaStreamTrackType.Audio);
        }
        var offer = _sender!.createOffer();
        await _sender.setLocalDescription(offer);
        await _server.MutateAsync("voice.completeSend", new
        {
            dtlsParameters = new
            {
                role = "server",
                fingerprints = new[] { new { algorithm = "sha-256", value = Signal.SslFingerprint(offer.sdp) } }
            }
        }, cancellationToken);

        _sendOffer = offer.sdp;
    }
}
