/*
 * Runs one user's voice and video call over two WebRTC peer connections: `_sender` carries
 * microphone audio, application audio, the screen share and the camera, and `_receiver` handles
 * incoming media. Outgoing media is first registered on the server through "voice.produce", using
 * RTP parameters taken from the cached send offer. Encoded frames then go through `SendVideoFrame`
 * into one `RtpVideoSender` per stream index. Audio packets are stamped by `SendAudio` and paced
 * out by `DrainAudio` on the shared `MediaSendScheduler`. `_audioSendGate` guards the audio
 * queues, timestamps and producer checks, `_shareFrameGate` orders share frames against capture
 * replacement, and `_shareGate` is held while a failed share is torn down.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Text.Json.Nodes;
using NAudio.Wave;
using SIPSorcery.Net;
using SIPSorcery.Media;
using SIPSorceryMedia.Abstractions;

namespace Cydario.Core.Media;

public sealed partial class VoiceSession : IAsyncDisposable
{
    /// <summary>
    /// Held while share state is torn down after a capture failure, so only one teardown runs at a
    /// time.
    /// </summary>
    private readonly SemaphoreSlim _shareGate = new(1, 1);
    /// <summary>
    /// Each share frame callback takes this lock, so a frame is forwarded only while its own
    /// capture is still the current one.
    /// </summary>
    private readonly object _shareFrameGate = new();
    private CancellationTokenSource? _shareLifetime;
    private AdaptiveShareBitrate? _shareBitrate;
    private int _actualShareBitrate;
    private Func<NativeCapture> _createShareCapture = () => new();
    private ServerConnection _server;
    private Settings _settings;
    private int _ownId;
    private Func<RTCPeerConnection> _createPeer = () => new();
    private readonly MediaSendScheduler _mediaScheduler = new();
    private IDisposable? _audioSchedule;
    private readonly VoiceEventQueue _producerEvents = new();
    private Task _audioReconciliation = Task.CompletedTask;
    private Func<VideoStream, RtpVideoSender>? _createVideoSender;
    private RTCPeerConnection? _sender;
    private RTCPeerConnection? _receiver;
    /// <summary>
    /// Two audio lanes: index 0 is the microphone and index 1 is application audio. The same index
    /// selects `_audioTimestamps`, `_audioSampleClocks`, the health counters and
    /// `_sender.AudioStreamList`.
    /// </summary>
    private readonly AudioSendQueue[] _audioQueues = [new(), new()];
    /// <summary>
    /// Each lane's RTP timestamp starts at a random value and advances by 960 per packet, which is
    /// 20 ms at 48 kHz.
    /// </summary>
    private readonly uint[] _audioTimestamps = [(uint)Random.Shared.Next(), (uint)Random.Shared.Next()];
    /// <summary>
    /// Keyed by video stream index: 0 is the screen share and 1 is the camera.
    /// </summary>
    private readonly ConcurrentDictionary<int, RtpVideoSender> _videoSenders = new();
    private readonly ConcurrentDictionary<int, SharedMediaClock> _sharedClocks = new();
    private JsonNode? _sendTransport;
    private JsonNode? _receiveTransport;
    private JsonNode? _capabilities;
    private string? _sendOffer;

    private readonly SemaphoreSlim _receiveGate = new(1, 1);
    private readonly List<ReceiveEntry> _entries = [];
    private readonly ConcurrentDictionary<string, ReceiveEntry> _byIndex = new();
    private readonly Dictionary<uint, ReceiveEntry> _bySsrc = [];
    private readonly List<int> _subscriptions = [];
    private readonly CancellationTokenSource _stop = new();
    private NativeCapture? _capture;
    private NativeCapture? _camera;
    private NativeAudio? _audio;
    private readonly object _audioSendGate = new();
    private readonly MediaSampleClock[] _audioSampleClocks = [new(), new()];
    private readonly SemaphoreSlim _muteUpdateGate = new(1, 1);
    /// <summary>
    /// The microphone starts muted, so `SendAudio` and `DrainAudio` drop microphone packets until
    /// the mute state is changed.
    /// </summary>
    private volatile bool _muted = true;
    private volatile bool _deafened;
    private int _revision;
    private bool _joined;
    private bool _disposed;
    private bool _hasMicProducer;
    private bool _hasApplicationProducer;
    private Task? _keyframes;
    private bool _resumeOnly;
    private long _audioHealthAt;
    /// <summary>
    /// Packets sent per lane in the current two-second log window; reset after each health log
    /// line.
    /// </summary>
    private readonly long[] _audioHealthPackets = new long[2];
    /// <summary>
    /// Running totals per lane that are never reset here; incremented with `Interlocked` so readers
    /// on other threads see whole values.
    /// </summary>
    private readonly long[] _audioSentTotals = new long[2];
    private TrtcShare? _enhancedPublisher;
    private string? _enhancedPublishId;
    private readonly ConcurrentDictionary<int, JsonNode> _enhancedStreams = new();
    private readonly ConcurrentDictionary<int, (string, TrtcShare)> _enhancedWatching = new();
    private Task _enhancedLoop = Task.CompletedTask;
    private bool _nodeProtocol;
    private bool _nodeReady;
    private int _nodeFallbackRequested;
    private int _reconnectRequested;
    private int[] _screenViewers = [];
    private long _viewersAt;
    private readonly ConcurrentDictionary<int, (int[], long)> _remoteViewers = new();
    private readonly ConcurrentDictionary<int, byte> _watchedScreens = new();
    private readonly ConcurrentDictionary<int, byte> _availableScreens = new();
    private readonly ConcurrentDictionary<int, byte> _mutedSharedAudio = new();
    private readonly object _audioReceiveGate = new();
    private VideoDecoder? _preview;
    private readonly SemaphoreSlim _viewingGate = new(1, 1);
    private readonly Stopwatch _connectionClock = Stopwatch.StartNew();
    private readonly ConcurrentDictionary<(uint, uint), long> _senderReports = new();
    private readonly ConcurrentDictionary<(bool, uint), ReportMetrics> _reports = new();
    private long _lastSent;
    private long _lastReceived;
    private double _lastSampleSeconds;
    private readonly ConcurrentDictionary<string, (long, string)> _stunRequests = new();
    private IceMeasurement? _iceMeasurement;
    private int _stunSent;
    private int _stunReceived;
    private int _stunMatches;

    /// <summary>
    /// Only stores its inputs and opens no connection. Until `MediaNodeId` is set, connection log
    /// lines show "unknown".
    /// </summary>
    public VoiceSession(ServerConnection server, Settings settings, int ownId)
    {
        _server = server;
        _settings = settings;
        _ownId = ownId;
        MediaNodeId = "unknown";
    }

    /// <summary>
    /// Replaces any running camera and registers the video producer from media section 3 of the
    /// send offer with H.264. It then starts capture at 720p, 30 fps and 2500 kbps, which matches
    /// the fixed 2500 kbps target `SendVideoFrame` gives stream 1.
    /// </summary>
    public async Task StartCameraAsync(string camera, bool testPattern = false)
    {
        await StopCameraAsync();
        await ProduceAsync("video", 3, MediasoupSdp.H264Codec);
        var capture = new NativeCapture();
        _camera = capture;
        // Index 1 selects the camera's sender and routes its keyframe requests back to `_camera`.
        capture.EncodedFrame += (duration, frame) => SendVideoFrame(1, duration, frame);
        capture.Failed += message =>
        {
            Error?.Invoke(message);
            // A capture failure reports the message and stops the camera in the background.
            Run(StopCameraAsync);
        };
        try
        {
            await capture.StartAsync(new CaptureSource(camera, 0, 0, false),
                new() { Encoder = _settings.Encoder, ShareHeight = 720, ShareFps = 30, ShareBitrateKbps = 2500 },
                testPattern, camera, CancellationToken.None);
            await _server.MutateAsync("voice.updateState", new { hasVideo = true });
        }
        catch
        {
            await StopCameraAsync();
            throw;
        }
    }

    /// <summary>
    /// `_camera` is cleared before any await, so a second call returns at once and keyframe
    /// requests no longer reach the disposed capture. The server is only told when still connected
    /// and joined.
    /// </summary>
    public async Task StopCameraAsync()
    {
        var capture = _camera;
        _camera = null;
        if (capture is null) return;
        await capture.DisposeAsync();
        if (_server.Connected && _joined)
        {
            await _server.MutateAsync("voice.closeProducer", new { kind = "video" });
            await _server.MutateAsync("voice.updateState", new { hasVideo = false });
        }
    }

    public int CurrentShareHeight { get; private set; }
    public int CurrentShareFps { get; private set; }
    public int CurrentShareBitrateKbps => _actualShareBitrate;
    /// <summary>
    /// Falls back to the configured bitrate before the adaptive controller exists.
    /// </summary>
    public int MaximumShareBitrateKbps => _shareBitrate?.MaximumKbps ?? _settings.ShareBitrateKbps;

    /// <summary>
    /// "measuring" means adaptation is enabled but no controller has been created yet.
    /// </summary>
    public string ShareAdaptationState => _settings.AdaptiveShareBitrate
        ? _shareBitrate?.State ?? "measuring"
        : "fixed";

    /// <summary>
    /// Wires both handlers to check that this capture is still `_capture`, so late frames or
    /// failures from a replaced or stopped capture are ignored. If `_stop` is cancelled, the wait
    /// for `_shareGate` throws inside the background task and the share is not stopped.
    /// </summary>
    private NativeCapture CreateShareCapture()
    {
        var capture = _createShareCapture();
        capture.EncodedFrame += (duration, frame) =>
        {
            lock (_shareFrameGate)
            {
                if (!ReferenceEquals(_capture, capture) || _disposed) return;
                ForwardShareFrame(duration, frame);
            }
        };
        capture.Failed += message => Run(async () =>
        {
            await _shareGate.WaitAsync(_stop.Token);
            try
            {
                if (ReferenceEquals(_capture, capture))
                {
                    Error?.Invoke(message);
                    await StopShareCoreAsync();
                }
            }
            finally { _shareGate.Release(); }
        });
        return capture;
    }

    /// <summary>
    /// The local preview gets each frame as H.264 payload type 102 on a 90 kHz clock, tagged with a
    /// loopback endpoint, before the frame goes out on stream 0.
    /// </summary>
    private void ForwardShareFrame(uint duration, byte[] frame)
    {
        _preview?.Push(new IPEndPoint(IPAddress.Loopback, 0), duration, frame,
            new VideoFormat(102, "H264", 90000));
        SendVideoFrame(0, duration, frame);
    }

    private Settings CaptureSettings(int bitrate) => ShareEncodingProfile.For(_settings, bitrate);

    /// <summary>
    /// Calls `reconcile` once per interval, with the first call after one full interval. A failing
    /// tick is passed to `failed` and the loop keeps going. A cancellation ends the loop quietly
    /// only when it comes from `stop`; an `OperationCanceledException` from another token is
    /// treated as an ordinary failure.
    /// </summary>
    private static async Task RunReconciliationTicksAsync(
        Func<Task> reconcile, Action<Exception> failed, TimeSpan interval, CancellationToken stop)
    {
        try
        {
            using var timer = new PeriodicTimer(interval);
            while (await timer.WaitForNextTickAsync(stop))
            {
                try { await reconcile(); }
                catch (OperationCanceledException) when (stop.IsCancellationRequested) { return; }
                catch (Exception ex) { failed(ex); }
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { return; }
    }

    /// <summary>
    /// One clock per remote user id, created on first use and shared by that user's screen and
    /// screen_audio entries.
    /// </summary>
    private SharedMediaClock SharedClock(int id) => _sharedClocks.GetOrAdd(id, _ => new SharedMediaClock());

    /// <summary>
    /// Stopwatch ticks converted to milliseconds. For example, with a frequency of 10,000,000, a
    /// reading of 25,000,000 ticks gives 2500.0.
    /// </summary>
    private static double MediaNow => Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency;

    /// <summary>
    /// Only screen and screen_audio entries are timed. The extension id negotiated for absolute
    /// capture time is looked up in the entry's RTP parameters, and 0 means it was not negotiated,
    /// so nothing is observed. Otherwise the first 8 bytes are read as a big-endian 64-bit capture
    /// time and passed with the RTP timestamp and the local time; the flag is true for video.
    /// </summary>
    private void ObserveCaptureTime(ReceiveEntry entry, RTPPacket packet)
    {
        if (entry.Kind is not ("screen" or "screen_audio")) return;
        var extensionId = Json.Arr(entry.Parameters["headerExtensions"]).FirstOrDefault(value =>
            Json.Str(value?["uri"]) == MediasoupSdp.AbsoluteCaptureTimeUri) is { } extension
            ? Json.Int(extension["id"])
            : 0;
        var data = packet.Header.GetHeaderExtensions().FirstOrDefault(
            item => item.Id == extensionId)?.Data;
        if (extensionId > 0 && data is { Length: >= 8 })
            SharedClock(entry.RemoteId).Observe(
                entry.Kind == "screen", packet.Header.Timestamp,
                BinaryPrimitives.ReadUInt64BigEndian(data), MediaNow);
    }

    /// <summary>
    /// Frames are dropped unless the send peer is connected. Each stream index lazily gets a sender
    /// bound to `VideoStreamList[i]`, from the factory if one is set. Target bitrate and retransmit
    /// interval are refreshed on every frame. The interval defaults to 100 ms without a measurement
    /// and is clamped to 60–500, so 30 becomes 60 and 800 becomes 500.
    /// </summary>
    private void SendVideoFrame(int index, uint duration, byte[] frame)
    {
        if (_disposed || _sender?.connectionState != RTCPeerConnectionState.connected) return;
        var sender = _videoSenders.GetOrAdd(index, i =>
        {
            var created = _createVideoSender?.Invoke(_sender.VideoStreamList[i])
                ?? new RtpVideoSender(_sender.VideoStreamList[i], 1, _mediaScheduler);
            created.KeyframeRequested += () =>
            {
                if (i == 0) _capture?.RequestKeyframe();
                else _camera?.RequestKeyframe();
            };
            return created;
        });
        sender.TargetKbps = index == 0
            ? ShareEncodingProfile.ClampBitrate(CurrentShareBitrateKbps)
            : 2500;
        sender.RetransmitIntervalMs = (int)Math.Clamp(_iceMeasurement?.Milliseconds ?? 100, 60, 500);
        sender.Send(duration, frame);
    }

    public int ChannelId { get; private set; }
    public bool IsSharing => _capture is not null || IsEnhancedSharing;
    public bool IsCameraOn => _camera is not null;
    public bool IsSharingAudio => _hasApplicationProducer || _enhancedPublisher?.HasAudio == true;
    public bool Muted => _muted;
    public bool Deafened => _deafened;
    /// <summary>
    /// Ignored while no audio device is open.
    /// </summary>
    public void SetPushToTalk(bool held)
    {
        if (_audio is not null) _audio.PushToTalkHeld = held;
    }

    public CaptureStatistics? CaptureStatistics => _capture?.Statistics;
    /// <summary>
    /// Payload bytes read 0 until the share's video sender has been created.
    /// </summary>
    public VideoStreamCounters? ShareVideoCounters =>
        _capture is { } capture ? new VideoStreamCounters(
            ShareSendStatistics?.PayloadBytes ?? 0L,
            capture.OutputWidth, capture.OutputHeight) : null;

    /// <summary>
    /// Uses the first active entry matching user and kind, or returns null if none matches. The
    /// 64-bit byte counter is read with `Interlocked.Read` so the value is never torn.
    /// </summary>
    public VideoStreamCounters? GetVideoReceiveCounters(int userId, string kind = "screen")
    {
        var entry = _byIndex.Values.FirstOrDefault(value =>
            value.Active && value.RemoteId == userId && value.Kind == kind);
        return entry is null ? null : new VideoStreamCounters(
            Interlocked.Read(in entry.PayloadBytes),
            entry.Width, entry.Height);
    }
    public VideoSendStatistics? ShareSendStatistics =>
        _videoSenders.TryGetValue(0, out var sender) ? sender.Statistics : null;
    /// <summary>
    /// Returns an empty string when the user has no active screen entry.
    /// </summary>
    public string RemoteScreenProducerId(int userId) => _byIndex.Values.FirstOrDefault(value =>
        value.Active && value.RemoteId == userId && value.Kind == "screen")?.ProducerId ?? "";
    public string VideoReceiveDiagnostics => string.Join("; ",
        _byIndex.Values.Where(value => value.Active && value.Kind == "screen")
            .Select(value => $"remote={value.RemoteId}, kind={value.Kind}, {value.Recovery?.Diagnostics}; {value.Decoder?.Diagnostics}"));
    public string SharedAudioDiagnostics => _audio?.SharedDiagnostics ?? "no-audio-output";
    public string SharedSyncDiagnostics => string.Join("; ",
        _sharedClocks.Select(pair => $"{pair.Key}: {pair.Value.Diagnostics}"));
    public event Action<string>? Status;
    public event Action<int, string, bool>? ProducerChanged;
    public event Action<int, string, VideoFrame>? VideoFrame;
    public event Action<int, string, byte[]>? AudioPacketReceived;
    public event Action<string>? Error;
    public event Action<float>? MicrophoneLevel;
    public float RemoteLevel(int userId) => _audio?.Level($"{userId}:audio") ?? 0;
    public event Action<bool>? SharingChanged;
    public event Action<bool>? ApplicationSharingChanged;
    public event Action? Ended;
    public event Action? ReconnectRequested;
    public event Action? TakenOver;
    /// <summary>
    /// The receiver may be missing or still new; any other receiver state makes the session count
    /// as not connected.
    /// </summary>
    public bool IsConnected => _nodeReady && !_disposed && _sender?.connectionState == RTCPeerConnectionState.connected &&
        (_receiver is null || _receiver.connectionState is RTCPeerConnectionState.@new or RTCPeerConnectionState.connected);

    public RTCIceConnectionState? SendIceState => _sender?.iceConnectionState;
    public RTCPeerConnectionState? SendConnectionState => _sender?.connectionState;

    /// <summary>
    /// Returns a task that completes on the first connect, or faults with `IOException` if the peer
    /// closes or fails before that. After a successful connect, a later close or failure requests a
    /// reconnect instead. `wasReady` is read before `TrySetException`, which has no effect on a
    /// completed task. Events after disposal are only logged.
    /// </summary>
    private Task ObserveConnection(RTCPeerConnection peer, string label)
    {
        peer.GetRtpChannel().KeepNominatedPairOnConsent = true;
        var ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        peer.onconnectionstatechange += state =>
        {
            AppLog.Write("webrtc", $"own={_ownId} node={MediaNodeId} {label} {state}");
            if (_disposed) return;
            if (state == RTCPeerConnectionState.connected)
            {
                ready.TrySetResult();
                if (_nodeReady && IsConnected)
                    Status?.Invoke(Localization.T("语音已连接"));
            }
            if (state is RTCPeerConnectionState.closed or RTCPeerConnectionState.failed)
            {
                var wasReady = ready.Task.IsCompletedSuccessfully;
                ready.TrySetException(new IOException(label + Localization.T("连接失败，请检查网络或 UDP 防火墙。")));
                if (wasReady) RequestReconnect();
            }
            if (state == RTCPeerConnectionState.disconnected)
                Status?.Invoke(label + Localization.T("连接中断，正在检查网络…"));
        };
        return ready.Task;
    }

    /// <summary>
    /// Registers the Opus producer from media section 0 once. The flag is set only after the server
    /// call succeeds, so a failed attempt can be retried.
    /// </summary>
    public async Task PublishMicrophoneAsync()
    {
        if (_hasMicProducer) return;
        await ProduceAsync("audio", 0, MediasoupSdp.OpusCodec);
        _hasMicProducer = true;
    }

    /// <summary>
    /// A packet is queued only if the session is not disposed, the lane is enabled and
    /// `CanSendAudio` is true. Every packet counts as 960 samples: the capture sample comes from
    /// the lane's clock, then the RTP timestamp advances, so 1000 is stamped and the next packet
    /// gets 1960, wrapping as `uint`. The drain callback is registered with the scheduler on the
    /// first packet and kept afterwards.
    /// </summary>
    public void SendAudio(byte[] packet, bool application = false)
    {
        lock (_audioSendGate)
        {
            if (_disposed || !(application ? _hasApplicationProducer : !_muted && !_deafened) || !CanSendAudio)
                return;
            var index = application ? 1 : 0;
            var captureSample = _audioSampleClocks[index]
                .NextBlockStart(960, 48000, CaptureTimeExtension.SampleTime);
            _audioQueues[index].Push(new AudioSendQueue.Packet(
                packet, _audioTimestamps[index], captureSample, VideoPacingTimer.Now));
            _audioTimestamps[index] += 960;
            _audioSchedule ??= _mediaScheduler.Register(DrainAudio, true);
        }
    }

    /// <summary>
    /// Requires `_sendOffer` to be negotiated first. `mediaIndex` picks the offer's media section:
    /// 0 for the microphone and 3 for the camera.
    /// </summary>
    private Task<JsonNode> ProduceAsync(string kind, int mediaIndex, JsonObject codec) =>
        _server.MutateAsync("voice.produce", new
        {
            transportId = Json.Str(_sendTransport?["id"]),
            kind,
            rtpParameters = MediasoupSdp.Rtp(_sendOffer!, mediaIndex, codec)
        });

    /// <summary>
    /// Local state changes synchronously, so audio gating reacts at once, before the server sync
    /// finishes.
    /// </summary>
    public Task SetMuteAsync(bool muted, bool deafened)
    {
        SetLocalMute(muted, deafened);
        return SynchronizeMuteAsync();
    }
    /// <summary>
    /// A disconnected peer still counts, so packets keep flowing through short interruptions, but
    /// the peer's secure context must be ready.
    /// </summary>
    private bool CanSendAudio => _sender is
        { connectionState: RTCPeerConnectionState.disconnected or RTCPeerConnectionState.connected } peer &&
        peer.IsSecureContextReady();

    /// <summary>
    /// Called by the scheduler. When sending is impossible, both queues are emptied so stale audio
    /// is not burst out later. Disabled lanes are cleared, and each other lane sends at most one
    /// packet per call, chosen by `Pop` at the current pacing time.
    /// </summary>
    private void DrainAudio()
    {
        lock (_audioSendGate)
        {
            if (_disposed || !CanSendAudio)
            {
                foreach (var queue in _audioQueues) queue.Clear();
                return;
            }
            for (var index = 0; index < 2; index++)
            {
                if (index == 0 ? _muted || _deafened : !_hasApplicationProducer)
                {
                    _audioQueues[index].Clear();
                    continue;
                }
                var value = _audioQueues[index].Pop(VideoPacingTimer.Now);
                if (value is null) continue;
                var stream = _sender!.AudioStreamList[index];
                // The absolute capture time extension is set to this packet's capture time just
                // before sending, so each packet carries its own value.
                stream.LocalTrack.HeaderExtensions.Values.FirstOrDefault(extension =>
                    extension.Uri == "http://www.webrtc.org/experiments/rtp-hdrext/abs-capture-time")?.Set(value.CaptureTime);
                // Sent with the packet's own RTP timestamp, marker 0, the current sending payload
                // type and the track's next sequence number.
                stream.SendRtpRaw(value.Payload, value.Timestamp, 0,
                    stream.GetSendingFormat().ID, stream.LocalTrack.GetNextSeqNum());
                _audioHealthPackets[index]++;
                Interlocked.Increment(ref _audioSentTotals[index]);
            }
            // Every two seconds, logs per-window call counts, queue sizes and expired counts, then
            // resets only the per-window counters.
            if (Environment.TickCount64 - _audioHealthAt >= 2000)
            {
                _audioHealthAt = Environment.TickCount64;
                AppLog.Write("audio-send-health",
                    $"own={_ownId}, micRtpCalls={_audioHealthPackets[0]}, " +
                    $"applicationRtpCalls={_audioHealthPackets[1]}, " +
                    $"micQueue={_audioQueues[0].Count}, applicationQueue={_audioQueues[1].Count}, " +
                    $"micExpired={_audioQueues[0].Expired}, applicationExpired={_audioQueues[1].Expired}, " +
                    $"muted={_muted}, deafened={_deafened}, applicationProducer={_hasApplicationProducer}");
                Array.Clear(_audioHealthPackets);
            }
        }
    }
}
