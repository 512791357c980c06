/*
 * Parses RTCP compound packets as they pass through the session, turns the reports into per-stream
 * round-trip, jitter and loss figures, and feeds remote sender reports into a per-peer shared
 * clock. CaptureReport stores outgoing sender-report times in _senderReports so that later report
 * blocks can be matched to them, and stores each block's result in _reports. GetStatistics reads
 * the reports from the last 15 seconds together with the RTCP byte counters, and keeps the
 * previous totals so it can compute rates between calls. The remaining methods handle signalling
 * events; producer events go through QueueProducerEvent so they are handled one after another.
 */
using Cydario.Core.Network;
using Cydario.Core.Models;
using SIPSorcery.Net;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace Cydario.Core.Media;

public sealed partial class VoiceSession : IAsyncDisposable
{
    #region 字段
    /// <summary>
    /// One received track: its SSRCs, decoder, recovery state and per-track counters; Key joins the
    /// remote id and kind, e.g. "7:screen".
    /// </summary>
    private sealed class ReceiveEntry
    {
        public required string Mid { get; init; }
        public required string Kind { get; init; }
        public required int RemoteId { get; init; }
        public required int Index { get; init; }
        public bool Active { get; set; }
        public VideoDecoder? Decoder { get; set; }
        public RtpVideoRecovery? Recovery { get; set; }
        public string Key => $"{RemoteId}:{Kind}";
        public JsonNode Parameters { get; set; } = new JsonObject();
        public string ConsumerId { get; set; } = "";
        public string ProducerId { get; set; } = "";
        public uint[] Sources { get; set; } = Array.Empty<uint>();
        public long AudioPackets;
        public long MisroutedPackets;
        public long LastKeyframeRequest;
        public long PayloadBytes;
        public int Width;
        public int Height;
    }
    /// <summary>
    /// IPv4-mapped IPv6 addresses are turned into plain IPv4 first, so both forms of one endpoint
    /// give the same "address:port" string.
    /// </summary>
    private static string Normalize(IPEndPoint endpoint) =>
        (endpoint.Address.IsIPv4MappedToIPv6 ? endpoint.Address.MapToIPv4() : endpoint.Address) + ":" + endpoint.Port;
    private void CaptureReport(byte[] bytes, SDPMediaTypesEnum type, bool sending, bool local)
    {
        var offset = 0;
        var now = Stopwatch.GetTimestamp();
        while (offset + 4 <= bytes.Length)
        {
            var packet = bytes.AsSpan(offset);
            // The length field counts 32-bit words minus one, e.g. a field of 6 gives 28 bytes.
            var length = (BinaryPrimitives.ReadUInt16BigEndian(packet[2..]) + 1) * 4;
            // A truncated packet ends the walk over the compound packet.
            if (length < 4 || offset + length > bytes.Length) break;
            var packetType = packet[1];
            // The low five bits of the first byte are the report-block count.
            var count = packet[0] & 31;
            // Sender reports (200) have 20 bytes of sender info after the 8-byte header, so their
            // blocks start at 28; receiver reports (201) start at 8.
            var position = packetType == 200 ? 28 : 8;
            // For an incoming remote sender report, the first entry whose Sources holds the SSRC
            // gets the RTP timestamp (offset 16) and the 64-bit NTP time (offset 8) logged against
            // the local media time.
            if (packetType == 200 && !sending && !local && length >= 28)
            {
                var source = BinaryPrimitives.ReadUInt32BigEndian(packet[4..]);
                var target = _byIndex.Values.FirstOrDefault(e => e.Sources.Contains(source));
                if (target != null)
                    SharedClock(target.RemoteId).ObserveReport(
                        target.Kind == "screen",
                        BinaryPrimitives.ReadUInt32BigEndian(packet[16..]),
                        BinaryPrimitives.ReadUInt64BigEndian(packet[8..]),
                        MediaNow);
            }
            if (packetType == 200 && local && sending && length >= 28)
            {
                var ssrc = BinaryPrimitives.ReadUInt32BigEndian(packet[4..]);
                // Middle 32 bits of the NTP timestamp; receivers echo this value back in their
                // report blocks, and that echo is how RTT is matched.
                var middle = BinaryPrimitives.ReadUInt32BigEndian(packet[10..]);
                _senderReports[(ssrc, middle)] = now;
                // Pruning only drops entries older than 60 seconds, so the map can stay above 256
                // while they are all recent.
                if (_senderReports.Count > 256)
                {
                    foreach (var old in _senderReports)
                        if (Stopwatch.GetElapsedTime(old.Value, now).TotalSeconds > 60)
                            _senderReports.TryRemove(old.Key, out _);
                }
            }
            // Blocks are read only when exactly one of sending and local is true.
            if (packetType is 200 or 201 && ((sending && !local) || (!sending && local)))
            {
                // Each block is 24 bytes; the loop stops at the count or when a block would run
                // past the packet.
                for (var i = 0; i < count && position + 24 <= length; i++, position += 24)
                {
                    var block = packet.Slice(position, 24);
                    var ssrc = BinaryPrimitives.ReadUInt32BigEndian(block);
                    // Jitter arrives in RTP clock ticks and becomes milliseconds at 48 kHz for
                    // audio and 90 kHz otherwise, e.g. 480 ticks of audio is 10 ms.
                    var jitter = BinaryPrimitives.ReadUInt32BigEndian(block[12..]) * 1000d /
                        (type == SDPMediaTypesEnum.audio ? 48_000 : 90_000);
                    var lost = block[5] << 16 | block[6] << 8 | block[7];
                    // The cumulative-lost field is a signed 24-bit value: 0xFFFFFF becomes -1,
                    // which is later clamped to 0.
                    if ((lost & 0x00800000) != 0) lost -= 0x01000000;
                    double? rtt = null;
                    var middle = BinaryPrimitives.ReadUInt32BigEndian(block[16..]);
                    // Units of 1/65536 second, so 32768 is 0.5 s.
                    var lsr = BinaryPrimitives.ReadUInt32BigEndian(block[20..]) / 65536d;
                    // RTT is the time since the matching sender report left, minus the receiver's
                    // hold time: sent 1.2 s ago with 0.5 s held gives 700 ms. Results outside 0 to
                    // 10 s are dropped.
                    if (sending && middle != 0 && _senderReports.TryGetValue((ssrc, middle), out var sent))
                    {
                        var elapsed = Stopwatch.GetElapsedTime(sent, now).TotalSeconds;
                        var value = (elapsed - lsr) * 1000d;
                        if (value >= 0 && value < 10_000) rtt = value;
                    }
                    // The fraction-lost byte is out of 256, so 64 becomes 25 percent.
                    _reports[(sending, ssrc)] = new(rtt,
                        jitter, block[4] * 100d / 256d, Math.Max(0, lost), now);
                }
            }
            offset += length;
        }
    }

