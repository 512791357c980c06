/*
 * Runs one member's voice-channel session. Joining negotiates either a node-channel media path or
 * a pair of WebRTC peer connections, one to send and one to receive, and then starts a background
 * audio reconciliation loop. Microphone and application audio are queued per index and drained by
 * a shared send scheduler. Camera and screen captures push encoded frames into per-index RTP video
 * senders, which are created only once the send peer is connected. Screen sharing runs under a
 * gate and is re-sampled periodically, so the capture can restart at whatever bitrate the server
 * adopts. Receive entries, RTCP reports and connection state feed the diagnostic properties.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Net;
using SIPSorcery.Net;
using System.Text.Json.Nodes;
using SIPSorceryMedia.Abstractions;

namespace Cydario.Core.Media;

public sealed partial class VoiceSession : IAsyncDisposable
{
    /// <summary>
    /// Serializes changes to the share capture: the capture failure handler and
    /// ReconfigureShareAsync both take it before reading or replacing _capture.
    /// </summary>
    private readonly SemaphoreSlim _shareGate = new(1, 1);
    /// <summary>
    /// Held across the frame callback's identity check and forward, so only frames from the capture
    /// currently in _capture reach the preview and the sender.
    /// </summary>
    private readonly object _shareFrameGate = new();
    /// <summary>
    /// Cancelled and replaced on each reconfiguration, which ends the AdaptShareAsync loop started
    /// for the previous capture.
    /// </summary>
    private CancellationTokenSource? _shareLifetime;
    private AdaptiveShareBitrate? _shareBitrate;
    /// <summary>
    /// The share bitrate in kbps that the server last adopted. New adoptions are compared against
    /// it so that a restart with the same bitrate is skipped.
    /// </summary>
    private int _actualShareBitrate;
    private Func<NativeCapture> _createShareCapture = () => new NativeCapture();
    private ServerConnection _server;
    private Settings _settings;
    private int _ownId;
    private readonly VoiceEventQueue _producerEvents = new();
    private readonly string _volumeOrigin;
    private Task _audioReconciliation = Task.CompletedTask;
    private RTCPeerConnection? _sender;
    private RTCPeerConnection? _receiver;
    private Func<RTCPeerConnection> _createPeer = () => new RTCPeerConnection();
    private Func<VideoStream, RtpVideoSender>? _createVideoSender;
    private readonly MediaSendScheduler _mediaScheduler = new();
    private IDisposable? _audioSchedule;
    /// <summary>
    /// Index 0 carries microphone audio and index 1 application audio; the timestamp, sample-clock
    /// and health arrays use the same indexing.
    /// </summary>
    private readonly AudioSendQueue[] _audioQueues = [new(), new()];
    private readonly object _audioSendGate = new();
    /// <summary>
    /// RTP timestamps start at random values and advance by 960 per queued packet, which is 20 ms
    /// at the 48 kHz rate passed to NextBlockStart.
    /// </summary>
    private readonly uint[] _audioTimestamps =
        [(uint)System.Random.Shared.Next(), (uint)System.Random.Shared.Next()];
    private readonly MediaSampleClock[] _audioSampleClocks =
        [new(), new()];
    /// <summary>
    /// Keyed by video index, where 0 is the screen share and 1 is the camera. A sender is created
    /// on the first frame after the send peer connects.
    /// </summary>
    private readonly ConcurrentDictionary<int, RtpVideoSender> _videoSenders = new();
    private readonly SemaphoreSlim _muteUpdateGate = new(1, 1);
    /// <summary>
    /// One clock per remote user and recovery window, so screen video and screen audio from the
    /// same user are observed against a single clock.
    /// </summary>
    private readonly ConcurrentDictionary<(int Source, int RecoveryMilliseconds), SharedMediaClock> _sharedClocks = new();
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
    private volatile bool _muted = true;
    private volatile bool _deafened;
    private int _revision;
    /// <summary>
    /// _joined becomes true only after the second voice.join returns; StopCameraAsync sends server
    /// updates only while it is set.
    /// </summary>
    private bool _joined, _disposed;
    private bool _hasMicProducer;
    private bool _hasApplicationProducer;
    private Task _keyframes = Task.CompletedTask;
    private bool _resumeOnly;
    private long _audioHealthAt;
    private readonly long[] _audioHealthPackets = new long[2], _audioSentTotals = new long[2];
    private TrtcShare? _enhancedPublisher;
    private string? _enhancedPublishId;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<int, JsonNode> _enhancedStreams = new();
    private readonly System.Collections.Concurrent.ConcurrentDictionary<int, (string Id, TrtcShare Connection)> _enhancedWatching = new();
    private Task _enhancedLoop = Task.CompletedTask;
    private bool _nodeProtocol;
    private volatile bool _nodeReady;
    private int _nodeFallbackRequested;
    private int _reconnectRequested;
    private int[] _screenViewers = [];
    private long _viewersAt;
    private readonly ConcurrentDictionary<int, (int[], long)> _remoteViewers = new();
    private LocalMediaRecording? _recording;
    private readonly SemaphoreSlim _recordingGate = new(1, 1);
    private readonly ConcurrentDictionary<int, byte> _watchedScreens = new();
    private readonly ConcurrentDictionary<int, string> _availableScreens = new();
    private readonly ConcurrentDictionary<int, byte> _mutedSharedAudio = new();
    private readonly object _audioReceiveGate = new();
    private VideoDecoder? _preview;
    private readonly SemaphoreSlim _viewingGate = new(1, 1);
    /// <summary>
    /// Restarted on every WebRTC join, so elapsed times measure from the current negotiation.
    /// </summary>
    private readonly Stopwatch _connectionClock = Stopwatch.StartNew();
    private readonly ConcurrentDictionary<(uint, uint), long> _senderReports = new();
    /// <summary>
    /// Keyed by (direction flag, SSRC). GetVideoReceiveCounters reads the false-flag entry for a
    /// receive SSRC.
    /// </summary>
    private readonly ConcurrentDictionary<(bool Sending, uint Ssrc), ReportMetrics> _reports = new();
    private long _lastSent;
    private long _lastReceived;
    private double _lastSampleSeconds;
    private readonly ConcurrentDictionary<string, (long Timestamp, string Origin)> _stunRequests = new();
    private IceMeasurement? _iceMeasurement;
    private IceMeasurement? _receiveIceMeasurement;
    private int _stunSent;
    private int _stunReceived;
    private int _stunMatches;
    /// <summary>
    /// The producer lists of voice.getProducers already announced through ProducerChanged.
    /// </summary>
    private readonly HashSet<string> _announced = [];
/// <summary>
/// Replaces any running camera. The video producer (media index 3, H.264) is created on the server
/// before the capture starts, and the capture is fixed at 720 lines, 30 fps and 2500 kbps whatever
/// the share settings say. Encoded frames go to video sender index 1. A capture failure reports the
/// error and stops the camera in the background. If starting the capture or announcing
/// webcamEnabled throws, the camera is stopped again before the exception propagates.
/// </summary>
public async Task StartCameraAsync(string camera, bool testPattern = false)
    {
        await StopCameraAsync();
        await ProduceAsync("video", 3, MediasoupSdp.H264Codec);
        var capture = new NativeCapture();
        _camera = capture;
        capture.EncodedFrame += (uint duration, byte[] frame) => SendVideoFrame(1, duration, frame);
        capture.Failed += (string message) =>
        {
            Error?.Invoke(message);
            Run(StopCameraAsync);
        };
        try
        {
            await capture.StartAsync(new CaptureSource(camera, 0, 0, false), new Settings
            {
                Encoder = _settings.Encoder,
                ShareHeight = 720,
                ShareFps = 30,
                ShareBitrateKbps = 2500
            }, testPattern, camera);
            await _server.MutateAsync("voice.updateState", new { webcamEnabled = true });
        }
        catch
        {
            await StopCameraAsync();
            throw;
        }
    }

    /// <summary>
    /// Clears _camera before disposing it, so a second call returns at once. The video producer is
    /// closed on the server only while connected and joined.
    /// </summary>
    public async Task StopCameraAsync()
    {
        var camera = _camera;
        _camera = null;
        if (camera is null) return;
        await camera.DisposeAsync();
        if (_server.Connected && _joined)
        {
            await _server.MutateAsync("voice.closeProducer", new { kind = "video" });
            await _server.MutateAsync("voice.updateState", new { webcamEnabled = false });
        }
    }
    public int CurrentShareHeight { get; private set; }
    public int CurrentShareFps { get; private set; }
    public int CurrentShareBitrateKbps => _actualShareBitrate;
    public int MaximumShareBitrateKbps => _shareBitrate?.MaximumKbps ?? _settings.ShareBitrateKbps;
    /// <summary>
    /// Reports "fixed" when adaptation is off, "measuring" until a controller exists, and otherwise
    /// the controller's own state.
    /// </summary>
    public string ShareAdaptationState => _settings.AdaptiveShareBitrate ? _shareBitrate?.State ?? "measuring" : "fixed";

    /// <summary>
    /// Attaches handlers tied to this one capture instance. Frames and failures from a capture that
    /// is no longer _capture are ignored, so a replaced capture can neither send frames nor stop
    /// its successor's share. The failure path waits for the share gate before stopping the share.
    /// </summary>
    private NativeCapture CreateShareCapture()
    {
        var capture = _createShareCapture();
        capture.EncodedFrame += (uint duration, byte[] frame) =>
        {
            lock (_shareFrameGate)
            {
                if (!ReferenceEquals(_capture, capture) || _disposed) return;
                ForwardShareFrame(duration, frame, capture);
            }
        };
        capture.Failed += (string message) => Run(async () =>
        {
            await _shareGate.WaitAsync(_stop.Token);
            try
            {
                if (!ReferenceEquals(_capture, capture)) return;
                Error?.Invoke(message);
                await StopShareCoreAsync();
            }
            finally { _shareGate.Release(); }
        });
        return capture;
    }
    /// <summary>
    /// The preview receives the frame as if it came from a loopback endpoint, with payload type 102
    /// and a 90 kHz H264 clock. The same frame then goes to sender index 0 with the capture's
    /// output size.
    /// </summary>
    private void ForwardShareFrame(uint duration, byte[] frame, NativeCapture capture)
    {
        _preview?.Push(new IPEndPoint(IPAddress.Loopback, 0), duration, frame,
            new SIPSorceryMedia.Abstractions.VideoFormat(102, "H264", 90000));
        SendVideoFrame(0, duration, frame, capture.OutputWidth, capture.OutputHeight);
    }
    private Settings CaptureSettings(int bitrate) => ShareEncodingProfile.For(_settings, bitrate);
    /// <summary>
    /// Builds a new share encoder at the target bitrate and swaps it in only once it has produced a
    /// complete keyframe chain. Any failure keeps the old encoder running and restores the
    /// controller to the bitrate actually in use.
    /// </summary>
    private async Task ReconfigureShareAsync(CaptureSource source, bool testPattern,
        AdaptiveShareBitrate controller, int bitrate, CancellationToken stop, string feedback)
    {
        // Keeps the bitrate between the controller's floor of 1000 and its maximum, so a request
        // of 500 becomes 1000.
        bitrate = Math.Clamp(bitrate, ShareEncodingProfile.MinimumBitrateKbps, controller.MaximumKbps);
        // Reconfigurations are serialised, so two swaps can never race on _capture.
        await _shareGate.WaitAsync(stop);
        try
        {
            // If sharing stopped while this call waited at the gate, there is no encoder to
            // replace.
            if (stop.IsCancellationRequested || _capture is not { } old)
                return;
            var replacement = CreateShareCapture();
            var warmup = new EncoderWarmupFrames();
            var forwarder = (uint duration, byte[] payload) => warmup.Collect(duration, payload);
            replacement.EncodedFrame += forwarder;
            try
            {
                var settings = CaptureSettings(bitrate);
                await replacement.StartAsync(source, settings, testPattern, null, stop);
                stop.ThrowIfCancellationRequested();

                // Held across the swap and the replay of the chain, so live frames from either
                // encoder cannot interleave with the priming chain.
                lock (_shareFrameGate)
                {
                    // The old encoder stays current until the new one has a complete
                    // decoder-priming chain.
                    (uint Duration, byte[] Payload)[] chain = warmup.Take();
                    if (chain.Length == 0)
                        throw new IOException("New encoder has no complete bounded keyframe chain.");
                    _capture = replacement;
                    _actualShareBitrate = bitrate;
                    CurrentShareHeight = settings.ShareHeight;
                    CurrentShareFps = settings.ShareFps;
                    // Sender 0 is told a new encoder starts before any of its frames are
                    // forwarded.
                    if (_videoSenders.TryGetValue(0, out RtpVideoSender? sender))
                        sender.BeginEncoder();
                    _preview?.RequireKeyframe();
                    foreach (var frame in chain)
                        ForwardShareFrame(frame.Duration, frame.Payload, replacement);
                }
                replacement.EncodedFrame -= forwarder;
                // The old encoder is disposed only after the swap, so the share never goes without
                // an encoder.
                await old.DisposeAsync();
                controller.Applied(Environment.TickCount64, ShareSendStatistics);
                AppLog.Write("share-adaptation", $"target={bitrate} kbps, profile={CurrentShareHeight}p/{CurrentShareFps}, {feedback}, sender={ShareSendStatistics}");
            }
            catch (Exception ex)
            {
                // After the swap the replacement is the live capture and must not be disposed
                // here.
                if (!ReferenceEquals(_capture, replacement))
                    await replacement.DisposeAsync();
                controller.Restore(_actualShareBitrate, Environment.TickCount64);
                // Rethrows with the original stack, so the outer handlers either ignore it or log
                // it.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex).Throw();
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        catch (Exception ex) { AppLog.Write("share-adaptation", ex.Message); }
        finally { _shareGate.Release(); }
    }

    /// <summary>
    /// Frames of a new encoder from its latest keyframe on, at most 300 of them, so that the swap
    /// can replay a chain a decoder can start from. Without a keyframe the chain is empty.
    /// </summary>
    private sealed class EncoderWarmupFrames
    {
        private readonly List<(uint Duration, byte[] Payload)> _chain = [];

        public void Collect(uint duration, byte[] payload)
        {
            lock (_chain)
            {
                if (VideoDecoder.IsKeyframe(payload)) _chain.Clear();
                else if (_chain.Count == 0 || _chain.Count >= 300) return;
                _chain.Add((duration, payload));
            }
        }

        public (uint Duration, byte[] Payload)[] Take()
        {
            lock (_chain)
            {
                var chain = _chain.ToArray();
                _chain.Clear();
                return chain;
            }
        }
    }

    /// <summary>
    /// Runs reconcile after each interval until stop is cancelled. Cancellation is swallowed and
    /// the loop condition then exits; any other exception goes to failed and the loop keeps
    /// running.
    /// </summary>
    private static async Task RunReconciliationTicksAsync(Func<Task> reconcile, Action<Exception> failed, TimeSpan interval, CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(interval, stop);
                await reconcile();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { failed(ex); }
        }
    }

    /// <summary>
    /// MediaNodeId starts as "unknown", which is what connection-state log lines show until it is
    /// set.
    /// </summary>
    public VoiceSession(ServerConnection server, Settings settings, int ownId)
    {
        _server = server;
        _settings = settings;
        _ownId = ownId;
        _volumeOrigin = RemoteUserVolume.Origin(_settings.Server);
        MediaNodeId = "unknown";
    }
    private SharedMediaClock SharedClock(ReceiveEntry entry) =>
        _sharedClocks.GetOrAdd((entry.RemoteId, entry.ReceivePolicy.SharedAudioRecoveryMilliseconds), key => new SharedMediaClock(key.RecoveryMilliseconds));
    /// <summary>
    /// Milliseconds derived from the high-resolution stopwatch counter; only differences between
    /// readings are meaningful.
    /// </summary>
    private static double MediaNow => Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency;
    /// <summary>
    /// Handles screen and screen-audio packets only. Finds the header extension whose URI ends with
    /// framecapturetimeuri in the consumer parameters. If the id is positive and the packet carries
    /// that extension with at least eight bytes, its big-endian 64-bit capture time goes to the
    /// shared clock, along with the RTP timestamp and local time. The boolean argument tells video
    /// from audio.
    /// </summary>
    private void ObserveCaptureTime(ReceiveEntry entry, RTPPacket packet)
    {
        if (entry.Kind is not ("screen" or "screen_audio")) return;
        var extension = Json.Arr(entry.Parameters["headerExtensions"]).FirstOrDefault(node =>
            Json.Str(node?["uri"]).EndsWith("framecapturetimeuri", StringComparison.Ordinal));
        var id = Json.Int(extension?["id"]);
        var data = packet.Header.GetHeaderExtensions().FirstOrDefault(item => item.Id == id)?.Data;
        if (id > 0 && data is { Length: >= 8 })
            SharedClock(entry).Observe(entry.Kind == "screen",
                packet.Header.Timestamp, BinaryPrimitives.ReadUInt64BigEndian(data), MediaNow);
    }
    /// <summary>
    /// Frames are dropped until the send peer is connected and after disposal. Index 0 targets the
    /// clamped share bitrate and every other index a fixed 2500 kbps. The retransmit interval
    /// follows the ICE measurement, defaulting to 100 ms and clamped to 60–500: a 30 ms measurement
    /// gives 60, and an 800 ms one gives 500.
    /// </summary>
    private void SendVideoFrame(int index, uint duration, byte[] frame, int width = 0, int height = 0)
    {
        if (!_disposed && _sender is { connectionState: RTCPeerConnectionState.connected })
        {
            var sender = _videoSenders.GetOrAdd(index, i =>
            {
                var instance = _createVideoSender?.Invoke(_sender.VideoStreamList[i])
                    ?? new RtpVideoSender(_sender.VideoStreamList[i], scheduler: _mediaScheduler);
                // Index 0 forwards keyframe requests to the share capture and other indexes to the
                // camera. The target is read at request time, so a replaced capture receives them.
                instance.KeyframeRequested += () =>
                {
                    if (i == 0) _capture?.RequestKeyframe();
                    else _camera?.RequestKeyframe();
                };
                return instance;
            });
            sender.TargetKbps = index == 0 ? ShareEncodingProfile.ClampBitrate(CurrentShareBitrateKbps) : 2500;
            sender.RetransmitIntervalMs = (int)Math.Clamp(
                _iceMeasurement?.Milliseconds ?? 100d,
                60d,
                500d);
            sender.Send(duration, frame, width, height);
        }
    }
    public int ChannelId { get; private set; }
    public bool IsSharing => _capture is not null || IsEnhancedSharing;
    public bool IsCameraOn => _camera is not null;
public bool IsSharingAudio => _hasApplicationProducer || _enhancedPublisher?.HasAudio == true;
    public bool Muted => _muted;
    public bool Deafened => _deafened;
    public void SetPushToTalk(bool held)
    {
        if (_audio is not null) _audio.PushToTalkHeld = held;
    }
    public event Action<string>? Status;
    public event Action<int, string, bool>? ProducerChanged;
    public event Action<int, string, VideoFrame>? VideoFrame;
    public event Action<int, string, byte[]>? AudioPacketReceived;
    public event Action<string>? Error;
    public event Action<float>? MicrophoneLevel;
    public float RemoteLevel(int userId) =>
        _audio?.Level(userId + ":audio") ?? 0f;
    public event Action<bool>? SharingChanged;
    public event Action<bool>? ApplicationSharingChanged;
    public event Action? Ended;
    public event Action? ReconnectRequested;
public event Action? TakenOver;
    /// <summary>
    /// Requires the node to be ready and the send peer connected. A receive peer, when present,
    /// must still be new, connecting or connected.
    /// </summary>
    public bool IsConnected => _nodeReady && !_disposed && _sender?.connectionState == RTCPeerConnectionState.connected &&
        (_receiver is null || _receiver.connectionState is RTCPeerConnectionState.@new or RTCPeerConnectionState.connecting or RTCPeerConnectionState.connected);
    public RTCIceConnectionState? SendIceState => _sender?.iceConnectionState;
    public RTCPeerConnectionState? SendConnectionState => _sender?.connectionState;
    public CaptureStatistics? CaptureStatistics => _capture?.Statistics;
    public VideoStreamCounters? ShareVideoCounters
    {
        get
        {
            // Returns null without a share; otherwise combines the share sender's payload bytes (0
            // before any sender exists) with the capture's output size.
            if (_capture is not { } capture) return null;
            return new VideoStreamCounters(ShareSendStatistics?.PayloadBytes ?? 0, capture.OutputWidth, capture.OutputHeight);
        }
    }
    public RTCPeerConnectionState? ReceiveConnectionState => _receiver?.connectionState;
    /// <summary>
    /// Finds the active entry for the user and kind, then reads its first encoding's SSRC, using 0
    /// if it is absent. Loss comes only from a receive report for that SSRC newer than 15 seconds;
    /// older or missing reports leave LossPercent null.
    /// </summary>
    public VideoStreamCounters? GetVideoReceiveCounters(int userId, string kind = "screen")
    {
        var entry = _byIndex.Values.FirstOrDefault(e => e.Active && e.RemoteId == userId && e.Kind == kind);
        if (entry is null) return null;
        var ssrc = entry.Parameters["encodings"]?[0]?["ssrc"]?.GetValue<uint>() ?? 0;
        var loss = _reports.TryGetValue((false, ssrc), out var report)
            && Stopwatch.GetElapsedTime(report.At).TotalSeconds < 15 ? report.Loss : (double?)null;
        return new VideoStreamCounters(Interlocked.Read(ref entry.PayloadBytes), entry.Width, entry.Height)
        {
            LossPercent = loss,
            ConsumerId = entry.ConsumerId
        };
    }
    public VideoSendStatistics? ShareSendStatistics =>
        _videoSenders.TryGetValue(0, out var sender) ? sender.Statistics : null;
    public string RemoteScreenProducerId(int userId)
    {
        foreach (var (_, entry) in _byIndex)
            if (entry.Active && entry.RemoteId == userId && entry.Kind == "screen") return entry.ProducerId;
        return "";
    }
    public string VideoReceiveDiagnostics => string.Join("; ",
        _byIndex.Values.Where(e => e.Active && e.Kind == "screen")
            .Select(e => $"remote={e.RemoteId}, kind={e.Kind}, {e.Recovery?.Diagnostics}; {e.Decoder?.Diagnostics}"));
    public string SharedAudioDiagnostics => _audio?.SharedDiagnostics ?? "no-audio-output";
    public string SharedSyncDiagnostics => string.Join("; ",
        _sharedClocks.Select(p => $"{p.Key}: aligned={p.Value.AlignedPackets}, video={p.Value.VideoSamples}, audio={p.Value.AudioSamples}"));
    /// <summary>
    /// Tears down any previous session first and clears _disposed so the instance can be reused.
    /// voice.join registers the channel with the initial mute state, then the audio devices start
    /// and the send peer is negotiated; a send connection that fails or does not connect within 20
    /// seconds surfaces here. Once connected, the producer reconciliation, health, screen-reception
    /// and keyframe loops start and the microphone is published.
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
        var response = await JoinAsync(channelId, forceTokyo);
        _nodeReady = true;
        _capabilities = response?["capabilities"];
        _audio = new NativeAudio();
        _audio.MicrophonePacket += OnAudioPacket;
        _audio.ApplicationPacket += OnLoopbackPacket;
        _audio.PlaybackSamples += OnAudioCaptured;
        _audio.MicrophoneSamples += OnLoopbackCaptured;
        _audio.ApplicationSamples += OnApplicationAudioCaptured;
        _audio.DeviceError += OnError;
        _audio.MicrophoneLevel += OnMicrophoneLevel;
        _audio.ApplicationStopped += OnVoiceProtocolStopped;
        _audio.Muted = _muted;
        _audio.Deafened = _deafened;
        _audio.Start(_settings, useAudioDevices);
        _reports.Clear();
        _senderReports.Clear();
        _connectionClock.Restart();
        await ConnectSenderAsync(cancellationToken);
        _audioReconciliation = RunReconciliationTicksAsync(ReconcileAudioAvailabilityAsync,
            ex => AppLog.Write("audio-reconciliation", ex.GetType().Name), TimeSpan.FromSeconds(2), _stop.Token);
        _ = HealthLoopAsync();
        _ = ScreenReceivePolicyLoopAsync();
        _keyframes = RequestKeyframesAsync();
        await PublishMicrophoneAsync();
    }
    /// <summary>
    /// Returns a task that completes on the first connected state and faults with an IOException on
    /// closed or failed. A close or failure after a successful connection also requests a
    /// reconnect. After disposal, state changes are only logged.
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
                var wasConnected = ready.Task.IsCompletedSuccessfully;
                ready.TrySetException(new IOException(label + Localization.T("连接失败，请检查网络或 UDP 防火墙。")));
                if (wasConnected) RequestReconnect(null);
            }
            if (state == RTCPeerConnectionState.disconnected)
                Status?.Invoke(label + Localization.T("连接中断，正在检查网络…"));
        };
        return ready.Task;
    }
    /// <summary>
    /// Runs once per session. The flag is set only after the produce call succeeds, so a failed
    /// call can be retried.
    /// </summary>
    public async Task PublishMicrophoneAsync()
    {
        if (_hasMicProducer) return;
        await ProduceAsync("audio", 0, MediasoupSdp.OpusCodec);
        _hasMicProducer = true;
    }
    /// <summary>
    /// Microphone packets pass only when neither muted nor deafened, and application packets only
    /// while an application producer exists. Both also need a send path that can carry audio. Each
    /// packet takes the index's current timestamp, which then advances by 960 and wraps modulo
    /// 2^32: a start of 1000 gives 1000, 1960, 2920. The first accepted packet registers DrainAudio
    /// with the shared scheduler, and that registration is kept for later packets.
    /// </summary>
    public void SendAudio(byte[] packet, bool application = false)
    {
        lock (_audioSendGate)
        {
            if (_disposed) return;
            if (!(application ? _hasApplicationProducer : !_muted && !_deafened) || !CanSendAudio) return;
            var index = application ? 1 : 0;
            var captureTime = _audioSampleClocks[index].NextBlockStart(960u, 48000, CaptureTimeExtension.SampleTime);
            _audioQueues[index].Push(new AudioSendQueue.Packet(packet, _audioTimestamps[index], captureTime, VideoPacingTimer.Now));
            _audioTimestamps[index] += 960u;
            _audioSchedule ??= _mediaScheduler.Register(DrainAudio, true);
        }
    }
    /// <summary>
    /// The transport id is null when no send transport was negotiated. RTP parameters are built
    /// from the last send offer at the given media index, so the send peer must exist first.
    /// </summary>
    private Task<JsonNode?> ProduceAsync(string kind, int mediaIndex, JsonObject codec) =>
        _server.MutateAsync("voice.produce", new
        {
            transportId = _sendTransport is null ? null : Json.Str(_sendTransport["id"], ""),
            kind,
            rtpParameters = MediasoupSdp.Rtp(_sendOffer, mediaIndex, codec)
        });
    /// <summary>
    /// The local mute flags change at once; the returned task covers synchronizing them with the
    /// server.
    /// </summary>
    public Task SetMuteAsync(bool muted, bool deafened)
    {
        SetLocalMute(muted, deafened);
        return SynchronizeMuteAsync();
    }
    /// <summary>
    /// Audio can go out while the send peer is connected or merely disconnected, but not failed or
    /// closed, and only once its secure context is ready.
    /// </summary>
    private bool CanSendAudio =>
        _sender is { connectionState: RTCPeerConnectionState.disconnected or RTCPeerConnectionState.connected } sender
        && sender.IsSecureContextReady();
}
