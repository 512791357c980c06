/*
 * Sends queued microphone and application audio over the send transport and keeps local mute and
 * deafen state in step with the server. Screen shares run either through a media-server producer
 * or through an enhanced route, and remote media is tracked as receive entries that a periodic
 * loop checks for keyframe needs. Audio queues, mute flags and the application-producer flag are
 * guarded by _audioSendGate. _shareGate serialises share start and stop, _viewingGate serialises
 * shared-audio listening, and _recordingGate guards the single local recording. DisposeMediaAsync
 * stops recording and cancels _stop before it releases capture, audio, transports and receive
 * entries.
 */
using System.Linq;
using System.Text.Json.Nodes;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;

namespace Cydario.Core.Media;

public sealed partial class VoiceSession : IAsyncDisposable {
    /// <summary>
    /// Pops at most one due item per stream per call, with index 0 for the microphone and index 1
    /// for application audio, and sends it as raw RTP. If the session is disposed or sending is
    /// impossible, both queues are emptied so that stale audio is never sent later. Every 2000 ms
    /// it logs the window's per-stream send counts and queue state, then resets the counts.
    /// </summary>
    private void DrainAudio() {
        lock (_audioSendGate) {
            if (_disposed || !CanSendAudio) {
                foreach (var queue in _audioQueues)
                    queue.Clear();
                return;
            }
            for (var i = 0; i < 2; i++) {
                // The microphone is dropped while muted or deafened, and application audio is
                // dropped while no application producer exists. The queue is cleared rather than
                // skipped, so nothing queued during that time goes out afterwards.
                if (i == 0 ? _muted || _deafened : !_hasApplicationProducer) {
                    _audioQueues[i].Clear();
                    continue;
                }
                // Pop is given the pacing clock's current time. A null result means nothing is due
                // yet for this stream.
                if (_audioQueues[i].Pop(VideoPacingTimer.Now) is not { } item)
                    continue;
                // Stream index must match queue index, so the sender's audio stream list has to
                // hold the microphone at 0 and application audio at 1.
                var stream = _sender!.AudioStreamList[i];
                stream.LocalTrack.HeaderExtensions.Values
                    .FirstOrDefault(e => e.Uri == "http://www.webrtc.org/experiments/rtp-hdrext/abs-capture-time")?.Set(item.CaptureTime);
                // The marker bit is 0, the payload type comes from the negotiated sending format,
                // and the sequence number comes from the track's own counter.
                stream.SendRtpRaw(item.Payload, item.Timestamp, 0,
                    stream.GetSendingFormat().ID, stream.LocalTrack.GetNextSeqNum());
                // The window counter is cleared after each log line, while the running total is
                // never reset here.
                _audioHealthPackets[i]++;
                Interlocked.Increment(ref _audioSentTotals[i]);
            }
            if (Environment.TickCount64 - _audioHealthAt >= 2000) {
                _audioHealthAt = Environment.TickCount64;
                AppLog.Write("audio-send-health",
                    $"own={_ownId}, micRtpCalls={_audioHealthPackets[0]}, applicationRtpCalls={_audioHealthPackets[1]}, "
                    + $"micQueue={_audioQueues[0].Count}, applicationQueue={_audioQueues[1].Count}, "
                    + $"micExpired={_audioQueues[0].Expired}, applicationExpired={_audioQueues[1].Expired}, "
                    + $"muted={_muted}, deafened={_deafened}, applicationProducer={_hasApplicationProducer}");
                Array.Clear(_audioHealthPackets);
            }
        }
    }
    /// <summary>
    /// Both flags change under the send lock, so DrainAudio never sees a half-updated pair, and the
    /// microphone queue is emptied as soon as mute or deafen turns on. Deafen is also passed to
    /// every enhanced watch, and the level is reported as 0. The server is not told here;
    /// SynchronizeMuteAsync does that.
    /// </summary>
    private void SetLocalMute(bool muted, bool deafened) {
        lock (_audioSendGate) {
            _muted = muted;
            _deafened = deafened;
            if (muted || deafened)
                _audioQueues[0].Clear();
            if (_audio != null) {
                _audio.Muted = muted;
                _audio.Deafened = deafened;
            }
        }
        foreach (var watch in _enhancedWatching.Values)
            watch.Item2.SetDeafened(deafened);
        if (muted || deafened)
            MicrophoneLevel?.Invoke(0);
    }
    /// <summary>
    /// Server updates go one at a time through _muteUpdateGate and are skipped when disposed or not
    /// joined. Deafened implies muted: with _muted false and _deafened true, the server receives
    /// micMuted true and soundMuted true.
    /// </summary>
    private async Task SynchronizeMuteAsync() {
        await _muteUpdateGate.WaitAsync();
        try {
            if (_disposed || !_joined) {
                return;
            }
            bool muted, deafened;
            lock (_audioSendGate) {
                muted = _muted || _deafened;
                deafened = _deafened;
            }
            await _server.MutateAsync("voice.updateState", new { micMuted = muted, soundMuted = deafened }, _stop.Token);
        } finally {
            _muteUpdateGate.Release();
        }
    }
    /* Video */
    public async Task StartShareAsync(CaptureSource source, bool testPattern = false) {
        // Only one start or stop runs at a time. Any existing share is torn down first, and a
        // screen producer exists before capture begins.
        await _shareGate.WaitAsync(_stop.Token);
        try {
            await StopShareCoreAsync();
            await ProduceAsync("screen", 2, MediasoupSdp.H264Codec);
            var capture = CreateShareCapture();
            _capture = capture;
            // The share lifetime is linked to _stop, so leaving the session also cancels capture
            // and adaptation work that uses this token.
            var oldLifetime = _shareLifetime;
            _shareLifetime = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
            oldLifetime?.Dispose();
            _shareBitrate = new(_settings.ShareBitrateKbps);
            // With adaptive bitrate the controller starts probing from the configured rate, and
            // the first capture profile uses whatever CurrentKbps reports after that.
            if (_settings.AdaptiveShareBitrate)
                _shareBitrate.BeginProbe(Environment.TickCount64);
            _actualShareBitrate = _shareBitrate.CurrentKbps;
            var profile = CaptureSettings(_actualShareBitrate);
            await capture.StartAsync(source, profile, testPattern,
                null, _shareLifetime.Token);
            CurrentShareHeight = profile.ShareHeight;
            CurrentShareFps = profile.ShareFps;
            await _server.MutateAsync("voice.updateState", new { sharingScreen = true });
            SharingChanged?.Invoke(true);
            // Adaptation is started without being awaited and receives the share lifetime token.
            _ = HealthMonitorAsync(source, testPattern, _shareBitrate, _shareLifetime.Token);
        } catch {
            await StopShareCoreAsync();
            throw;
        } finally {
            _shareGate.Release();
        }
    }
    public async Task StopShareAsync() {
        // Cancelling before waiting on _shareGate lets a start that is still awaiting capture on
        // this token observe cancellation, instead of this call simply queueing behind it.
        _shareLifetime?.Cancel();
        await _shareGate.WaitAsync();
        try {
            await StopShareCoreAsync();
        } finally {
            _shareGate.Release();
        }
    }
    private async Task StopShareCoreAsync() {
        // Ends a recording of the own screen and any enhanced share first, then clears the local
        // capture, viewer and sender state. When no capture existed it returns early, so an
        // enhanced-only share relies on StopEnhancedShareAsync for its server update.
        await StopScreenRecordingAsync(_ownId);
        await StopEnhancedShareAsync();
        _shareLifetime?.Cancel();
        var capture = _capture;
        _capture = null;
        // A zero timestamp makes ScreenViewersAvailable false until a new viewer list arrives.
        Interlocked.Exchange(ref _viewersAt, 0);
        _screenViewers = [];
        if (_videoSenders.TryRemove(0, out var screenSender))
            screenSender.Dispose();
        if (capture == null)
            return;
        await SetLocalPreviewAsync(false);
        await capture.DisposeAsync();
        SharingChanged?.Invoke(false);
        // The server-side producer close sits in finally, so it still runs if stopping application
        // audio throws. It is skipped when disconnected or not joined.
        try {
            await StopApplicationAsync();
        } finally {
            if (_server.Connected && _joined) {
                await _server.MutateAsync("voice.closeProducer", new { kind = "screen" });
                await _server.MutateAsync("voice.updateState", new { sharingScreen = false });
            }
        }
    }
    public async Task StopApplicationAsync() {
        // Flag, sample clock and queue are reset under the send lock, so DrainAudio stops sending
        // stream 1 immediately. The server close is sent only if a producer had existed.
        var publisher = _enhancedPublisher;
        if (publisher != null)
            await publisher.StopAudioAsync();
        bool hadProducer;
        lock (_audioSendGate) {
            hadProducer = _hasApplicationProducer;
            _hasApplicationProducer = false;
            _audioSampleClocks[1] = new();
            _audioQueues[1].Clear();
        }
        if (_audio != null)
            await _audio.StopApplicationAsync();
        ApplicationSharingChanged?.Invoke(false);
        if (hadProducer && _server.Connected && _joined)
            await _server.MutateAsync("voice.closeProducer", new { kind = "screen_audio" });
    }
    /* Consume remote media */
    public Task RemoveConsumerAsync(int remoteId, string kind,
        bool closeRemote = false) =>
        RemoveConsumerAsync(remoteId, kind, closeRemote, "");
    /// <summary>
    /// Deactivates the entry for the member and kind and unmaps its sources, then releases its
    /// recovery and decoder; with closeRemote the server closes the consumer too.
    /// </summary>
    private async Task RemoveConsumerAsync(int remoteId, string kind, bool closeRemote, string reason) {
        await _receiveGate.WaitAsync(_stop.Token);
        try {
            var entry = _entries.FirstOrDefault(e => e.RemoteId == remoteId && e.Kind == kind);
            if (entry is null)
                return;
            // Deactivating under the audio lock stops the mixer from using this entry while its
            // sources are removed.
            lock (_audioReceiveGate) {
                entry.Active = false;
                RemoveSources(entry);
                _audio?.Remove(entry.Key);
            }
            if (kind == "screen")
                SharedClock(entry).Reset();
            if (kind == "screen_audio")
                SharedClock(entry).ClearAudio();
            entry.Recovery?.Dispose();
            entry.Recovery = null;
            if (closeRemote && _server.Connected) {
                // A failed remote close is only logged, so local teardown still finishes.
                try { await _server.MutateAsync("voice.closeConsumer", new { remoteId, kind, consumerId = entry.ConsumerId }, _stop.Token); }
                catch (Exception ex) { AppLog.Write("close-consumer", ex.Message); }
            }
            // The decoder is disposed last, after the entry is inactive and its sources are gone.
            if (entry.Decoder is not null) {
                await entry.Decoder.DisposeAsync();
                entry.Decoder = null;
            }
        } finally {
            _receiveGate.Release();
        }
    }
    /// <summary>
    /// A mapping is removed only while it still points at this entry. Another entry that has taken
    /// over the same SSRC keeps its mapping.
    /// </summary>
    private void RemoveSources(ReceiveEntry entry) {
        foreach (var source in entry.Sources)
            if (_bySsrc.TryGetValue(source, out var owner) && ReferenceEquals(owner, entry))
                _bySsrc.Remove(source);
    }
    /// <summary>
    /// Volumes are keyed as "remoteId:kind", for example "7:screen_audio".
    /// </summary>
    public void SetRemoteVolume(int remoteId, string kind, float volume) =>
        _audio?.SetVolume($"{remoteId}:{kind}", volume);
    /* Keyframe requests */
    private void RequestKeyframe(ReceiveEntry entry) {
        // Sends a PLI to the remote SSRC taken from the first encoding in the entry's parameters.
        // Requests for one entry are spaced at least 400 ms apart: with the last request at
        // 10_000, a call at 10_300 returns and a call at 10_400 sends. Nothing is sent without a
        // connected receiver.
        var receiver = _receiver;
        if (receiver == null
            || receiver.connectionState != RTCPeerConnectionState.connected
            || Environment.TickCount64 - entry.LastKeyframeRequest < 400)
            return;
        entry.LastKeyframeRequest = Environment.TickCount64;
        var stream = receiver.VideoStreamList[entry.Index];
        var ssrc = Json.Long(entry.Parameters["encodings"]?[0]?["ssrc"]);
        stream.SendRtcpFeedback(new(stream.LocalTrack.Ssrc, (uint)ssrc,
            PSFBFeedbackTypesEnum.PLI));
    }
    /// <summary>
    /// Every 500 ms, checks active screen and video entries whose decoder reports it needs a
    /// refresh. The loop ends when _stop is cancelled, and that cancellation is swallowed.
    /// </summary>
    private async Task RequestKeyframesAsync() {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(500));
        try {
            while (await timer.WaitForNextTickAsync(_stop.Token))
                foreach (var entry in _byIndex.Values)
                    if (entry.Active && entry.Kind is "screen" or "video"
                        && entry.Decoder?.NeedsRefresh == true)
                        RequestKeyframe(entry);
        } catch (OperationCanceledException) { }
    }
    /// <summary>
    /// Runs the action in the background unless the session is disposed. Cancellation is ignored,
    /// and any other exception is logged and raised through Error.
    /// </summary>
    private void Run(Func<Task> action) => _ = Task.Run(async () => {
        try { if (!_disposed) await action(); }
        catch (OperationCanceledException) { }
        catch (Exception e) { AppLog.Write("voice", e.Message); Error?.Invoke(e.Message); }
    });
    /// <summary>
    /// The disposal check happens when the queued action runs, not when it is enqueued.
    /// </summary>
    private void QueueProducerEvent(Func<Task> action) =>
        _producerEvents.Enqueue(async () => {
            if (!_disposed)
                await action();
        });
    /// <summary>
    /// Each step carries a label for AudioCleanup. Capture is released under _shareGate so it
    /// cannot interleave with a share start or stop.
    /// </summary>
    private async Task DisposeMediaAsync() {
        await AudioCleanup.RunAsync("local recording", StopRecordingAsync);
        AudioCleanup.Run("cancel voice", _stop.Cancel);
        await StopEnhancedShareAsync();
        foreach (var userId in _enhancedWatching.Keys)
            await StopEnhancedWatchingAsync(userId);
        await _shareGate.WaitAsync();
        try {
            var capture = _capture;
            _capture = null;
            if (capture != null)
                await AudioCleanup.RunAsync("screen capture", () => capture.DisposeAsync().AsTask());
        } finally {
            _shareGate.Release();
        }
        var camera = _camera;
        _camera = null;
        if (camera != null)
            await AudioCleanup.RunAsync("camera", () => camera.DisposeAsync().AsTask());
        await AudioCleanup.RunAsync("local preview", () => SetLocalPreviewAsync(false));
        var audio = _audio;
        _audio = null;
        if (audio != null)
            await AudioCleanup.RunAsync("voice audio", () => audio.DisposeAsync().AsTask());
        if (_keyframes != null)
            await AudioCleanup.RunAsync("keyframes", () => _keyframes);
        foreach (var sender in _videoSenders.Values)
            AudioCleanup.Run("video sender", sender.Dispose);
        _videoSenders.Clear();
        AudioCleanup.Run("audio schedule", () => { _audioSchedule?.Dispose(); });
        AudioCleanup.Run("media scheduler", _mediaScheduler.Dispose);
        AudioCleanup.Run("send transport", () => { _sender?.Close("left"); });
        AudioCleanup.Run("receive transport", () => { _receiver?.Close("left"); });
        // Receive entries and their lookups are cleared under _receiveGate, and the SSRC map is
        // additionally cleared under _audioReceiveGate.
        await _receiveGate.WaitAsync();
        try {
            foreach (var entry in _entries) {
                AudioCleanup.Run("video recovery", () => { entry.Recovery?.Dispose(); });
                if (entry.Decoder != null)
                    await AudioCleanup.RunAsync("video decoder", () => entry.Decoder.DisposeAsync().AsTask());
            }
            _entries.Clear();
            _byIndex.Clear();
            lock (_audioReceiveGate)
                _bySsrc.Clear();
            _sharedClocks.Clear();
        } finally {
            _receiveGate.Release();
        }
        // Unsubscribe failures are logged one id at a time, so the remaining subscriptions are
        // still attempted.
        foreach (var id in _subscriptions) {
            try {
                await _server.UnsubscribeAsync(id);
            } catch (Exception unsubscribe) {
                AppLog.Write("voice-unsubscribe", unsubscribe.Message);
            }
        }
    }
    /* Enhanced WAN transport */
    public bool IsEnhancedSharing => _enhancedPublisher != null;
    /// <summary>
    /// Returns null without querying the server when the enhanced route setting is off.
    /// </summary>
    public Task<JsonNode?> EnhancedAccessAsync() =>
        !Settings.EnhancedMediaRouteEnabled
            ? Task.FromResult<JsonNode?>(null)
            : _server.QueryAsync("media.status");
    /// <summary>
    /// Uses the same gate and teardown as StartShareAsync, then asks the server to begin a session
    /// with the configured height, fps and bitrate. The returned ticket is used to join and
    /// publish.
    /// </summary>
    public async Task StartEnhancedShareAsync(CaptureSource source, bool sound) {
        if (!Settings.EnhancedMediaRouteEnabled)
            throw new NotSupportedException("The TRTC preview is shelved.");
        await _shareGate.WaitAsync(_stop.Token);
        try {
            await StopShareCoreAsync();
            var begin = await _server.MutateAsync("media.begin", new {
                height = _settings.ShareHeight, fps = _settings.ShareFps,
                kbps = _settings.ShareBitrateKbps
            }, _stop.Token);
            _enhancedPublishId = Json.Str(begin["id"]);
            var media = new TrtcShare();
            _enhancedPublisher = media;
            // Both handlers check that this publisher is still current, so events from a replaced
            // or stopped publisher are ignored.
            media.Frame += frame => {
                if (ReferenceEquals(_enhancedPublisher, media))
                    VideoFrame?.Invoke(_ownId, "screen", frame);
            };
            media.Failed += message => {
                if (!ReferenceEquals(_enhancedPublisher, media))
                    return;
                Error?.Invoke(message);
                // The handler cannot await, so the stop goes through Run on a background task.
                Run(StopShareAsync);
            };
            await media.JoinAsync(begin["ticket"]!, _stop.Token);
            await media.PublishAsync(source, _settings.ShareHeight, _settings.ShareFps,
                _settings.ShareBitrateKbps, sound, _stop.Token);
            CurrentShareHeight = _settings.ShareHeight;
            CurrentShareFps = _settings.ShareFps;
            await _server.MutateAsync("voice.updateState", new { sharingScreen = true }, _stop.Token);
            SharingChanged?.Invoke(true);
            Status?.Invoke(Localization.T("增强线路已连接"));
        } catch {
            await StopEnhancedShareAsync();
            throw;
        } finally {
            _shareGate.Release();
        }
    }
    /// <summary>
    /// Interlocked.Exchange takes ownership of the publisher and id, so among concurrent callers
    /// only one disposes and sends leave. Leave is attempted even if disposal throws, and its
    /// errors are logged. SharingChanged fires only when a publisher existed.
    /// </summary>
    private async Task StopEnhancedShareAsync() {
        var media = Interlocked.Exchange(ref _enhancedPublisher, null);
        var id = Interlocked.Exchange(ref _enhancedPublishId, null);
        try {
            if (media != null)
                await media.DisposeAsync();
        } finally {
            if (id != null && _server.Connected) {
                try {
                    await _server.MutateAsync("media.leave", new { id });
                    await _server.MutateAsync("voice.updateState", new { sharingScreen = false });
                } catch (Exception cleanup) {
                    AppLog.Write("enhanced-close", cleanup.Message);
                }
            }
            if (media != null)
                SharingChanged?.Invoke(false);
        }
    }
    /// <summary>
    /// Replaces any existing watch for this member. The watch is registered before joining, so a
    /// failed join can still be cleaned up by StopEnhancedWatchingAsync. The deafen state is passed
    /// at start, and SetLocalMute updates it afterwards.
    /// </summary>
    private async Task WatchEnhancedAsync(int remoteId, JsonNode stream) {
        if (!Settings.EnhancedMediaRouteEnabled)
            throw new NotSupportedException("The TRTC preview is shelved.");
        await StopEnhancedWatchingAsync(remoteId);
        var result = await _server.MutateAsync("media.watch", new {
            id = Json.Str(stream["id"])
        }, _stop.Token);
        var id = Json.Str(result["id"]);
        var media = new TrtcShare();
        _enhancedWatching[remoteId] = (id, media);
        media.Frame += frame => VideoFrame?.Invoke(
            remoteId, "screen", frame);
        media.Failed += message => Run(async () => {
            Error?.Invoke(message);
            await StopEnhancedWatchingAsync(remoteId);
        });
        try {
            await media.JoinAsync(result["ticket"]!, _stop.Token);
            media.Watch(Json.Str(result["publisherId"]), _deafened, _settings.OutputDevice);
        } catch {
            await StopEnhancedWatchingAsync(remoteId);
            throw;
        }
    }
    private async Task StopEnhancedWatchingAsync(int id) {
        // TryRemove ensures only one caller disposes a given watch and sends its leave.
        if (!_enhancedWatching.TryRemove(id, out var watch)) return;
        try {
            await watch.Item2.DisposeAsync();
        } finally {
            if (_server.Connected) {
                try {
                    await _server.MutateAsync("media.leave", new { id = watch.Item1 });
                } catch (Exception cleanup) {
                    AppLog.Write("enhanced-unwatch", cleanup.Message);
                }
            }
        }
    }
    /// <summary>
    /// True only when not disposed, shared audio is wanted for the member, and an active
    /// screen_audio entry from them exists.
    /// </summary>
    public bool IsListeningToSharedAudio(int remoteId) =>
        !_disposed && ShouldReceiveSharedAudio(remoteId)
        && _byIndex.Values.Any(entry => entry.Active
            && entry.RemoteId == remoteId && entry.Kind == "screen_audio");
    /// <summary>
    /// When the member's screen is listed as available, it must be watched before its sound can be
    /// heard. _mutedSharedAudio is used as a set and its value is ignored. If consuming fails or no
    /// active entry results, the member is marked muted again. Stopping marks the member muted
    /// before closing the consumer on both sides.
    /// </summary>
    public async Task SetSharedAudioListeningAsync(int remoteId, bool listen) {
        if (remoteId <= 0 || remoteId == _ownId)
            throw new ArgumentOutOfRangeException(nameof(remoteId));
        await _viewingGate.WaitAsync(_stop.Token);
        try {
            if (listen) {
                if (_availableScreens.ContainsKey(remoteId)
                    && !_watchedScreens.ContainsKey(remoteId))
                    throw new InvalidOperationException("Watch this member's screen first.");
                _mutedSharedAudio.TryRemove(remoteId, out _);
                try {
                    await AddReceiveAsync(remoteId, "screen_audio");
                    if (!IsListeningToSharedAudio(remoteId))
                        throw new IOException(Localization.T("共享声音暂不可用，请重试。"));
                } catch {
                    _mutedSharedAudio[remoteId] = 0;
                    throw;
                }
            } else {
                _mutedSharedAudio[remoteId] = 0;
                await RemoveConsumerAsync(remoteId, "screen_audio", true);
            }
        } finally {
            _viewingGate.Release();
        }
    }
    public string? MediaNodeId { get; private set; }
    /// <summary>
    /// A null or unknown id maps to the default label.
    /// </summary>
    public string MediaNodeName => MediaNodeId switch {
        "tokyo" => Localization.T("东京服务器"),
        "shanghai" => Localization.T("上海服务器"),
        "silicon-valley" => Localization.T("硅谷服务器"),
        _ => Localization.T("默认服务器")
    };
    /// <summary>
    /// Only these two ids count as remote nodes, and fallback is offered only for them.
    /// </summary>
    private bool IsRemoteMediaNode => MediaNodeId is "shanghai" or "silicon-valley";
    public bool UsedNodeFallback { get; private set; }
    public event Action? NodeFallbackRequested;
    public string? RecoveryReason { get; private set; }
    /// <summary>
    /// The exchange lets only the first request through, and clearing _nodeReady also blocks later
    /// ones until the node is ready again.
    /// </summary>
    private void RequestReconnect(string? reason = null) {
        if (_disposed || !_nodeReady || Interlocked.Exchange(ref _reconnectRequested, 1) != 0)
            return;
        _nodeReady = false;
        RecoveryReason = reason;
        Status?.Invoke(reason ?? Localization.T("正在恢复语音连接…"));
        ReconnectRequested?.Invoke();
    }
    private void RequestNodeFallback() {
        if (!_disposed && _nodeReady && IsRemoteMediaNode
            && Interlocked.Exchange(ref _nodeFallbackRequested, 1) == 0)
            NodeFallbackRequested?.Invoke();
    }
    /// <summary>
    /// A viewer list older than 12 s is treated as unknown. For example, a list stamped at 50_000
    /// is returned up to 61_999.
    /// </summary>
    public IReadOnlyList<int>? GetScreenViewers(int remoteId) =>
        _remoteViewers.TryGetValue(remoteId, out var value)
        && Environment.TickCount64 - value.Item2 < 12_000
            ? value.Item1
            : null;
    public bool ScreenViewersAvailable => IsSharing
        && Interlocked.Read(ref _viewersAt) > 0
        && Environment.TickCount64 - Interlocked.Read(ref _viewersAt) < 12_000;
    public IReadOnlyList<int> ScreenViewers =>
        ScreenViewersAvailable ? _screenViewers : [];
    /* Local media recording */
    /// <summary>
    /// A frame raised for the own id while no own share runs: a preview, not a shared screen.
    /// </summary>
    private bool IsLocalPreview(int id, string kind) => id == _ownId && kind == "screen" && !IsSharing;
    public LocalMediaRecording? Recording => Volatile.Read(ref _recording);
    public event Action<RecordingResult>? RecordingFinished;
    public async Task StartRecordingAsync(int? screenUserId = null) {
        // Requires a joined session and no recording in progress. For a screen recording it waits
        // up to 5 s for a real frame from that member, excluding local preview, and the handler is
        // always removed afterwards.
        await _recordingGate.WaitAsync();
        try {
            if (_disposed || !IsConnected)
                throw new InvalidOperationException(
                    Localization.T("请先加入语音房间。"));
            if (Recording != null)
                throw new InvalidOperationException(
                    Localization.T("请先停止当前录制。"));
            VideoFrame? first = null;
            if (screenUserId is { } target) {
                var available = target == _ownId
                    ? IsSharing : _watchedScreens.ContainsKey(target);
                if (!available)
                    throw new InvalidOperationException(
                        Localization.T("请先打开要录制的屏幕共享。"));
                var received = new TaskCompletionSource<VideoFrame>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                void CaptureFirstFrame(int id, string kind, VideoFrame frame) {
                    if (!IsLocalPreview(id, kind) && id == target && kind == "screen")
                        received.TrySetResult(frame);
                }
                VideoFrame += CaptureFirstFrame;
                try {
                    first = await received.Task.WaitAsync(
                        TimeSpan.FromSeconds(5), _stop.Token);
                } catch (TimeoutException) {
                    throw new IOException(Localization.T("尚未收到共享画面，请画面恢复后重试录制。"));
                } finally {
                    VideoFrame -= CaptureFirstFrame;
                }
            }
            if (_disposed)
                throw new InvalidOperationException(
                    Localization.T("你已离开语音房间。"));
            // Built on the thread pool.
            var recording = await Task.Run(() => new LocalMediaRecording(
                _settings.GetRecordingDirectory(), screenUserId, first));
            Volatile.Write(ref _recording, recording);
            // From here RecordVideo feeds frames, and ObserveRecordingAsync clears state when the
            // recording completes.
            VideoFrame += RecordVideo;
            _ = ObserveRecordingAsync(recording);
        } finally {
            _recordingGate.Release();
        }
    }
    /// <summary>
    /// Forwards only screen frames from the member being recorded.
    /// </summary>
    private void RecordVideo(int id, string kind, VideoFrame frame) {
        var recording = Recording;
        if (recording != null && kind == "screen"
            && recording.ScreenUserId == id)
            recording.AddVideo(frame);
    }
    /// <summary>
    /// A failed Completion becomes a result carrying the path and the error message. State is
    /// cleared only if this recording is still current, so a later recording is not undone. The
    /// event is raised after the gate is released.
    /// </summary>
    private async Task ObserveRecordingAsync(LocalMediaRecording recording) {
        RecordingResult result;
        try {
            result = await recording.Completion;
        } catch (Exception e) {
            result = new(recording.Path, e.Message);
        }
        await _recordingGate.WaitAsync();
        try {
            if (ReferenceEquals(Recording, recording)) {
                VideoFrame -= RecordVideo;
                Volatile.Write(ref _recording, null);
            }
        } finally {
            _recordingGate.Release();
        }
        RecordingFinished?.Invoke(result);
    }
    public Task StopRecordingAsync() => StopRecordingCoreAsync(null);
    /// <summary>
    /// With a member id, only a recording of that member's screen is stopped. StopShareCoreAsync
    /// passes _ownId, so ending the own share stops only a recording of the own screen.
    /// </summary>
    private async Task StopRecordingCoreAsync(int? onlyScreenUserId) {
        await _recordingGate.WaitAsync();
        try {
            if (Recording is not { } recording)
                return;
            if (onlyScreenUserId is { } target && recording.ScreenUserId != target)
                return;
            await recording.StopAsync();
            VideoFrame -= RecordVideo;
            Volatile.Write(ref _recording, null);
        } finally {
            _recordingGate.Release();
        }
    }
}
