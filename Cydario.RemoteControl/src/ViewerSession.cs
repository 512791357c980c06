/*
 * Drives the viewer side of a remote-control session. RequestAsync sends a control.request
 * carrying a fresh nonce and request id, then waits for the host's onGranted push or a consent
 * timeout. While a grant is active, the input methods stamp events with sequence numbers and
 * enqueue them. Pump enforces grant expiry, reliable-delivery deadlines and channel silence, and
 * sends heartbeat probes. FlushAsync sends one drained batch to control.input inside the grant
 * envelope. Host pushes arrive through Subscriptions and are checked against the current grant id
 * and worker epoch; all shared state is guarded by LifecycleGate, and each async step rechecks the
 * operation epoch after an await so results from a closed attempt are discarded.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Cydario.RemoteControl.Serialization;

namespace Cydario.RemoteControl;

/// <summary>
/// Client side of one share/control interaction. A new request id is
/// generated for every attempt. Host heartbeat proves peer liveness only; there
/// is no local idle/hotkey revocation. Input is discarded until a grant is
/// active. Geometry and cursors are data.
/// </summary>
public sealed class ViewerSession : ControlSessionBase
{
    /// <summary>
    /// Pending input: Queue adds to it, FlushAsync drains it, and Pump drops stale pointers and
    /// checks reliable deadlines; it is also drained on teardown and whenever a flush finds no
    /// active grant.
    /// </summary>
    private readonly InputBatchQueue _queue;
    /// <summary>
    /// Completion source for the attempt awaiting consent. OnGranted completes it with the
    /// agreement; a revocation, a failed negotiation or teardown completes it with null.
    /// </summary>
    private TaskCompletionSource<ControlAgreement>? _pendingGrant;
    /// <summary>
    /// One sequence shared by every event kind and advanced atomically by NextSeq; OnTeardown does
    /// not reset it.
    /// </summary>
    private long _seq;
    /// <summary>
    /// Counts reliable events only, so they form a gap-free series even when pointer events are
    /// interleaved.
    /// </summary>
    private long _reliableSeq;
    private long _requestCounter;
    private long _probeCounter;
    /// <summary>
    /// Id of the current attempt, or empty when none; OnGranted and OnRevoked compare incoming ids
    /// to it ordinally.
    /// </summary>
    private string _requestId = "";
    private long _lastHeartbeatMs;
    /// <summary>
    /// Last proof that the host is alive, either a host probe or the response to our outstanding
    /// probe; seeded at grant time and compared against ChannelTimeoutMs in Pump.
    /// </summary>
    private long _lastHostHeartbeatMs;
    /// <summary>
    /// Id of the probe awaiting a response, -1 if none; each new probe replaces it, so a late reply
    /// to an older probe is ignored.
    /// </summary>
    private long _outstandingProbe = -1;
    private long _outstandingProbeSentMs;
    /// <summary>
    /// Highest host probe id already answered; a probe at or below it is treated as a duplicate and
    /// not answered.
    /// </summary>
    private long _lastPeerProbe = -1;

    public ControlHandshake? Offer { get; private set; }
    public ControlAgreement? Agreement { get; private set; }
    public ScreenGeometry Geometry { get; private set; }
    public CursorShapeStore Cursors { get; }
    public LocalHotkeyFilter Hotkeys { get; }

    /// <summary>
    /// Transport heartbeat cadence. Probes run only while a grant is active.
    /// </summary>
    public int HeartbeatIntervalMs { get; set; } = ControlTimeouts.HeartbeatMs;

    /// <summary>
    /// Legacy spelling of the heartbeat interval expected by older callers.
    /// </summary>
    public int KeepAliveMs
    {
        get => HeartbeatIntervalMs;
        set => HeartbeatIntervalMs = value;
    }

    /// <summary>
    /// Peer-liveness deadline that starts when a grant is agreed. Host
    /// heartbeat proves propagation only; it is not local idle proof. 0
    /// disables.
    /// </summary>
    public int ChannelTimeoutMs { get; set; } = ControlTimeouts.ChannelSilenceMs;

    /// <summary>
    /// Agreed and CursorShapeReceived, and GeometryChanged when raised from host messages, are
    /// invoked while LifecycleGate is held.
    /// </summary>
    public event Action<ControlAgreement>? Agreed;
    public event Action<ScreenGeometry>? GeometryChanged;
    public event Action<CursorShape>? CursorShapeReceived;
    public event Action<LocalShortcut>? LocalShortcutPressed;

    public ViewerSession(IControlTransport transport, IControlClock clock,
        ControlAudit? audit = null, IControlLog? log = null, ControlHealth? health = null)
        : base(transport, clock, audit, log, health)
    {
        _queue = new InputBatchQueue();
        Geometry = ScreenGeometry.Empty;
        Cursors = new CursorShapeStore();
        Hotkeys = new LocalHotkeyFilter();
    }

    /// <summary>
    /// Takes no lock of its own; later pointer, button, wheel and focus events carry the new Gen.
    /// </summary>
    public void UpdateGeometry(ScreenGeometry geometry)
    {
        Geometry = geometry;
        GeometryChanged?.Invoke(geometry);
    }

    public string RequestId
    {
        get { lock (LifecycleGate) return _requestId; }
    }

    /// <summary>
    /// Revocation targets the active grant's request id when it has one, otherwise the pending
    /// attempt's id, which is empty between attempts.
    /// </summary>
    protected override string? RevocableRequestId =>
        Grant?.RequestId is { Length: > 0 } id ? id : _requestId;

    /// <summary>
    /// Ask the host for control. A new anti-replay request id is generated for
    /// this attempt. The session closes with a timeout once the consent
    /// window has passed without a grant.
    /// </summary>
    public async Task<ControlAgreement?> RequestAsync(
        string shareId,
        ControlCapability caps,
        TimeSpan? consentTimeout = null,
        CancellationToken cancellationToken = default,
        ControlCapability requiredCaps = ControlCapability.None)
    {
        long operationEpoch;
        TaskCompletionSource<ControlAgreement> pending;
        JsonObject request;
        lock (LifecycleGate)
        {
            ObjectDisposedException.ThrowIf(IsDisposed, this);
            // A second request while a session exists, or with an already-cancelled token, returns
            // null without touching the current attempt.
            if (HasSession || cancellationToken.IsCancellationRequested)
                return null;
            Begin(ControlState.Requesting);
            // The epoch captured right after Begin identifies this attempt; every later step
            // checks it, so once the attempt is closed or replaced this call returns null.
            operationEpoch = OperationEpoch;
            Offer = ControlHandshake.Default(caps, requiredCaps, NewNonce());
            Agreement = null;
            // For example, the third attempt with nonce n gives "req-3-n".
            _requestId = $"req-{Interlocked.Increment(ref _requestCounter)}-{Offer.ClientNonce}";
            // Asynchronous continuations keep the awaiting code from running inline inside the
            // handler that completes this source.
            pending = new TaskCompletionSource<ControlAgreement>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            _pendingGrant = pending;
            var offerCaps = CapsArray(Offer.OfferedCaps);
            var requiredArray = CapsArray(Offer.RequiredCaps);
            request = new JsonObject
            {
                ["requestId"] = _requestId,
                ["shareId"] = shareId,
                ["protocolVersion"] = Offer.ProtocolVersion,
                ["keySpace"] = Offer.KeySpace,
                ["offeredCaps"] = offerCaps,
                ["requiredCaps"] = requiredArray,
                ["clientNonce"] = Offer.ClientNonce,
            };
        }

        // UI cancellation remains an operation cancellation, not idle
        // teardown. CloseAsync/Dispose still own full cleanup.
        using var operationCancel = cancellationToken.Register(() =>
        {
            // The callback closes only if this attempt is still current; the registration is
            // disposed when the method returns, so a later cancellation does nothing.
            lock (LifecycleGate)
            {
                if (IsCurrentOperation(operationEpoch))
                    _ = CloseAsync(ControlRevokeReason.Viewer, "request_cancelled");
            }
        });

        try
        {
            await EnsureSubscribedAsync(cancellationToken).ConfigureAwait(false);
            lock (LifecycleGate)
            {
                // The attempt may have been closed during the await, so the request is not sent in
                // that case.
                if (!IsCurrentOperation(operationEpoch)) return null;
            }

            // WaitAsync lets cancellation abandon the call even if the transport keeps running it.
            await Transport.CallAsync("control.request", request, cancellationToken)
                .WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        // Busy is surfaced as its own reason: "host is controlled by someone
        // else" must not read as a connectivity failure.
        catch (ControlRpcException rpc)
        {
            Log.Write("control-request", rpc.Message);
            // Busy is code "busy" in any case, or code "CONFLICT" with the message "busy"; every
            // other RPC error closes as Denied.
            var busy = string.Equals(rpc.Code, "busy", StringComparison.OrdinalIgnoreCase)
                || (string.Equals(rpc.Code, "CONFLICT", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(rpc.Message, "busy", StringComparison.OrdinalIgnoreCase));
            lock (LifecycleGate)
            {
                if (IsCurrentOperation(operationEpoch))
                    Close(busy ? ControlRevokeReason.Busy : ControlRevokeReason.Denied, rpc.Message);
            }
            return null;
        }
        catch (Exception ex)
        {
            Log.Write("control-request", ex.Message);
            lock (LifecycleGate)
            {
                if (IsCurrentOperation(operationEpoch))
                    Close(ControlRevokeReason.Denied, ex.Message);
            }
            return null;
        }

        lock (LifecycleGate)
        {
            if (!IsCurrentOperation(operationEpoch)) return null;
        }
        // Defaults to 30 seconds.
        var wait = consentTimeout ?? TimeSpan.FromSeconds(30);
        // A cancelled token completes the delay task, which then takes the non-grant branch below.
        var completed = await Task.WhenAny(pending.Task, Task.Delay(wait, cancellationToken))
            .ConfigureAwait(false);
        lock (LifecycleGate)
        {
            if (!IsCurrentOperation(operationEpoch)) return null;
            // Cleared only if it is still this attempt's source, so a newer attempt's source is
            // kept.
            if (ReferenceEquals(_pendingGrant, pending)) _pendingGrant = null;
            // When the delay won, the session closes with Timeout in the background and the caller
            // gets null.
            if (!ReferenceEquals(completed, pending.Task))
            {
                _ = CloseAsync(ControlRevokeReason.Timeout);
                return null;
            }
            // Revocation and negotiation failure complete the source with null, which also yields
            // null here.
            return pending.Task.IsCompletedSuccessfully ? pending.Task.Result : null;
        }
    }

    /// <summary>
    /// True only while Active and when the queue reports a flush is due; Pump returns this to tell
    /// the caller to call FlushAsync.
    /// </summary>
    public bool FlushDue =>
        State == ControlState.Active && _queue.ShouldFlush(Clock.NowMs);

    /// <summary>
    /// Heartbeat + expiry only. Local hotkeys/idle never revoke.
    /// </summary>
    public bool Pump()
    {
        // Order while Active: TTL expiry, overdue reliable events, stale-pointer cleanup, channel
        // silence, then a probe if one is due; any close returns false.
        lock (LifecycleGate)
        {
            if (State == ControlState.Idle) return false;
            if (State == ControlState.Active)
            {
                var grant = Grant;
                // An ExpiresAtMs of 0 means the grant has no expiry.
                if (grant is not null && grant.ExpiresAtMs > 0 && Clock.NowMs >= grant.ExpiresAtMs)
                {
                    Close(ControlRevokeReason.Expired, "ttl");
                    return false;
                }
                if (_queue.HasOverdueReliable(Clock.NowMs))
                {
                    Close(ControlRevokeReason.ReliableGap, "reliable_overdue");
                    return false;
                }
                _queue.DropStalePointers(Clock.NowMs);
                // Host heartbeat keeps the peer channel alive but is not idle
                // proof.
                if (ChannelTimeoutMs > 0
                    && Clock.NowMs - _lastHostHeartbeatMs > ChannelTimeoutMs)
                {
                    _ = CloseAsync(
                        ControlRevokeReason.Disconnected, "channel_silent");
                    return false;
                }
                // The interval is floored at 100 ms, so a setting of 0 or 50 still sends at most
                // one probe per 100 ms.
                if (Clock.NowMs - _lastHeartbeatMs >= Math.Max(100, HeartbeatIntervalMs))
                {
                    _lastHeartbeatMs = Clock.NowMs;
                    SendProbe();
                }
            }
            return FlushDue;
        }
    }

    /// <summary>
    /// Called with LifecycleGate held. The probe is fire-and-forget and a failure is only logged;
    /// the next probe replaces the outstanding id.
    /// </summary>
    private void SendProbe()
    {
        if (Grant is null) return;
        var id = Interlocked.Increment(ref _probeCounter);
        _outstandingProbe = id;
        _outstandingProbeSentMs = Clock.NowMs;
        Health.OnHeartbeat();
        Transport.CallAsync("control.heartbeat",
                ControlHeartbeat.EncodeProbe(Grant.GrantId, Grant.WorkerEpoch, id))
            .ContinueWith(t =>
            {
                if (t.IsFaulted) Log.Write("control-heartbeat", t.Exception?.GetBaseException().Message ?? "probe failed");
            }, TaskScheduler.Default);
    }

    /// <summary>
    /// Send queued input as one batch. Returns <c>true</c> only when the batch
    /// was delivered under the still-current grant.
    /// </summary>
    public async Task<bool> FlushAsync(CancellationToken cancellationToken = default)
    {
        long operationEpoch;
        string grantId;
        long epoch;
        JsonArray events;
        lock (LifecycleGate)
        {
            // With no active grant, queued input is discarded rather than kept for a later grant.
            if (State != ControlState.Active || Grant is null)
            {
                _queue.Drain();
                return false;
            }
            if (_queue.Overflow)
            {
                Close(ControlRevokeReason.ProtocolAbuse, "queue_overflow");
                return false;
            }
            // One batch per flush; anything beyond the batch limit stays queued for the next one.
            var batch = _queue.Drain(ControlLimits.MaxBatchBytes);
            if (batch.Count == 0) return false;
            events = new JsonArray();
            var bytes = 0;
            foreach (var ev in batch)
            {
                // Each event is estimated at 48 bytes plus text length, so 342 pointer events give
                // 16416 > 16384 and the session closes as ProtocolAbuse.
                bytes += EstimatedBytes(ev);
                if (bytes > 16384)
                {
                    Close(ControlRevokeReason.ProtocolAbuse, "batch_too_large");
                    return false;
                }
                events.Add(ControlEventCodec.Encode(ev));
            }
            Health.OnBatch(batch.Count);
            operationEpoch = OperationEpoch;
            grantId = Grant.GrantId;
            epoch = Grant.WorkerEpoch;
        }

        var payload = new JsonObject { ["events"] = events };
        // The envelope uses the grant id and epoch captured under the lock, not whatever grant
        // exists once the call completes.
        ControlEnvelope.Write(payload, grantId, epoch);
        try
        {
            await Transport.CallAsync("control.input", payload, cancellationToken)
                .ConfigureAwait(false);
            // Returns true only if the same attempt and grant id are still current, so a grant
            // replaced during the await yields false even though the call succeeded.
            lock (LifecycleGate)
                return IsCurrentOperation(operationEpoch)
                    && Grant?.GrantId == grantId;
        }
        catch (Exception ex)
        {
            Log.Write("control-input", ex.Message);
            lock (LifecycleGate)
            {
                // Errors close the session only when the transport reports it is disconnected;
                // otherwise the batch is not requeued and false is returned.
                if (!Transport.Connected && IsCurrentOperation(operationEpoch)
                    && Grant?.GrantId == grantId)
                {
                    Close(ControlRevokeReason.Disconnected, ex.Message);
                }
            }
            return false;
        }
    }

    public long NextSeq() => Interlocked.Increment(ref _seq);

    public bool Pointer(double x, double y) =>
        Queue(new PointerEvent(NextSeq(), Geometry.Gen, x, y));

    /// <summary>
    /// Overloads without coordinates pass -1 for x and y.
    /// </summary>
    public bool Button(ControlMouseButton button, bool down) =>
        Button(button, down, -1, -1);

    public bool Button(ControlMouseButton button, bool down, double x, double y) =>
        Queue(new ButtonEvent(NextSeq(), Geometry.Gen, button, down, x, y));

    public bool Wheel(int deltaX, int deltaY, bool precise) =>
        Wheel(deltaX, deltaY, precise, -1, -1);

    public bool Wheel(int deltaX, int deltaY, bool precise, double x, double y) =>
        Queue(new WheelEvent(NextSeq(), Geometry.Gen, deltaX, deltaY, precise, x, y));

    public bool Key(int scanCode, bool extended, bool down,
        ControlModifiers modifiers = ControlModifiers.None) =>
        Key(scanCode, extended ? ControlKeyPrefix.E0 : ControlKeyPrefix.None, down, modifiers);

    public bool Key(int scanCode, ControlKeyPrefix prefix, bool down,
        ControlModifiers modifiers = ControlModifiers.None)
    {
        // A matched local shortcut swallows both key down and key up and only the down raises
        // LocalShortcutPressed; unlike the other events, key events carry no Geometry.Gen.
        var shortcut = Hotkeys.Match(scanCode, prefix != ControlKeyPrefix.None, modifiers);
        if (shortcut is not null)
        {
            if (down) LocalShortcutPressed?.Invoke(shortcut);
            return false;
        }
        return Queue(new KeyEvent(NextSeq(), scanCode, prefix, down, modifiers));
    }

    /// <summary>UTF-8 unicode text, chunked; bytes are never logged.</summary>
    public bool Text(string utf8)
    {
        var any = false;
        // Each chunk gets its own sequence number; the result is true if any chunk was queued.
        foreach (var chunk in ControlText.Chunk(utf8, 4096))
            any |= Queue(new TextEvent(NextSeq(), chunk));
        return any;
    }

    public bool Focus(string monitorId) =>
        Queue(new FocusEvent(NextSeq(), Geometry.Gen, monitorId));

    /// <summary>
    /// Callers call NextSeq before Queue, so a rejected event still consumes a sequence number.
    /// </summary>
    private bool Queue(ControlEvent e)
    {
        lock (LifecycleGate)
        {
            if (State != ControlState.Active) return false;
            // Reliable messages get the next contiguous reliable seq, numbered
            // within the reliable stream so the host gap check cannot fire on
            // interleaved pointer events.
            if (ControlEventCodec.IsReliable(e.Kind))
            {
                // Example: after reliable seq 4, the next reliable event gets ReliableSeq 5 and
                // ReliableLastSeq 5.
                e = e with { ReliableSeq = ++_reliableSeq, ReliableLastSeq = _reliableSeq };
            }
            switch (_queue.Enqueue(Clock.NowMs, e))
            {
                // A coalesced event counts both as coalesced and as queued; a stale drop returns
                // false without closing, while overflow closes the session.
                case QueueAdmission.Coalesced:
                    Health.OnCoalesced();
                    Health.OnQueued();
                    return true;
                case QueueAdmission.DroppedStale:
                    Health.OnDropped();
                    return false;
                case QueueAdmission.Overflow:
                    Health.OnDropped();
                    Close(ControlRevokeReason.ProtocolAbuse, "queue_overflow");
                    return false;
                default:
                    Health.OnQueued();
                    return true;
            }
        }
    }

    protected override List<(string Method, Action<JsonNode?> Handler)> Subscriptions() =>
    [
        ("control.onGranted", OnGranted),
        ("control.onRevoked", OnRevoked),
        ("control.onHostEvent", OnHostEvent),
        ("control.onHeartbeat", OnHeartbeatMessage),
        ("control.onLease", OnLeaseMessage),
    ];

    /// <summary>
    /// Ignored unless an attempt is Requesting with a pending source and the request id matches
    /// exactly. The host's handshake is built with empty or zero defaults for missing fields, and a
    /// failed negotiation completes the source with null and closes as VersionMismatch.
    /// </summary>
    private void OnGranted(JsonNode? data)
    {
        lock (LifecycleGate)
        {
            if (State != ControlState.Requesting || _pendingGrant is null) return;
            var epoch = OperationEpoch;
            var pending = _pendingGrant;
            var obj = data.Obj();
            if (!string.Equals(obj["requestId"].Str(""), _requestId, StringComparison.Ordinal))
            {
                Log.Write("control-granted", "request_id_mismatch");
                return;
            }
            var body = new ControlHandshake(
                obj["protocolVersion"].Int(0),
                obj["keySpace"].Str(""),
                ControlCapabilities.Parse(obj["offeredCaps"].Arr().Select(n => n.Str(""))),
                ControlCapabilities.Parse(obj["requiredCaps"].Arr().Select(n => n.Str(""))),
                obj["clientNonce"].Str(""));

            if (ControlNegotiation.TryAgree(Offer!, body, out var rejection) is not { } agreement)
            {
                Log.Write("control-granted", ControlReasons.Code(rejection));
                pending.TrySetResult(null!);
                Close(ControlRevokeReason.VersionMismatch, ControlReasons.Code(rejection));
                return;
            }
            Agreement = agreement;
            // Seeding both timestamps here makes the first probe wait a full interval and starts
            // the channel-silence deadline at grant time.
            _lastHeartbeatMs = Clock.NowMs;
            _lastHostHeartbeatMs = Clock.NowMs;
            if (ControlHostMessages.TryDecodeGeometry(obj["geometry"], out var geo))
                UpdateGeometry(geo);
            // Rechecked after the geometry handlers run, since they execute inside this lock.
            if (!IsCurrentOperation(epoch)) return;
            // Example: leaseDurationMs 60000 at now 1000 gives expiry 61000; 0 or a missing value
            // means no expiry.
            var leaseMs = obj["leaseDurationMs"].Long(0);
            AttachGrant(new ControlGrant(
                obj["grantId"].Str(""),
                obj["shareId"].Str(""),
                obj["hostId"].UserId(),
                obj["granteeId"].UserId(),
                agreement.Caps,
                agreement.KeySpace,
                Clock.NowMs,
                leaseMs > 0 ? Clock.NowMs + leaseMs : 0,
                _requestId,
                obj["workerEpoch"].Long(0),
                obj["leaseVersion"].Long(0),
                agreement.ProtocolVersion,
                obj["encoding"].Str("plain"),
                obj["hostConnectionId"].Str(""),
                obj["viewerConnectionId"].Str("")));
            Agreed?.Invoke(agreement);
            // The waiting RequestAsync is released only after Agreed handlers run, and only if the
            // attempt is still current.
            if (IsCurrentOperation(epoch)) pending.TrySetResult(agreement);
        }
    }

    private void OnRevoked(JsonNode? data)
    {
        lock (LifecycleGate)
        {
            var obj = data.Obj();
            var grantId = obj["grantId"].Str("");
            var requestId = obj["requestId"].Str("");
            var reason = ControlReasons.Revoke(obj["reason"].Str(""));
            // With a grant, an empty grant id revokes it and a different id is ignored; without
            // one, only a Requesting attempt is closed, and only for an empty or matching request
            // id.
            if (Grant is { } current)
            {
                if (grantId.Length > 0 && grantId != current.GrantId) return;
                _pendingGrant?.TrySetResult(null!);
                Close(reason);
            }
            else if (State == ControlState.Requesting
                     && (requestId.Length == 0
                         || string.Equals(requestId, _requestId, StringComparison.Ordinal)))
            {
                _pendingGrant?.TrySetResult(null!);
                Close(reason);
            }
        }
    }

    private void OnHostEvent(JsonNode? data)
    {
        lock (LifecycleGate)
        {
            if (State != ControlState.Active || Grant is null) return;
            // Host events must carry the current grant id and worker epoch; mismatches are counted
            // and dropped.
            if (!ControlEnvelope.TryRead(data, out var grantId, out var epoch)) return;
            if (!Grant.MatchesEnvelope(grantId, epoch))
            {
                Health.OnEnvelopeReject();
                return;
            }

            var message = data?["message"];
            // Geometry is tried first; a message that is neither geometry nor a cursor shape is
            // dropped.
            if (ControlHostMessages.TryDecodeGeometry(message, out var geo))
            {
                UpdateGeometry(geo);
                return;
            }
            if (ControlCursorMessages.TryDecode(message, out var shape) && shape is not null)
            {
                Cursors.Put(shape);
                CursorShapeReceived?.Invoke(shape);
            }
        }
    }

    private void OnHeartbeatMessage(JsonNode? data)
    {
        // Decoded outside the lock; an undecodable message is dropped without touching health
        // counters.
        if (!ControlHeartbeat.TryDecode(data, out var message)) return;
        lock (LifecycleGate)
        {
            if (Grant is null || !Grant.MatchesEnvelope(message.GrantId, message.WorkerEpoch))
            {
                Health.OnHeartbeatIgnored();
                return;
            }

            Health.OnHeartbeat();
            if (message.IsProbe)
            {
                // Host probes must arrive with increasing ids; each accepted probe refreshes
                // liveness and is answered with the same id.
                if (message.ProbeId <= _lastPeerProbe)
                {
                    Health.OnHeartbeatIgnored();
                    return;
                }
                _lastPeerProbe = message.ProbeId;
                _lastHostHeartbeatMs = Clock.NowMs;
                Transport.CallAsync("control.heartbeat",
                        ControlHeartbeat.EncodeResponse(Grant.GrantId, Grant.WorkerEpoch, message.ProbeId))
                    .ContinueWith(t =>
                    {
                        if (t.IsFaulted) Log.Write("control-heartbeat", t.Exception?.GetBaseException().Message ?? "");
                    }, TaskScheduler.Default);
                return;
            }

            // Only the response to the outstanding probe counts. Example: sent at 5000 and
            // answered at 5040 gives an RTT of 40, then the probe is cleared.
            if (message.ProbeId == _outstandingProbe && _outstandingProbeSentMs > 0)
            {
                _lastHostHeartbeatMs = Clock.NowMs;
                Health.ObserveRtt(Clock.NowMs - _outstandingProbeSentMs);
                _outstandingProbe = -1;
                _outstandingProbeSentMs = 0;
                return;
            }
            Health.OnHeartbeatIgnored();
        }
    }

    private void OnLeaseMessage(JsonNode? data)
    {
        if (!ControlLease.TryDecode(data, out var message)) return;
        lock (LifecycleGate)
        {
            if (Grant is null || !Grant.MatchesEnvelope(message.GrantId, message.WorkerEpoch))
                return;
            // Prepare deliberately does not extend the locally usable grant.
            if (message.Phase != ControlLeasePhase.Committed) return;
            // Only a newer committed version extends the grant, measured from local receipt: now
            // 20000 plus duration 30000 gives expiry 50000.
            if (message.LeaseVersion <= Grant.LeaseVersion) return;
            ExtendGrant(Clock.NowMs + message.LeaseDurationMs, message.LeaseVersion);
        }
    }

    /// <summary>
    /// Resets per-attempt state; sequence counters and Geometry stay as they are, and the heartbeat
    /// timestamps are reseeded at the next grant.
    /// </summary>
    protected override void OnTeardown()
    {
        _queue.Drain();
        _pendingGrant?.TrySetResult(null!);
        _pendingGrant = null;
        _requestId = "";
        _lastPeerProbe = -1;
        _outstandingProbe = -1;
        _outstandingProbeSentMs = 0;
        Agreement = null;
        Cursors.Clear();
    }

    /// <summary>
    /// 16 random bytes as 32 lowercase hex characters.
    /// </summary>
    private string NewNonce()
    {
        Span<byte> bytes = stackalloc byte[16];
        RandomNumberGenerator.Fill(bytes);
        return Convert.ToHexStringLower(bytes);
    }

    /// <summary>
    /// Fixed 48-byte estimate per event, plus the text's byte count for text events.
    /// </summary>
    private static int EstimatedBytes(ControlEvent e) =>
        e is TextEvent t ? 48 + ControlText.ByteCount(t.Utf8) : 48;
}