    /// <summary>
    /// Each call resets the sampling baseline. Two callers would therefore split the byte deltas
    /// between them.
    /// </summary>
    public VoiceStatistics GetStatistics()
    {
        var sender = _sender;
        var receiver = _receiver;
        var sent = sender?.AudioStreamList.Cast<MediaStream>().Concat(sender.VideoStreamList)
            .Select(s => s.RtcpSession)
            .Where(s => s != null).ToArray() ?? Array.Empty<RTCPSession>();
        var received = receiver?.AudioStreamList.Cast<MediaStream>().Concat(receiver.VideoStreamList)
            .Select(s => s.RtcpSession)
            .Where(s => s != null).ToArray() ?? Array.Empty<RTCPSession>();
        // This sums the octets sent, which the kilobit rate below is computed from.
        var bytesSent = sent.Sum(s => (long)s!.OctetsSentCount);
        var bytesReceived = received.Sum(s => (long)s!.BytesReceived);
        var seconds = _connectionClock.Elapsed.TotalSeconds;
        // The 0.1 s floor stops back-to-back calls from dividing by zero.
        var interval = Math.Max(0.1, seconds - _lastSampleSeconds);
        // 250,000 new bytes over 2 s gives 1,000 kbit/s. A counter that drops, for example when
        // streams are replaced, counts as zero and not as negative.
        var uploadKilobits = Math.Max(0, bytesSent - _lastSent) * 8 / interval / 1000;
        var downloadKilobits = Math.Max(0, bytesReceived - _lastReceived) * 8 / interval / 1000;
        _lastSent = bytesSent;
        _lastReceived = bytesReceived;
        _lastSampleSeconds = seconds;
        // Only reports refreshed within the last 15 seconds take part.
        var metrics = _reports
            .Select(x => new { x.Value, Sender = x.Key.Sending })
            .Where(x => Stopwatch.GetElapsedTime(x.Value.At).TotalSeconds <= 15)
            .Select(x => x.Value).ToArray();
        var local = metrics.Where(x => x.Rtt != null).Select(x => x.Rtt!.Value).ToArray();
        var ice = _iceMeasurement;
        // The ICE figure is shown only if it was measured in the last 15 seconds.
        var latency = ice != null && Stopwatch.GetElapsedTime(ice.At).TotalSeconds < 15
            ? ice.Milliseconds
            : (double?)null;
        // If no connection object exists, the states read "new" for sending and "idle" for
        // receiving.
        return new(sender?.connectionState.ToString() ?? "new",
            receiver?.connectionState.ToString() ?? "idle",
            _connectionClock.Elapsed, latency,
            local.Length == 0 ? null : local.Max(), metrics.Length == 0 ? null : metrics.Max(x => x.Jitter),
            metrics.Sum(x => x.Lost), bytesSent, bytesReceived,
            sent.Sum(s => (long)s!.RtcpBytesSent), received.Sum(s => (long)s!.RtcpBytesReceived),
            uploadKilobits, downloadKilobits);
    }

