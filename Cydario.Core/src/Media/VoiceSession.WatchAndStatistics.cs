/*
 * Manages a voice session's screen watching, local preview, connection statistics and peer and
 * producer event handling. Watch and stop-watch calls are serialized by `_viewingGate`, and they
 * keep `_watchedScreens` and `_mutedSharedAudio` in step so that the shared-audio check agrees
 * with what is watched. Statistics come from handlers attached by ObserveStatistics: STUN round
 * trips fill the ICE timing, and parsed RTCP reports fill `_reports` and `_senderReports`.
 * GetStatistics then reads those tables together with RTP session counters. Producer events are
 * handed to QueueProducerEvent, and captured audio is forwarded to the active Recording.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using SIPSorcery.Net;

namespace Cydario.Core.Media;

public sealed partial class VoiceSession : IAsyncDisposable
{
    private Task StopScreenRecordingAsync(int id) => StopRecordingCoreAsync(id);

    /// <summary>
    /// Disabling first stops any screen recording for _ownId. When an enhanced publisher exists, only
    /// its Preview flag changes and no decoder is created or disposed.
    /// </summary>
    public async Task SetLocalPreviewAsync(bool enabled)
    {
        if (!enabled) await StopScreenRecordingAsync(_ownId);
        if (_enhancedPublisher != null) { _enhancedPublisher.Preview = enabled; return; }
        if (enabled && _capture != null && !_disposed)
        {
            if (_preview != null) return;
            var created = new VideoDecoder(64, 0);
            // The handler checks that `_preview` still holds this decoder, so late frames from a
            // decoder that has been replaced or cleared are dropped.
            created.Frame += frame =>
            {
                if (ReferenceEquals(_preview, created)) VideoFrame?.Invoke(_ownId, "screen", frame);
            };
            _preview = created;
        }
        else
        {
            // The exchange lets only one concurrent caller get the old decoder, so it is disposed
            // once.
            var previous = Interlocked.Exchange(ref _preview, null);
            if (previous != null) await previous.DisposeAsync();
        }
    }
    public async Task WatchAsync(int remoteId, string kind)
    {
        // Asking to watch _ownId turns on the local preview and skips the gate and the consumers
        // entirely.
        if (remoteId == _ownId) { await SetLocalPreviewAsync(true); return; }
        await _viewingGate.WaitAsync(_stop.Token);
        try
        {
            // The screen is marked as watched and unmuted before consuming, so
            // ShouldReceiveSharedAudio already allows its audio when the screen_audio consumer is
            // created.
            if (kind == "screen") { _watchedScreens[remoteId] = 0; _mutedSharedAudio.TryRemove(remoteId, out _); }
            try
            {
                if (kind == "screen" && _enhancedStreams.TryGetValue(remoteId, out var enhanced)) { await WatchEnhancedAsync(remoteId, enhanced); return; }
                await AddReceiveAsync(remoteId, kind);
                if (kind == "screen")
                {
                    // A sharer may have no audio producer, so a not-found error here is ignored
                    // and the video watch still succeeds.
                    try { await AddReceiveAsync(remoteId, "screen_audio"); }
                    catch (RpcException e) when (e.Code == "NOT_FOUND" || e.Message.Contains("Producer not found", StringComparison.OrdinalIgnoreCase)) { }
                }
            }
            catch { if (kind == "screen") _watchedScreens.TryRemove(remoteId, out _); throw; }
        }
        finally { _viewingGate.Release(); }
    }
    /// <summary>
    /// Recording is stopped before the gate is taken, and _ownId is handled as the local preview.
    /// </summary>
    public async Task StopWatchingAsync(int remoteId, string kind)
    {
        if (kind == "screen") await StopScreenRecordingAsync(remoteId);
        if (remoteId == _ownId) { await SetLocalPreviewAsync(false); return; }
        await _viewingGate.WaitAsync(_stop.Token);
        try
        {
            if (kind == "screen")
            {
                _watchedScreens.TryRemove(remoteId, out _);
                _remoteViewers.TryRemove(remoteId, out _);
                await StopEnhancedWatchingAsync(remoteId);
                // Shared audio is marked muted before its consumer is removed, so
                // ShouldReceiveSharedAudio refuses it even if a later event tries to re-create it.
                _mutedSharedAudio[remoteId] = 0;
                await RemoveConsumerAsync(remoteId, "screen_audio", true);
            }
            await RemoveConsumerAsync(remoteId, kind, true);
        }
        finally { _viewingGate.Release(); }
    }
    /// <summary>
    /// Snapshot of the STUN counters, pending requests, last ICE measurement and report table
    /// sizes, for diagnostics.
    /// </summary>
    public string StatisticsDiagnostics => $"STUN sent={_stunSent}, received={_stunReceived}, matches={_stunMatches}, pending={_stunRequests.Count}, ICE={_iceMeasurement}, SR={_senderReports.Count}, RR={_reports.Count}";
    /// <summary>
    /// `sending` tells which peer the handlers belong to. Reports this side sends are captured with
    /// local=true, and reports it receives with local=false.
    /// </summary>
    private void ObserveStatistics(RTCPeerConnection peer, bool sending)
    {
        peer.OnSendReportByIndex += (_, type, report) => CaptureReportBlocks(report, type, sending, true);
        peer.OnReceiveReportByIndex += (_, _, type, report) => CaptureReportBlocks(report, type, sending, false);
        var channel = peer.GetRtpChannel();
        if (channel is null) return;
        channel.OnStunMessageSent += (message, endpoint, _) =>
        {
            if (message.Header.MessageType != STUNMessageTypesEnum.BindingRequest) return;
            Interlocked.Increment(ref _stunSent);
            var started = Stopwatch.GetTimestamp();
            // Each binding request is keyed by its hex transaction id together with its send time
            // and normalized target. On every send, entries older than 30 s are pruned, so
            // requests that never get an answer do not pile up.
            _stunRequests.TryAdd(Convert.ToHexString(message.Header.TransactionId), (started, Normalize(endpoint)));
            foreach (var pending in _stunRequests)
                if (Stopwatch.GetElapsedTime(pending.Value.Timestamp, started).TotalSeconds > 30) _stunRequests.TryRemove(pending.Key, out var _);
        };
        channel.OnStunMessageReceived += (message, endpoint, _) =>
        {
            if (message.Header.MessageType != STUNMessageTypesEnum.BindingSuccessResponse) return;
            Interlocked.Increment(ref _stunReceived);
            // A response counts only if its transaction id is pending and it came from the
            // endpoint the request went to. Round trips outside 0 to 10,000 ms are discarded.
            if (_stunRequests.TryRemove(Convert.ToHexString(message.Header.TransactionId), out var request) &&
                request.Origin == Normalize(endpoint))
            {
                Interlocked.Increment(ref _stunMatches);
                var now = Stopwatch.GetTimestamp();
                var elapsed = Stopwatch.GetElapsedTime(request.Timestamp, now).TotalMilliseconds;
                if (elapsed > 0 && elapsed < 10_000)
                {
                    if (sending) _iceMeasurement = new IceMeasurement(elapsed, now);
                    else _receiveIceMeasurement = new IceMeasurement(elapsed, now);
                }
            }
        };
    }
    private void CaptureReportBlocks(RTCPCompoundPacket report, SDPMediaTypesEnum type, bool sending, bool local)
    {
        if (report.SenderReport is { } sr) CaptureReport(sr.GetBytes(), type, sending, local);
        if (report.ReceiverReport is { } rr) CaptureReport(rr.GetBytes(), type, sending, local);
    }
    private static string Normalize(IPEndPoint endpoint)
    {
        var address = endpoint.Address.IsIPv4MappedToIPv6 ? endpoint.Address.MapToIPv4() : endpoint.Address;
        return address + ":" + endpoint.Port;
    }
    /// <summary>
    /// Walks a compound RTCP buffer packet by packet. Packet type 200 is a sender report, whose
    /// blocks start at byte 28, and type 201 is a receiver report, whose blocks start at byte 8.
    /// </summary>
    private void CaptureReport(byte[] bytes, SDPMediaTypesEnum type, bool sending, bool local)
    {
        var localOffset = 0;
        var now = Stopwatch.GetTimestamp();
        while (localOffset + 4 <= bytes.Length)
        {
            var header = bytes.AsSpan(localOffset);
            // The RTCP length field counts 32-bit words minus one. A field of 12 gives (12+1)*4 =
            // 52 bytes, which is a sender report with one 24-byte block. A truncated packet stops
            // the walk.
            var length = (System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(header.Slice(2, 2)) + 1) * 4;
            if (length < 4 || localOffset + length > bytes.Length) break;
            var packetType = header[1];
            var count = header[0] & 0x1f;
            var reportOffset = packetType == 200 ? 28 : 8;

            // Sender reports received on the receiving peer feed the shared clock of the matching
            // stream with the RTP timestamp at byte 16 and the 64-bit NTP time at byte 8.
            if (packetType == 200 && !sending && !local && length >= 28)
            {
                var source = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(header.Slice(4, 4));
                var peerEntry = _byIndex.Values.FirstOrDefault(candidate => candidate.Ssrc == source || candidate.AudioSsrc == source);
                if (peerEntry is not null) SharedClock(peerEntry).ObserveReport(peerEntry.Kind == "screen", System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(header.Slice(16, 4)), System.Buffers.Binary.BinaryPrimitives.ReadUInt64BigEndian(header.Slice(8, 8)), MediaNow);
            }
            if (packetType == 200 && local && sending && length >= 28)
            {
                var source = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(header.Slice(4, 4));
                // The middle 32 bits of the NTP time at byte 10 are what a peer echoes back as
                // LSR. Storing them with the local send time lets a later block turn LSR into a
                // round-trip time.
                var ntpShort = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(header.Slice(10, 4));
                _senderReports[(source, ntpShort)] = now;
                // Once more than 256 entries exist, those older than 60 s are removed.
                if (_senderReports.Count > 256)
                    foreach (var old in _senderReports)
                        if (Stopwatch.GetElapsedTime(old.Value, now).TotalSeconds > 60) _senderReports.TryRemove(old.Key, out _);
            }

            // Blocks are kept when a remote peer reports on what this side sends, or when this
            // side reports on what it receives. Blocks in this side's own outgoing reports, or in
            // a remote peer's report on its own receiving, are skipped.
            if (packetType is 200 or 201 && (sending && !local || !sending && local))
            {
                for (var index = 0; index < count && reportOffset + 24 <= length; index++, reportOffset += 24)
                {
                    var block = header.Slice(reportOffset, 24);
                    var ssrc = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(block);
                    // Jitter arrives in RTP timestamp units and is converted to milliseconds using
                    // 48 kHz for audio and 90 kHz otherwise. For example, 480 on audio becomes 10
                    // ms.
                    var jitter = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(block.Slice(12, 4)) * 1000.0 / (type == SDPMediaTypesEnum.audio ? 48_000 : 90_000);
                    var cumulativeLost = (block[5] << 16) | (block[6] << 8) | block[7];
                    // Cumulative loss is a signed 24-bit field, so its sign bit is extended. For
                    // example, 0xFFFFFF becomes -1, and the Math.Max below stores it as 0.
                    if ((cumulativeLost & 0x00800000) != 0) cumulativeLost |= unchecked((int)0xff000000);
                    double? rtt = null;
                    var lsr = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(block.Slice(16, 4));
                    var delaySeconds = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(block.Slice(20, 4)) / 65536.0;
                    // RTT is the time since the matching sender report was sent minus the peer's
                    // delay (DLSR, in 1/65536 s). Sent 250 ms ago with a delay of 0x2000 (125 ms)
                    // gives 125 ms. Values outside 0 to 10,000 ms are discarded.
                    if (sending && lsr != 0 && _senderReports.TryGetValue((ssrc, lsr), out var reportedAt))
                    {
                        var candidate = (Stopwatch.GetElapsedTime(reportedAt, now).TotalSeconds - delaySeconds) * 1000;
                        if (candidate >= 0 && candidate < 10_000) rtt = candidate;
                    }
                    // Fraction lost is a fraction of 256, so a value of 64 is stored as 25%.
                    _reports[(sending, ssrc)] = new ReportMetrics(rtt, jitter, block[4] * 100.0 / 256.0, Math.Max(0, cumulativeLost), now);
                }
            }
            localOffset += length;
        }
    }
    /// <summary>
    /// Returns null when there is no report for this SSRC on the sending side, or when the latest
    /// one is older than 15 s.
    /// </summary>
    public (long At, double Loss, double? Rtt)? GetUplinkReport(uint ssrc)
    {
        if (!_reports.TryGetValue((true, ssrc), out var report) || Stopwatch.GetElapsedTime(report.At).TotalSeconds > 15) return null;
        return (report.At, report.Loss, report.Rtt);
    }
    /// <summary>
    /// Each call advances the `_last*` baselines, so the bitrates cover only the time since the
    /// previous call. The interval is clamped to at least 0.1 s.
    /// </summary>
    public VoiceStatistics GetStatistics()
    {
        var sender = _sender;
        var receiver = _receiver;
        var audioSent = sender is null ? [] : sender.AudioStreamList.Cast<MediaStream>().Concat(sender.VideoStreamList).Select(stream => stream.RtcpSession).Where(session => session is not null).ToArray();
        var audioReceived = receiver is null ? [] : receiver.AudioStreamList.Cast<MediaStream>().Concat(receiver.VideoStreamList).Select(stream => stream.RtcpSession).Where(session => session is not null).ToArray();
        // Each packet adds 12 bytes to its payload octets. For example, 1,000 packets of 113
        // octets sent over 1 s give 125,000 bytes, or 1,000 kbps.
        var bytesSent = audioSent.Sum(session => session!.PacketsSentCount * 12L + session.OctetsSentCount);
        var bytesReceived = audioReceived.Sum(session => session!.PacketsReceivedCount * 12L + session.OctetsReceivedCount);
        var now = _connectionClock.Elapsed.TotalSeconds;
        var elapsed = Math.Max(0.1, now - _lastSampleSeconds);
        var send = Math.Max(0, bytesSent - _lastSent) * 8 / elapsed / 1000;
        var receive = Math.Max(0, bytesReceived - _lastReceived) * 8 / elapsed / 1000;
        _lastSent = bytesSent; _lastReceived = bytesReceived; _lastSampleSeconds = now;
        // Only reports on the sending side that are less than 15 s old count. They are split by
        // whether the SSRC equals _ownId. A missing RTT counts as 0 in the maximum.
        var reports = _reports.Where(report => report.Key.Sending && Stopwatch.GetElapsedTime(report.Value.At).TotalSeconds < 15).ToArray();
        var uploadReports = reports.Where(report => report.Key.Ssrc == _ownId).Select(report => report.Value).ToArray();
        var downloadReports = reports.Where(report => report.Key.Ssrc != _ownId).Select(report => report.Value).ToArray();
        var ice = _iceMeasurement;
        return new VoiceStatistics(sender?.connectionState.ToString() ?? "new", receiver?.connectionState.ToString() ?? "idle", _connectionClock.Elapsed, ice is not null && Stopwatch.GetElapsedTime(ice.At).TotalSeconds < 15 ? ice.Milliseconds : null, downloadReports.Length == 0 ? null : downloadReports.Max(report => report.Rtt ?? 0), uploadReports.Length == 0 ? null : uploadReports.Max(report => report.Jitter), downloadReports.Sum(report => report.Lost), bytesSent, bytesReceived, audioSent.Sum(session => session!.PacketsSentCount), audioReceived.Sum(session => session!.PacketsReceivedCount), send, receive);
    }
    /// <summary>
    /// Frames are dropped unless the session is live and the sending peer is connected.
    /// </summary>
    private void ApplyVideo(uint duration, byte[] frame) { if (!_disposed && _sender?.connectionState == RTCPeerConnectionState.connected) SendVideoFrame(1, duration, frame, 0, 0); }
    private RtpVideoSender CreateVideoSender(int i)
    {
        // An injected factory, if set, replaces the default sender. Keyframe requests for index 0
        // go to the screen capture and all others go to the camera.
        var value = _createVideoSender?.Invoke(_sender!.VideoStreamList[i]) ?? new RtpVideoSender(_sender!.VideoStreamList[i], 1, _mediaScheduler);
        value.KeyframeRequested += () => { if (i == 0) _capture?.RequestKeyframe(); else _camera?.RequestKeyframe(); };
        return value;
    }
    private void OnProducerNotification(JsonNode? e)
    {
        QueueProducerEvent(async () => await ReconcileAudioAvailabilityAsync());
    }
    private void OnProducerAdded(JsonNode? e)
    {
        QueueProducerEvent(async () => await DispatchProducerAvailableAsync(e));
    }
    private void OnPeerRemove(JsonNode? e)
    {
        // On session_replaced, the session is marked not joined and a reconnect is flagged before
        // TakenOver is raised. Both branches report a localized error and then dispose the session
        // in the background.
        if ((e is null ? null : Json.Str(e["reason"], "")) == "session_replaced")
        {
            _joined = false;
            _nodeReady = false;
            System.Threading.Interlocked.Exchange(ref _reconnectRequested, 1);
            TakenOver?.Invoke();
            Error?.Invoke(Localization.T("语音已在另一台设备接管，当前设备仍保持登录。"));
        }
        else Error?.Invoke(Localization.T("你的语音频道已被管理员移动，请重新加入语音。"));
        Run(async () => await DisposeAsync());
    }
    private async Task OnDriverExited() => await DisposeAsync();
    private void OnProducerRemoved(JsonNode? e) => QueueProducerEvent(async () => { var remote=e?["remoteId"]?.GetValue<int?>(); var entries=_byIndex.Values.Where(entry=>entry.RemoteId==remote).ToList();
        var reason=e?["payload"]?["source"]?.GetValue<string?>();
        // A recovery removal that targets the screen takes down only screen consumers. A removal
        // without a source also drops the remote screen from `_availableScreens`.
        var screenOnly=(reason=="screen-recovery"||reason=="keyframe-recovery")&&e?["payload"]?["kind"]?.GetValue<string?>()=="screen";
        if(reason is null&&e?["payload"]?["kind"]?.GetValue<string?>()=="screen") _availableScreens.TryRemove(remote!.Value,out _);
        foreach(var item in entries){
            if(screenOnly&&item.Kind!="screen") continue;
            if(!string.IsNullOrEmpty(reason)) await RemoveConsumerAsync(item.RemoteId,item.Kind);
            else if(e?["remoteId"]?.GetValue<int?>()==item.RemoteId) await RemoveConsumerAsync(item.RemoteId,item.Kind);
        }
    });
    private void OnAudioPacket(byte[] packet) => SendAudio(packet, false);
    private void OnLoopbackPacket(byte[] packet) => SendAudio(packet, true);
    /// <summary>
    /// Microphone samples are passed with slot 0 and loopback samples with slot 1.
    /// </summary>
    private void OnAudioCaptured(float[] buffer, int offset, int count) => Recording?.AddAudio(0, buffer.AsSpan(offset, count), 2);
    private void OnLoopbackCaptured(float[] samples) => Recording?.AddAudio(1, samples, 1);
    /// <summary>
    /// Application audio is recorded only when the recording's ScreenUserId equals _ownId.
    /// </summary>
    private void OnApplicationAudioCaptured(byte[] samples) { var recording=Recording; if(recording?.ScreenUserId==_ownId) recording.AddApplication(samples); }
    private void OnError(string message) => Error?.Invoke(message);
    private void OnMicrophoneLevel(float level) => MicrophoneLevel?.Invoke(level);
    private void OnVoiceProtocolStopped() => Run(StopApplicationAsync);
    private void OnEnded() => Ended?.Invoke();

    public sealed partial record AudioListener(int UserId, bool SoundMuted);

    /// <summary>
    /// An empty producer id is never current. If a producer is recorded for this remote, it must
    /// match unless it is empty, and it must always match RemoteScreenProducerId.
    /// </summary>
    public bool IsCurrentRemoteScreenProducer(int remoteId, string producerId)
        => producerId.Length > 0 &&
           (!_availableScreens.TryGetValue(remoteId, out var current) ||
            current.Length == 0 || current == producerId) &&
           RemoteScreenProducerId(remoteId) == producerId;
    /// <summary>
    /// Audio is allowed unless it was muted by stop-watching, and a remote that advertises a screen
    /// must also be watched. A remote without a screen passes as long as it is not muted.
    /// </summary>
    private bool ShouldReceiveSharedAudio(int remoteId) =>
        !_mutedSharedAudio.ContainsKey(remoteId) &&
        (!_availableScreens.ContainsKey(remoteId) || _watchedScreens.ContainsKey(remoteId));

    /// <summary>
    /// Takes the first screen entry for this remote from the snapshot's videoProducerVersions. A
    /// null snapshot or no match yields an empty string.
    /// </summary>
    private static string ScreenProducerId(JsonNode? snapshot, int remoteId) =>
        (snapshot is null ? null : Json.Arr(snapshot["videoProducerVersions"]).FirstOrDefault(entry =>
            entry is not null && Json.Int(entry["remoteId"], 0) == remoteId &&
            Json.Str(entry["kind"], "") == "screen") is { } match ? Json.Str(match["producerId"], "") : null) ?? "";

    /// <summary>
    /// True only for positive ids other than _ownId.
    /// </summary>
    private bool IsRemoteUser(int id) => id > 0 && id != _ownId;

    /// <summary>
    /// Matches active screen entries whose remote is currently in `_watchedScreens`.
    /// </summary>
    private bool IsWatchedScreenEntry(ReceiveEntry e) =>
        e.Active && e.Kind == "screen" && _watchedScreens.ContainsKey(e.RemoteId);

    private bool IsOtherUser(int id) => id > 0 && id != _ownId;

}
