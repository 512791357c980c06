using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using SIPSorcery.Net;

namespace Cydario.Core.Media;

/// <summary>Owns one full duplex mediasoup RTP media session.</summary>
public sealed partial class VoiceSession : IAsyncDisposable
{
    /// <summary>
    /// Stores the flags and applies them to the local audio pipeline under _audioSendGate, so audio
    /// sending never sees a half-updated pair. Index 0 of _audioQueues is the microphone slot;
    /// clearing it on mute or deafen drops any buffered microphone audio so it is not sent after
    /// the switch.
    /// </summary>
    private void SetLocalMute(bool muted, bool deafened)
    {
        lock (_audioSendGate)
        {
            _muted = muted; _deafened = deafened;
            if (muted || deafened) _audioQueues[0].Clear();
            if (_audio is not null) { _audio.Muted = muted; _audio.Deafened = deafened; }
        }
        // Deafening also has to reach every enhanced-route watch, because those play remote audio
        // outside _audio.
        foreach (var watch in _enhancedWatching.Values) watch.Item2.SetDeafened(deafened);
        // Reports a level of zero so a microphone meter drops at once instead of holding the last
        // value.
        if (muted || deafened) MicrophoneLevel?.Invoke(0);
    }
    private async Task SynchronizeMuteAsync()
    {
        // Serializes server updates so they are sent in order; because the flags are read after
        // the gate is taken, the last caller always sends the newest state.
        await _muteUpdateGate.WaitAsync();
        try
        {
            if (_disposed || !_joined) return;
            bool muted, deafened;
            // Deafened implies muted on the server: muted=false with deafened=true is sent as
            // muted=true, deafened=true.
            lock (_audioSendGate) { muted = _muted || _deafened; deafened = _deafened; }
            await _control.MutateAsync("voice.updateState", new { muted, deafened }, _stop.Token);
        }
        finally { _muteUpdateGate.Release(); }
    }
    public async Task StartShareAsync(CaptureSource source, bool testPattern = false)
    {
        await _shareGate.WaitAsync(_stop.Token);
        try
        {
            // Any earlier share, normal or enhanced, is torn down first, so at most one share runs
            // at a time.
            await StopShareCoreAsync();
            await ProduceAsync("screen", 2, MediasoupSdp.H264Codec);
            var capture = CreateShareCapture();
            _capture = capture;
            var oldLifetime = _shareLifetime;
            // The new lifetime is linked to _stop, so disposing the session also cancels the
            // capture and the adaptation loop; the old source is disposed only after it has been
            // replaced.
            _shareLifetime = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
            oldLifetime?.Dispose();
            // The bitrate controller starts at the configured rate; with adaptive bitrate a probe
            // starts from the current tick, and the capture profile is built from whatever rate
            // the controller reports.
            _shareBitrate = new(Settings.ShareBitrateKbps);
            if (Settings.AdaptiveShareBitrate)
                _shareBitrate.BeginProbe(Environment.TickCount64);
            _actualShareBitrate = _shareBitrate.CurrentKbps;
            var shareProfile = CaptureSettings(_actualShareBitrate);
            await capture.StartAsync(source, shareProfile, testPattern, null, _shareLifetime.Token);
            CurrentShareHeight = shareProfile.ShareHeight; CurrentShareFps = shareProfile.ShareFps;
            await _control.MutateAsync("voice.updateState", new { sharing = true });
            SharingChanged?.Invoke(true);
            // The adaptation loop is not awaited and stops when this share's lifetime token is
            // cancelled.
            _ = AdaptShareAsync(source, testPattern, _shareBitrate, _shareLifetime.Token);
        }
        catch
        {
            // Undoes whatever part of the start has already run, such as the producer or capture,
            // before the error is passed on.
            await StopShareCoreAsync();
            throw;
        }
        finally
        {
            _shareGate.Release();
        }
    }
    public async Task StopShareAsync()
    {
        // Cancels before taking the gate, so a StartShareAsync still waiting on capture start
        // aborts and releases _shareGate instead of blocking this call.
        _shareLifetime?.Cancel();
        await _shareGate.WaitAsync();
        try { await StopShareCoreAsync(); }
        finally { _shareGate.Release(); }
    }
    private async Task StopShareCoreAsync()
    {
        await StopEnhancedShareAsync();
        _shareLifetime?.Cancel();
        var capture = _capture;
        _capture = null;
        // Zero marks the viewer list as stale, which makes ScreenViewersAvailable false until a
        // new report arrives.
        Interlocked.Exchange(ref _viewersAt, 0);
        _screenViewers = [];
        // Sender index 0 is the screen sender; it is removed even when no capture exists.
        if (_videoSenders.TryRemove(0, out var screen)) screen.Dispose();
        // With no capture there was no normal share, so no SharingChanged event is raised and the
        // server is not told anything.
        if (capture is null) return;
        await SetLocalPreviewAsync(false);
        await capture.DisposeAsync();
        SharingChanged?.Invoke(false);
        // The server is told to close the screen producer even if stopping application audio
        // throws, but only while the control link is connected and the session is joined.
        try { await StopApplicationAsync(); }
        finally
        {
            if (_control.Connected && _joined)
            {
                await _control.MutateAsync("voice.closeProducer", new { kind = "screen" });
                await _control.MutateAsync("voice.updateState", new { sharing = false });
            }
        }
    }
    public async Task StopApplicationAsync()
    {
        if (_enhancedPublisher is { } publisher) await publisher.StopAudioAsync();
        bool wasProducing;
        // Slot 1 of the clocks and queues is application audio; the old timing and samples are
        // reset so a later application share starts clean.
        lock (_audioSendGate)
        {
            wasProducing = _hasApplicationProducer;
            _hasApplicationProducer = false;
            _audioSampleClocks[1] = new();
            _audioQueues[1].Clear();
        }
        if (_audio is not null) await _audio.StopApplicationAsync();
        ApplicationSharingChanged?.Invoke(false);
        // closeProducer is sent only when a producer existed, which avoids a request for a
        // producer the server never created.
        if (wasProducing && _control.Connected && _joined)
            await _control.MutateAsync("voice.closeProducer", new { kind = "screen_audio" });
    }
    private void RemoveSources(ReceiveEntry entry)
    {
        // An SSRC is unmapped only while it still points to this entry, so a newer entry that took
        // over the same SSRC keeps its mapping.
        foreach (var source in entry.Sources)
            if (_bySsrc.TryGetValue(source, out var mapped) && ReferenceEquals(mapped, entry))
                _bySsrc.Remove(source);
    }
    public void SetRemoteVolume(int remoteId, string kind, float volume) => _audio?.SetVolume($"{remoteId}:{kind}", volume);
    private void RequestKeyframe(ReceiveEntry entry)
    {
        // Requests are limited to one per entry every 400 ms: after a request at 1000 ms, a call
        // at 1300 ms is skipped and one at 1400 ms is sent.
        if (_receiver?.connectionState != RTCPeerConnectionState.connected ||
            Environment.TickCount64 - entry.LastKeyframeRequest < 400)
            return;
        entry.LastKeyframeRequest = Environment.TickCount64;
        var stream = _receiver.VideoStreamList[entry.Index];
        // The remote SSRC comes from the first encoding in the consumer parameters, or 0 if it is
        // missing.
        var ssrc = (uint)(entry.Parameters["encodings"]?[0]?["ssrc"]?.GetValue<long>() ?? 0);
        // The PLI names the local track as sender and the remote stream as the media source.
        stream.SendRtcpFeedback(new(stream.LocalTrack.Ssrc, ssrc, PSFBFeedbackTypesEnum.PLI));
    }
    /// <summary>Repeats receive PLI until the decoder has an initialization access unit.</summary>
    private async Task RequestKeyframesAsync()
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(500));
        try
        {
            // Every 500 ms each active screen or video entry whose decoder still needs refresh
            // gets a PLI; the 400 ms throttle lets nearly every tick send one, until _stop is
            // cancelled.
            while (await timer.WaitForNextTickAsync(_stop.Token))
                foreach (var entry in _byIndex.Values)
                    if (entry.Active && entry.Kind is "screen" or "video" &&
                        entry.Decoder?.NeedsRefresh == true)
                        RequestKeyframe(entry);
        }
        catch (OperationCanceledException) { }
    }
    private void Run(Func<Task> action)
    {
        // Runs the action on the thread pool without awaiting it. Cancellation is ignored; any
        // other exception is logged and raised through Error as its message.
        _ = Task.Run(async () =>
        {
            try { if (!_disposed) await action(); }
            catch (OperationCanceledException) { }
            catch (Exception ex) { AppLog.Write("voice", ex.Message); Error?.Invoke(ex.Message); }
        });
    }
    private void QueueProducerEvent(Func<Task> action) =>
        _producerEvents.Enqueue(async () => { if (!_disposed) await action(); });
    private async Task DisposeMediaAsync()
    {
        // _stop is cancelled first so timers, loops and pending gate waits end before their
        // resources are released.
        AudioCleanup.Run("cancel voice", () => _stop.Cancel());
        await StopEnhancedShareAsync();
        foreach (var enhancedPeer in _enhancedWatching.Keys.ToArray())
            await StopEnhancedWatchingAsync(enhancedPeer);
        // The share gate keeps capture disposal from overlapping a share start or stop; a start
        // still waiting on the gate fails because _stop is already cancelled.
        await _shareGate.WaitAsync();
        try
        {
            var capture = _capture;
            _capture = null;
            if (capture is not null)
                await AudioCleanup.RunAsync("screen capture",
                    () => capture.DisposeAsync().AsTask());
        }
        finally
        {
            _shareGate.Release();
        }
        var camera = _camera;
        _camera = null;
        if (camera is not null)
            await AudioCleanup.RunAsync("camera", () => camera.DisposeAsync().AsTask());
        await AudioCleanup.RunAsync("local preview", () => SetLocalPreviewAsync(false));
        var audio = _audio;
        _audio = null;
        if (audio is not null) await AudioCleanup.RunAsync("voice audio", () => audio.DisposeAsync().AsTask());
        // Awaits the keyframe loop, which ends once _stop is cancelled.
        if (_keyframes is not null) await AudioCleanup.RunAsync("keyframes", () => _keyframes);
        foreach (var sender in _videoSenders.Values)
            AudioCleanup.Run("video sender", sender.Dispose);
        _videoSenders.Clear();
        foreach (var entry in _entries) AudioCleanup.Run("video recovery", () => entry.Recovery?.Dispose());
        AudioCleanup.Run("audio schedule", () => _audioSchedule?.Dispose());
        AudioCleanup.Run("media scheduler", _mediaScheduler.Dispose);
        AudioCleanup.Run("send transport", () => _sender?.Close("left"));
        AudioCleanup.Run("receive transport", () => _receiver?.Close("left"));
        // Decoders are disposed under _receiveGate so receive handling cannot use one while it is
        // being disposed; _bySsrc is also cleared under the audio receive lock.
        await _receiveGate.WaitAsync();
        try
        {
            foreach (var entry in _entries)
                if (entry.Decoder is not null)
                    await AudioCleanup.RunAsync("video decoder", () => entry.Decoder.DisposeAsync().AsTask());
            _entries.Clear(); _byIndex.Clear(); lock (_audioReceiveGate) _bySsrc.Clear();
        }
        finally { _receiveGate.Release(); }
        foreach (var ssrc in _subscriptions)
        {
            // Each unsubscribe failure is logged on its own, so the remaining subscriptions are
            // still released.
            try { await _control.UnsubscribeAsync(ssrc); }
            catch (Exception ex) { AppLog.Write("voice-unsubscribe", ex.Message); }
        }
    }

    public bool IsEnhancedSharing => _enhancedPublisher != null;
    /// <summary>
    /// Returns null without querying when the enhanced route is disabled.
    /// </summary>
    public Task<JsonNode?> EnhancedAccessAsync() => Settings.EnhancedMediaRouteEnabled ? _control.QueryAsync("media.status", null) : Task.FromResult<JsonNode?>(null);
    public async Task StartEnhancedShareAsync(CaptureSource source, bool sound)
    {
        if (!Settings.EnhancedMediaRouteEnabled) throw new NotSupportedException("The TRTC preview is shelved.");
        await _shareGate.WaitAsync(_stop.Token);
        try
        {
            await StopShareCoreAsync();
            // The server starts an enhanced publish and returns an id, kept for media.leave, and a
            // ticket used to join.
            var access = await _control.MutateAsync("media.begin", new
            {
                height = Settings.ShareHeight, frameRate = Settings.ShareFps, bitrate = Settings.ShareBitrateKbps
            }, _stop.Token);
            _enhancedPublishId = Json.Str(access["id"]);
            var media = new TrtcShare();
            _enhancedPublisher = media;
            // Frames are forwarded only while this instance is still the current publisher, so a
            // replaced one cannot show stale frames.
            media.Frame += frame => { if (_enhancedPublisher == media) VideoFrame?.Invoke(MyId, "screen", frame); };
            // TRTC can drop a failed native media object; tear the room participation down
            // too so the sharer does not keep a false local-sharing state or retry forever.
            media.Failed += message => { if (_enhancedPublisher == media) { Error?.Invoke(message); Run(StopShareAsync); } };
            await media.JoinAsync(access["ticket"], _stop.Token);
            await media.PublishAsync(source, Settings.ShareHeight, Settings.ShareFps, Settings.ShareBitrateKbps, sound, _stop.Token);
            CurrentShareHeight = Settings.ShareHeight; CurrentShareFps = Settings.ShareFps;
            await _control.MutateAsync("voice.updateState", new { sharing = true }, _stop.Token);
            SharingChanged?.Invoke(true);
            Status?.Invoke(Localization.T("增强线路已连接"));
        }
        catch
        {
            // Clears the publisher and, if an id was issued, leaves the server session opened by
            // media.begin.
            await StopEnhancedShareAsync();
            throw;
        }
        finally { _shareGate.Release(); }
    }
    private async Task StopEnhancedShareAsync()
    {
        // Exchange hands the publisher and id to a single caller, so two overlapping stops cannot
        // dispose or leave twice.
        var media = Interlocked.Exchange(ref _enhancedPublisher, null);
        var id = Interlocked.Exchange(ref _enhancedPublishId, null);
        try { if (media != null) await media.DisposeAsync(); }
        finally
        {
            // Leave failures are logged and not thrown, so SharingChanged is still raised below.
            if (id != null && _control.Connected)
                try
                {
                    await _control.MutateAsync("media.leave", new { id });
                    await _control.MutateAsync("voice.updateState", new { sharing = false });
                }
                catch (Exception ex) { AppLog.Write("enhanced-close", ex.Message); }
            if (media != null) SharingChanged?.Invoke(false);
        }
    }
    private async Task WatchEnhancedAsync(int remoteId, JsonNode stream)
    {
        if (!Settings.EnhancedMediaRouteEnabled) throw new NotSupportedException("The TRTC preview is shelved.");
        // An existing enhanced watch of the same member is replaced.
        await StopEnhancedWatchingAsync(remoteId);
        var result = await _control.MutateAsync("media.watch", new { id = Json.Str(stream["id"]) }, _stop.Token);
        var lease = Json.Str(result["id"]);
        var media = new TrtcShare();
        // The lease is recorded before joining so the failure path can dispose the media and leave
        // with that lease.
        _enhancedWatching[remoteId] = (lease, media);
        media.Frame += frame => VideoFrame?.Invoke(remoteId, "screen", frame);
        media.Failed += message => Error?.Invoke(message);
        try { await media.JoinAsync(result["ticket"], _stop.Token);
            // Playback starts with the current deafen state; later changes arrive through
            // SetLocalMute.
            media.Watch(Json.Str(result["publisherId"]), _deafened, Settings.OutputDevice); }
        catch { await StopEnhancedWatchingAsync(remoteId); throw; }
    }
    private async Task StopEnhancedWatchingAsync(int id)
    {
        // TryRemove lets only one caller tear down a watch; unknown ids are ignored.
        if (!_enhancedWatching.TryRemove(id, out var pair)) return;
        try { await pair.Item2.DisposeAsync(); }
        finally { if (_control.Connected) try { await _control.MutateAsync("media.leave", new { id = pair.Item1 }); } catch (Exception ex) { AppLog.Write("enhanced-unwatch", ex.Message); } }
    }

    /// <summary>
    /// True only when policy allows this member's shared audio and an active screen_audio consumer
    /// exists for them.
    /// </summary>
    public bool IsListeningToSharedAudio(int remoteId) => !_disposed && ShouldReceiveSharedAudio(remoteId) && _byIndex.Values
        .Any(entry => entry.Active && entry.RemoteId == remoteId && entry.Kind is "screen_audio");

    public async Task SetSharedAudioListeningAsync(int remoteId, bool listen)
    {
        // Ids of zero or less and the local id are rejected.
        if (remoteId <= 0 || remoteId == MyId) throw new ArgumentOutOfRangeException(nameof(remoteId));
        await _viewingGate.WaitAsync(_stop.Token);
        try
        {
            if (listen)
            {
                // A member who offers a screen must be watched before their shared audio can be
                // heard.
                if (_availableScreens.ContainsKey(remoteId) && !_watchedScreens.ContainsKey(remoteId))
                    throw new InvalidOperationException("Watch this member's screen first.");
                // _mutedSharedAudio is used as a set; the check below goes through
                // ShouldReceiveSharedAudio, so the mark must be cleared first or the check could
                // not pass.
                _mutedSharedAudio.TryRemove(remoteId, out _);
                try
                {
                    await ConsumeAsync(remoteId, "screen_audio");
                    if (!IsListeningToSharedAudio(remoteId))
                        throw new IOException(Localization.T("共享声音暂不可用，请重试。"));
                }
                catch
                {
                    // On any failure the member is marked muted again, so the state matches what
                    // is actually heard.
                    _mutedSharedAudio[remoteId] = 0;
                    throw;
                }
            }
            else
            {
                _mutedSharedAudio[remoteId] = 0;
                await RemoveConsumerAsync(remoteId, "screen_audio", true);
            }
        }
        finally { _viewingGate.Release(); }
    }
    /// <summary>
    /// Example: member 5 offers a screen that is not watched, so this is false; once watched and
    /// not muted, it is true.
    /// </summary>
    private bool ShouldReceiveSharedAudio(int remoteId) =>
        !_mutedSharedAudio.ContainsKey(remoteId) &&
        (!_availableScreens.ContainsKey(remoteId) || _watchedScreens.ContainsKey(remoteId));

    /// <summary>
    /// A viewer list older than 12 seconds is treated as unknown and returns null.
    /// </summary>
    public IReadOnlyList<int>? GetScreenViewers(int remoteId) =>
        _remoteViewers.TryGetValue(remoteId, out var item) && Environment.TickCount64 - item.Item2 < 12000
            ? item.Item1
            : null;
    public bool ScreenViewersAvailable =>
        IsSharing && Interlocked.Read(ref _viewersAt) > 0 && Environment.TickCount64 - Interlocked.Read(ref _viewersAt) < 12000;
    public IReadOnlyList<int> ScreenViewers => ScreenViewersAvailable ? _screenViewers : [];
    public async Task SetLocalPreviewAsync(bool enabled)
    {
        // An enhanced share renders its own preview, so only its flag is switched.
        if (_enhancedPublisher is { } enhanced) { enhanced.Preview = enabled; return; }
        // A preview decoder is created only while a capture exists, and a second enable keeps the
        // existing one.
        if (enabled && _capture is not null && !_disposed)
        {
            if (_preview is not null) return;
            VideoDecoder preview = new(64, 0);
            preview.Frame += frame =>
            {
                // Frames from a decoder that has since been replaced or cleared are dropped.
                if (ReferenceEquals(_preview, preview))
                    VideoFrame?.Invoke(MyId, "screen", frame);
            };
            _preview = preview;
            return;
        }
        // Exchange hands the old decoder to a single caller, so it is disposed only once.
        var old = Interlocked.Exchange(ref _preview, null);
        if (old is not null) await old.DisposeAsync();
    }
    public async Task WatchAsync(int remoteId, string kind)
    {
        // Watching yourself means showing the local preview; no consumer is created.
        if (remoteId == MyId) { await SetLocalPreviewAsync(true); return; }
        await _viewingGate.WaitAsync(_stop.Token);
        try
        {
            if (kind == "screen")
            {
                // The screen is marked watched and its audio unmuted before consuming, so
                // ShouldReceiveSharedAudio allows the screen audio that follows.
                _watchedScreens[remoteId] = 0;
                _mutedSharedAudio.TryRemove(remoteId, out _);
            }
            try
            {
                // If the member published through the enhanced route, that route is used instead
                // of a mediasoup consumer.
                if (kind == "screen" && _enhancedStreams.TryGetValue(remoteId, out var enhanced))
                {
                    await WatchEnhancedAsync(remoteId, enhanced);
                    return;
                }
                await ConsumeAsync(remoteId, kind);
                // Screen audio is optional: a not-found reply means the sharer has no audio, so it
                // is ignored.
                if (kind == "screen")
                    try { await ConsumeAsync(remoteId, "screen_audio"); }
                    catch (RpcException ex) when (ex.Code == "NOT_FOUND" ||
                        ex.Message.Contains("Producer not found", StringComparison.OrdinalIgnoreCase))
                    { }
            }
            catch { if (kind == "screen") _watchedScreens.TryRemove(remoteId, out _); throw; }
        }
        finally { _viewingGate.Release(); }
    }
    public async Task StopWatchingAsync(int remoteId, string kind)
    {
        if (remoteId == MyId) { await SetLocalPreviewAsync(false); return; }
        await _viewingGate.WaitAsync(_stop.Token);
        try
        {
            // Stopping a screen also drops its viewer cache and enhanced watch and marks its audio
            // muted, so the audio cannot come back without a new watch.
            if (kind == "screen")
            {
                _watchedScreens.TryRemove(remoteId, out _);
                _remoteViewers.TryRemove(remoteId, out _);
                await StopEnhancedWatchingAsync(remoteId);
                _mutedSharedAudio[remoteId] = 0;
                await RemoveConsumerAsync(remoteId, "screen_audio", true);
            }
            await RemoveConsumerAsync(remoteId, kind, true);
        }
        finally { _viewingGate.Release(); }
    }

    public string MediaNodeId { get; private set; }
    /// <summary>
    /// Known node ids map to localized display names; any other id, including null, uses the
    /// default name.
    /// </summary>
    public string MediaNodeName => MediaNodeId switch
    {
        "shanghai" => Localization.T("上海服务器"),
        "silicon-valley" => Localization.T("硅谷服务器"),
        "tokyo" => Localization.T("东京服务器"),
        _ => Localization.T("默认服务器")
    };
    /// <summary>
    /// Only these two nodes count as remote, so fallback is requested from nowhere else.
    /// </summary>
    private bool IsRemoteMediaNode => MediaNodeId is "shanghai" or "silicon-valley";
    private void RequestReconnect()
    {
        // _reconnectRequested latches at 1, so only the first call raises ReconnectRequested;
        // _nodeReady is cleared so later calls also stop early.
        if (_disposed || !_nodeReady ||
            Interlocked.Exchange(ref _reconnectRequested, 1) != 0) return;
        _nodeReady = false;
        Status?.Invoke(Localization.T("正在恢复语音连接…"));
        ReconnectRequested?.Invoke();
    }
    public event Action? NodeFallbackRequested;
    public bool UsedNodeFallback { get; private set; }
    private void RequestNodeFallback()
    {
        // Raised at most once per session, and only while the node is ready and remote.
        if (!_disposed && _nodeReady && IsRemoteMediaNode &&
            Interlocked.Exchange(ref _nodeFallbackRequested, 1) == 0)
            NodeFallbackRequested?.Invoke();
    }

    public string StatisticsDiagnostics =>
        $"STUN sent={_stunSent}, received={_stunReceived}, matches={_stunMatches}, pending={_stunRequests.Count}, ICE={_iceMeasurement}, SR={_senderReports.Count}, RR={_reports.Count}";
    private void ObserveStatistics(RTCPeerConnection peer, bool sending)
    {
        // Report blocks from both peers are recorded, tagged with whether the peer sends and
        // whether the report is local or remote.
        peer.OnSendReportByIndex += (_, type, report) => CaptureReportBlocks(report, type, sending, true);
        peer.OnReceiveReportByIndex += (_, _, type, report) => CaptureReportBlocks(report, type, sending, false);
        // STUN round trips are measured only on the sending peer's RTP channel.
        if (!sending) return;
        var channel = peer.GetRtpChannel();
        if (channel is null) return;
        channel.OnStunMessageSent += (message, endpoint, _) =>
        {
            if (message.Header.MessageType != STUNMessageTypesEnum.BindingRequest) return;
            Interlocked.Increment(ref _stunSent);
            var stamp = Stopwatch.GetTimestamp();
            // Binding requests are keyed by hex transaction id with their send time and normalized
            // endpoint; on each send, entries older than 30 seconds are pruned so unanswered
            // requests do not pile up.
            _stunRequests.TryAdd(Convert.ToHexString(message.Header.TransactionId), (stamp, Normalize(endpoint)));
            foreach (var pair in _stunRequests)
                if (Stopwatch.GetElapsedTime(pair.Value.Item1, stamp).TotalSeconds > 30)
                    _stunRequests.TryRemove(pair.Key, out _);
        };
        channel.OnStunMessageReceived += (message, endpoint, _) =>
        {
            if (message.Header.MessageType != STUNMessageTypesEnum.BindingSuccessResponse) return;
            Interlocked.Increment(ref _stunReceived);
            // The pending request is removed even when the endpoint does not match; such a reply
            // counts as received but not as a match.
            if (!_stunRequests.TryRemove(Convert.ToHexString(message.Header.TransactionId), out var request) ||
                request.Item2 != Normalize(endpoint)) return;
            Interlocked.Increment(ref _stunMatches);
            var now = Stopwatch.GetTimestamp();
            var millis = Stopwatch.GetElapsedTime(request.Item1, now).TotalMilliseconds;
            // Example: a reply 42 ms after its request sets _iceMeasurement to 42 ms at the
            // current timestamp; times of zero or of 10 seconds or more are discarded.
            if (millis > 0 && millis < 10000) _iceMeasurement = new(millis, now);
        };
    }
    private void CaptureReportBlocks(RTCPCompoundPacket report, SDPMediaTypesEnum type, bool sending, bool local)
    {
        // A compound packet can carry a sender report, a receiver report or both, and each one
        // present is serialized and recorded.
        if (report.SenderReport is { } sender) CaptureReport(sender.GetBytes(), type, sending, local);
        if (report.ReceiverReport is { } receiver) CaptureReport(receiver.GetBytes(), type, sending, local);
    }
}