    public sealed record AudioListener(int UserId, bool SoundMuted);
    private partial record ReportMetrics(double? Rtt, double Jitter, double Loss, long Lost, long At);
    private record IceMeasurement(double Milliseconds, long At);
    #endregion

    /// <summary>
    /// Camera frames go out on video stream 1, and only while the sending connection is connected
    /// and the session is not disposed.
    /// </summary>
    private void SendCameraFrame(uint duration, byte[] frame)
    {
        if (!_disposed && _sender?.connectionState == RTCPeerConnectionState.connected)
            SendVideoFrame(1, duration, frame);
    }

    /// <summary>
    /// Screen audio that is active but that ShouldReceiveSharedAudio turns away for its peer.
    /// </summary>
    private bool IsBlockedSharedAudio(ReceiveEntry e) =>
        e.Active && e.Kind == "screen_audio" && !ShouldReceiveSharedAudio(e.RemoteId);

    private bool IsOtherPeer(int id) => id > 0 && id != oa;

    /// <summary>
    /// An injected factory wins over the built-in sender. Keyframe requests on stream 0 go to the
    /// screen capture, and those on other streams go to the camera.
    /// </summary>
    private RtpVideoSender CreateOwnedVideoSender(int i)
    {
        var sender = _createVideoSender?.Invoke(_sender!.VideoStreamList[i]) ??
            new RtpVideoSender(_sender!.VideoStreamList[i], 1, _mediaScheduler);
        sender.KeyframeRequested += () =>
        {
            if (i == 0) _capture?.RequestKeyframe();
            else _camera?.RequestKeyframe();
        };
        return sender;
    }

    /// <summary>
    /// Each producer id is recorded before its consume runs, and a missing id is recorded as an
    /// empty string.
    /// </summary>
    private void JoinedVideoConsumers(JsonNode? e)
    {
        QueueProducerEvent(async () =>
        {
            foreach (var item in (e?["videoProducers"] as JsonArray) ?? new JsonArray())
            {
                _createdProducers.Add(item?["producerId"]?.GetValue<string>() ?? "");
                await ConsumeVideo(item);
            }
        });
    }

    /// <summary>
    /// Marks the node ready first. Then, for each peer, it consumes the video producers before the
    /// audio ones, and records only ids that are not empty.
    /// </summary>
    private void JoinedPeers(JsonNode? e)
    {
        QueueProducerEvent(async () =>
        {
            _nodeReady = true;
            foreach (var peer in (e?["peers"] as JsonArray) ?? new JsonArray())
            foreach (var item in ((peer?["videoProducers"] as JsonArray) ?? new JsonArray()).Concat(
                (peer?["audioProducers"] as JsonArray) ?? new JsonArray()))
            {
                var id = item?["producerId"]?.GetValue<string>();
                if (!string.IsNullOrEmpty(id)) _createdProducers.Add(id);
                await ConsumeOne(item);
            }
        });
    }

    /// <summary>
    /// A replaced session clears the joined and ready flags and sets the reconnect request
    /// atomically before raising TakenOver. Any other reason is reported as a move. Both paths
    /// dispose the session in the background.
    /// </summary>
    private void RequestClosed(JsonNode? e)
    {
        if (e != null && Json.Str(e["reason"], "") == "session_replaced")
        {
            _joined = false;
            _nodeReady = false;
            Interlocked.Exchange(ref _reconnectRequested, 1);
            TakenOver?.Invoke();
            Error?.Invoke(Localization.T("语音已在另一台设备接管，当前设备仍保持登录。"));
        }
        else
        {
            Error?.Invoke(Localization.T("你的语音频道已被管理员移动，请重新加入语音。"));
        }
        Run(async () => await DisposeAsync());
    }

    private async Task OnMoveRequested()
    {
        await DisposeAsync();
    }

    /// <summary>
    /// Queued so that a new producer is consumed in order with the join events.
    /// </summary>
    private void NewProducer(JsonNode? e) => QueueProducerEvent(() => ConsumeOne(e));

    private void SendMicrophoneAudio(byte[] packet) => SendAudio(packet, false);

    private void SendSharedAudio(byte[] packet) => SendAudio(packet, true);

    private void ReportError(string message) => Error?.Invoke(message);

    private void OnMicrophoneLevel(float level) => MicrophoneLevel?.Invoke(level);

    /// <summary>
    /// Stopping runs asynchronously through Run, not on the caller's thread.
    /// </summary>
    private void RequestStop() => Run(StopApplicationAsync);

    private void CompleteShutdown()
    {
        Ended?.Invoke();
    }

    private bool IsRemotePeer(int id) => id > 0 && id != oa;

    /// <summary>
    /// True for an active screen track whose peer is in _watchedScreens.
    /// </summary>
    private bool IsWatchedScreen(ReceiveEntry e) =>
        e.Active && e.Kind == "screen" && _watchedScreens.ContainsKey(e.RemoteId);

    private bool IsRemoteSource(int id) => id > 0 && id != oa;
}
