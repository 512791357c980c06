using System.Text.Json.Nodes;
using Cydario.RemoteControl.Serialization;

namespace Cydario.RemoteControl;

public sealed class HostSession : ControlSessionBase
{
    private InputInjector _injector;
    public ControlHandshake Offer { get; set; }
    private ControlSequenceWindow _sequence;
    private ReliableSequenceTracker _reliable;
    private long _lastViewerHeartbeatMs;
    private long _countedReplay;
    private long _countedLate;
    private bool _started;
    private Reservation? _reservation;
    private sealed record Reservation(
        string RequestId,
        string GrantId,
        ControlHandshake Handshake,
        ControlCapability Caps,
        long LeaseVersion,
        long LeaseDurationMs,
        long WorkerEpoch,
        long DeadlineMs);

    protected override string? RevocableGrantId => Grant?.GrantId ?? _reservation?.GrantId ?? Pending?.GrantId;
    protected override string? RevocableRequestId => Grant?.RequestId ?? _reservation?.RequestId ?? Pending?.RequestId;
    protected override long RevocableWorkerEpoch => Grant?.WorkerEpoch ?? _reservation?.WorkerEpoch ?? 0;
    private long _probeCounter;
    private long _lastProbeMs;
    private long _outstandingProbe = -1;
    private long _outstandingProbeSentMs;
    private long _lastPeerProbe = -1;
    public InputInjector Injector => _injector;
    public ControlRequest? Pending { get; private set; }
    /// <summary>Optional capture-session predicate. False rejects input before decode/inject.</summary>
    public Func<bool>? InputGuard { get; set; }
    public CursorShapePublisher Cursors { get; }
    public int PreparingTimeoutMs { get; set; }
    public int HeartbeatTimeoutMs { get; set; }
    public int HeartbeatIntervalMs { get; set; }
    public long LastInboundMs => _lastViewerHeartbeatMs;
    public bool IsPaused => State == ControlState.Paused;
    public event Action<ControlRequest>? Requested;
    public event Action<ControlGrant>? Granted;
    /// <summary>Raised under the session lock when Pause or Resume changes IsPaused.</summary>
    public event Action? PauseChanged;

    public HostSession(IControlTransport transport, IControlClock clock, InputInjector injector,
        ControlAudit? audit = null, IControlLog? log = null, ControlHealth? health = null)
        : base(transport, clock, audit, log, health)
    {
        _injector = injector;
        _sequence = new ControlSequenceWindow(null);
        _reliable = new ReliableSequenceTracker();
        Offer = ControlHandshake.Default(
            ControlCapability.Mouse | ControlCapability.Keyboard | ControlCapability.Text | ControlCapability.MultiMonitor);
        Cursors = new CursorShapePublisher();
        PreparingTimeoutMs = 5000; HeartbeatTimeoutMs = 3000; HeartbeatIntervalMs = 1000;
    }

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        if (_started) return;
        await EnsureSubscribedAsync(cancellationToken).ConfigureAwait(false);
        lock (LifecycleGate) { ObjectDisposedException.ThrowIf(IsDisposed, this); _started = true; }
    }

    public long SeedGeometry(ScreenGeometry geometry)
    {
        lock (LifecycleGate) { _injector.ReleaseAll(); return _injector.Geometry.Update(geometry); }
    }

    public async Task<long> PublishGeometryAsync(ScreenGeometry geometry, CancellationToken cancellationToken = default)
    {
        long epoch;
        string grantId;
        long workerEpoch;
        JsonObject message;
        lock (LifecycleGate)
        {
            epoch = SeedGeometry(geometry);
            grantId = Grant?.GrantId ?? _reservation?.GrantId ?? "";
            workerEpoch = Grant?.WorkerEpoch ?? _reservation?.WorkerEpoch ?? 0;
            message = ControlHostMessages.EncodeGeometry(_injector.Geometry.Current);
        }
        // The geometry message and its outer payload both carry the envelope. Each is stamped with
        // the grant, or the reservation while preparing. When neither exists nothing is sent;
        // control.respond carries the geometry.
        if (grantId.Length == 0) return epoch;
        ControlEnvelope.Write(message, grantId, workerEpoch);
        var payload = new JsonObject { ["message"] = message };
        ControlEnvelope.Write(payload, grantId, workerEpoch);
        try { await Transport.CallAsync("control.hostEvent", payload, cancellationToken).ConfigureAwait(false); }
        catch (Exception ex) { Log.Write("control-host-event", ex.Message); }
        return epoch;
    }

    public async Task<bool> PublishCursorAsync(CursorShape shape, CancellationToken cancellationToken = default)
    {
        if (Grant is null || !Cursors.ShouldSend(shape.ShapeId)) return false;
        var grantId = Grant.GrantId; var epoch = Grant.WorkerEpoch;
        var message = ControlCursorMessages.Encode(shape);
        ControlEnvelope.Write(message, grantId, epoch);
        var payload = new JsonObject { ["message"] = message };
        ControlEnvelope.Write(payload, grantId, epoch);
        try { await Transport.CallAsync("control.hostEvent", payload, cancellationToken).ConfigureAwait(false); return true; }
        catch (Exception ex) { Log.Write("control-cursor", ex.Message); return false; }
    }

    public Task<bool> RespondAsync(bool accept, ControlCapability caps, CancellationToken cancellationToken = default)
        => RespondAsync(Pending, accept, caps, cancellationToken);

    /// <summary>Exactly-once consent finalisation for a specific request.
    /// Stale UI completions cannot complete a newer pending request.</summary>
    public async Task<bool> RespondAsync(ControlRequest? expected, bool accept, ControlCapability caps,
        CancellationToken cancellationToken = default)
    {
        ControlRequest? request; ControlHandshake hostOffer; long epoch; JsonObject payload;
        lock (LifecycleGate)
        {
            if (IsDisposed) return false;
            request = Pending;
            if (request is null || State != ControlState.Requesting || expected is null ||
                !ReferenceEquals(expected, request)) return false;
            // Clearing Pending and moving to Preparing under the lock makes consent exactly-once:
            // a second call sees no matching Pending and returns false.
            Pending = null; Begin(ControlState.Preparing); epoch = OperationEpoch;
            hostOffer = Offer;
            _reservation = new Reservation(request.RequestId, request.GrantId, request.Handshake,
                ControlCapability.None, 0, 0, 0, Clock.NowMs + Math.Max(1000, PreparingTimeoutMs));
            payload = new JsonObject
            {
                ["requestId"] = request.RequestId, ["grantId"] = request.GrantId, ["accept"] = accept,
                ["grantedCaps"] = CapsArray(caps), ["hostOfferedCaps"] = CapsArray(hostOffer.OfferedCaps),
                ["hostRequiredCaps"] = CapsArray(hostOffer.RequiredCaps),
                ["reason"] = accept ? "" : ControlReasons.Code(ControlRevokeReason.Denied),
                ["geometry"] = _injector.Geometry.Current.Captured.IsValid ? ControlHostMessages.EncodeGeometry(_injector.Geometry.Current) : null
            };
        }
        using var regist = cancellationToken.Register(() =>
        {
            // Cancelling the caller's token ends the consent only while this operation is still
            // current; a later session is left alone.
            lock (LifecycleGate) { if (IsCurrentOperation(epoch)) CloseAsync(ControlRevokeReason.Host, "consent_cancelled"); }
        });
        JsonNode? reply;
        try
        {
            // Await the viewer's federated grant BEFORE any injector mutation.
            // Rejection/timeout remains an unarmed Prepare failure.
            lock (LifecycleGate) { if (!IsCurrentOperation(epoch)) return false; }
            reply = await Transport.CallAsync("control.respond", payload, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Write("control-respond", ex.Message);
            return await FailReservationAsync(epoch, request.GrantId, ControlRevokeReason.Denied, ex.Message).ConfigureAwait(false);
        }
        if (!accept)
        {
            lock (LifecycleGate)
            {
                // A denial closes the session only if this same reservation is still held, so a
                // late reply cannot close a newer session.
                if (IsCurrentOperation(epoch) && _reservation?.GrantId == request.GrantId)
                { _reservation = null; Close(ControlRevokeReason.Denied); }
            }
            return false;
        }
        string? prepareFailure = null;
        lock (LifecycleGate)
        {
            if (!IsCurrentOperation(epoch) || State != ControlState.Preparing || _reservation is null ||
                _reservation.GrantId != request.GrantId) return false;
            var agreed = ControlNegotiation.TryAgree(request.Handshake, hostOffer, out var failure);
            if (agreed is null) { prepareFailure = ControlReasons.Code(failure!); }
            else
            {
                // The granted set is what the negotiation agreed, cut down to what the user
                // consented to, so consent can only narrow what the viewer and host agreed.
                var authoritativeCaps = agreed.Caps & caps;
                // Required caps are the union of both sides' demands; if any of them is not in the
                // granted set, the session fails rather than running degraded.
                var authoritativeRequired = request.Handshake.RequiredCaps | hostOffer.RequiredCaps;
                // At least one of mouse or keyboard must survive; a grant of only text or
                // multi-monitor input could inject nothing, so it is refused.
                if ((authoritativeCaps & (ControlCapability.Mouse | ControlCapability.Keyboard)) == 0)
                    prepareFailure = ControlReasons.Code(ControlRejection.NoUsableCapability);
                else if ((authoritativeRequired & ~authoritativeCaps) != 0)
                    prepareFailure = ControlReasons.Code(ControlRejection.RequiredCapabilityUnavailable);
                else
                {
                    var authoritativeEpoch = reply?["workerEpoch"].Long(0) ?? 0;
                    var authoritativeLeaseVersion = reply?["leaseVersion"].Long(0) ?? 0;
                    var authoritativeLease = reply?["leaseDurationMs"].Long(0) ?? 0;
                    // A worker epoch of zero or below means the reply carried none. Arming the
                    // injector without one would leave envelopes unable to match, so it is a
                    // prepare failure.
                    if (authoritativeEpoch <= 0) prepareFailure = "missing_worker_epoch";
                    else
                    {
                        _reservation = _reservation with { Caps = authoritativeCaps, WorkerEpoch = authoritativeEpoch,
                            LeaseVersion = authoritativeLeaseVersion, LeaseDurationMs = authoritativeLease };
                        // The injector is armed only after the reply and every capability check,
                        // so a rejected or timed-out respond never leaves input enabled.
                        try { _injector.Begin(authoritativeCaps, authoritativeEpoch); }
                        catch (Exception ex) { Log.Write("control-arm", ex.Message); prepareFailure = "input_release_failed"; }
                    }
                }
            }
        }
        // Only a version mismatch maps to VersionMismatch; every other negotiation or arming
        // failure is reported as PreparingFailed.
        if (prepareFailure is not null)
            return await FailReservationAsync(epoch, request.GrantId,
                prepareFailure == ControlReasons.Code(ControlRejection.VersionMismatch)
                    ? ControlRevokeReason.VersionMismatch
                    : ControlRevokeReason.PreparingFailed, prepareFailure).ConfigureAwait(false);

        try
        {
            JsonObject ready;
            lock (LifecycleGate)
            {
                if (!IsCurrentOperation(epoch) || _reservation is null) return false;
                ready = new JsonObject();
                ControlEnvelope.Write(ready, _reservation.GrantId, _reservation.WorkerEpoch);
            }
            await Transport.CallAsync("control.ready", ready, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Write("control-ready", ex.Message);
            return await FailReservationAsync(epoch, request.GrantId, ControlRevokeReason.Denied, "ready_failed").ConfigureAwait(false);
        }
        ControlGrant grant;
        lock (LifecycleGate)
        {
            // The await on control.ready let other threads run, so the epoch, state and
            // reservation are checked again before the grant is built.
            if (!IsCurrentOperation(epoch) || State != ControlState.Preparing || _reservation is null ||
                _reservation.GrantId != request.GrantId) return false;
            var res = _reservation; _reservation = null;
            // Sequence and reliability windows start fresh for every grant, so sequence numbers
            // from an earlier session can never be taken as replays or gaps here.
            _sequence = new ControlSequenceWindow(Clock);
            _reliable = new ReliableSequenceTracker();
            // The heartbeat clock starts at activation; otherwise a stale timestamp would trip the
            // heartbeat timeout on the first Pump.
            _lastViewerHeartbeatMs = Clock.NowMs;
            _countedReplay = 0; _countedLate = 0;
            // A lease duration of zero or below gives an expiry of 0, which Pump and lease
            // handling read as "no expiry".
            Cursors.Reset(); long ttl = res.LeaseDurationMs > 0 ? Clock.NowMs + res.LeaseDurationMs : 0;
            grant = new ControlGrant(request.GrantId, request.ShareId, LocalId, request.GranteeId, res.Caps,
                request.Handshake.KeySpace, Clock.NowMs, ttl, res.RequestId, res.WorkerEpoch,
                res.LeaseVersion, request.Handshake.ProtocolVersion, "plain");
            AttachGrant(grant);
            Granted?.Invoke(Grant!);
            // Granted handlers run under the lock and may close the session, so success is
            // reported only if this operation is still current and Active.
            return IsCurrentOperation(epoch) && State == ControlState.Active;
        }
    }

    private async Task<bool> FailReservationAsync(long epoch, string grantId, ControlRevokeReason reason, string message)
    {
        string? requestId = null; long workerEpoch = 0; bool rollback = false;
        lock (LifecycleGate)
        {
            // Rollback and the revoke call happen only while the reservation still belongs to this
            // grant. A second failure for the same grant finds nothing and sends no duplicate
            // revoke.
            if (_reservation?.GrantId == grantId)
            { requestId = _reservation.RequestId; workerEpoch = _reservation.WorkerEpoch; _reservation = null;
              rollback = true;
              if (IsCurrentOperation(epoch)) Close(reason, message); }
        }
        // The revoke is sent outside the lock because it awaits the transport.
        if (rollback) await RevokeAsync(grantId, requestId, workerEpoch, reason).ConfigureAwait(false);
        return false;
    }

    public void Pause(string reason = "paused")
    {
        lock (LifecycleGate) { if (State != ControlState.Active) return; _injector.End(); State = ControlState.Paused; Log.Write("control-pause", reason); PauseChanged?.Invoke(); }
    }

    public bool Resume()
    {
        lock (LifecycleGate)
        {
            if (State != ControlState.Paused || Grant is null) return false;
            try { _injector.Begin(Grant.Caps, Grant.WorkerEpoch); }
            catch (Exception ex) { Log.Write("control-resume", ex.Message); return false; }
            State = ControlState.Active; PauseChanged?.Invoke(); return true;
        }
    }

    public void Pump()
    {
        string? reserved = null; string? requestId = null; long workerEpoch = 0;
        lock (LifecycleGate)
        {
            // If the capture guard fails, the session is already being closed, so none of the
            // timers below are checked.
            if ((State is ControlState.Active or ControlState.Paused) && !CaptureIsCurrent()) return;
            // Timeout checks are exclusive, in this order: the preparing deadline, the lease
            // expiry, the heartbeat timeout, then the probe send. Only one fires per Pump.
            if (State == ControlState.Preparing && _reservation is { } res && Clock.NowMs >= res.DeadlineMs)
            {
                _reservation = null; reserved = res.GrantId; requestId = res.RequestId; workerEpoch = res.WorkerEpoch;
                Close(ControlRevokeReason.PreparingFailed, "preparing_timeout");
            }
            else if (State is ControlState.Active or ControlState.Paused && Grant?.ExpiresAtMs > 0 && Clock.NowMs >= Grant.ExpiresAtMs)
                Close(ControlRevokeReason.Expired, "ttl");
            else if (State is ControlState.Active or ControlState.Paused && Clock.NowMs - _lastViewerHeartbeatMs > HeartbeatTimeoutMs)
                CloseAsync(ControlRevokeReason.Disconnected, "heartbeat");
            else if (State is ControlState.Active or ControlState.Paused && Grant is not null && Clock.NowMs - _lastProbeMs >= Math.Max(100, HeartbeatIntervalMs))
            { _lastProbeMs = Clock.NowMs; SendProbeLocked(); }
            // Whenever the session is idle, held keys and buttons are released, so no input stays
            // pressed after a close.
            if (State == ControlState.Idle) _injector.ReleaseAll();
        }
        if (reserved is not null)
            RevokeAsync(reserved, requestId, workerEpoch, ControlRevokeReason.PreparingFailed);
    }

    /// <summary>Host-authenticated RTT probe.</summary>
    private void SendProbeLocked()
    {
        if (Grant is null) return;
        var id = Interlocked.Increment(ref _probeCounter);
        // Only the newest probe is tracked. A reply to an earlier probe does not match and is
        // counted as ignored.
        _outstandingProbe = id; _outstandingProbeSentMs = Clock.NowMs;
        Health.OnHeartbeat();
        _ = Transport.CallAsync("control.heartbeat",
            ControlHeartbeat.EncodeProbe(Grant.GrantId, Grant.WorkerEpoch, id)).ContinueWith(t =>
        {
            if (t.IsFaulted) Log.Write("control-heartbeat", t.Exception?.GetBaseException().Message ?? "probe failed");
        }, TaskScheduler.Default);
    }

    protected override List<(string Method, Action<JsonNode?> Handler)> Subscriptions() =>
    [
        ("control.onRequested", OnRequested), ("control.onInput", OnInput), ("control.onHeartbeat", OnHeartbeatMessage),
        ("control.onLease", OnLeaseMessage), ("control.onRevoked", OnRevoked)
    ];

    private void OnRequested(JsonNode? data)
    {
        lock (LifecycleGate)
        {
            if (!_started || IsDisposed) return;
            var obj = data.Obj();
            var request = new ControlRequest(
                obj["requestId"].Str(), obj["grantId"].Str(), obj["shareId"].Str(),
                obj["granteeId"].UserId(), new ControlHandshake(obj["protocolVersion"].Int(),
                    obj["keySpace"].Str(), ControlCapabilities.Parse(obj["offeredCaps"].Arr().Select(n => n.Str())),
                    ControlCapabilities.Parse(obj["requiredCaps"].Arr().Select(n => n.Str())),
                    obj["clientNonce"].Str()), Clock.NowMs);
            // Only one request is handled at a time; a request arriving while the session is not
            // idle gets a "busy" denial.
            if (State != ControlState.Idle) { RespondTo(request.RequestId, request.GrantId, "busy"); return; }
            Pending = request; Begin(ControlState.Requesting);
            Requested?.Invoke(request);
        }
    }

    private void OnInput(JsonNode? data)
    {
        lock (LifecycleGate)
        {
            // While paused, input still passes the sequence and reliability checks, so resuming
            // finds no gap; the disarmed injector drops it.
            if (!_started || State is not (ControlState.Active or ControlState.Paused) || Grant is null) return;
            var obj = data.Obj();
            if (!ControlEnvelope.TryRead(data, out var grantId, out var workerEpoch))
            { Health.OnEnvelopeReject(); return; }
            if (!Grant.MatchesEnvelope(grantId, workerEpoch))
            { Health.OnEnvelopeReject(); return; }
            if (!CaptureIsCurrent()) return;
            var events = obj["events"].Arr();
            Health.OnReceived(events.Count);
            // The first pass only sizes the batch. Once decoded bytes exceed 16384, the session
            // closes before any event from the batch is injected.
            int bytes = 0;
            foreach (var node in events)
                if (ControlEventCodec.TryDecode(node, out var decoded) && decoded is not null)
                {
                    bytes += ControlEventCodec.DecodedBytes(decoded);
                    if (bytes > 16384)
                    {
                        Health.OnAbuse(); Log.Write("control-input", $"batch_too_large bytes={bytes}");
                        Close(ControlRevokeReason.ProtocolAbuse, "batch_too_large");
                        return;
                    }
                }
            foreach (var node in events)
                if (ControlEventCodec.TryDecode(node, out var evt) && evt is not null)
                {
                    // An out-of-window sequence number is dropped silently unless the window flags
                    // abuse, which closes the session.
                    if (!_sequence.Accept(evt.Seq))
                    {
                        if (!_sequence.Abuse) continue;
                        Health.OnAbuse(); Log.Write("control-input", _sequence.Diagnostics);
                        Close(ControlRevokeReason.ProtocolAbuse, ControlReasons.Code(ControlRevokeReason.ProtocolAbuse)); return;
                    }
                    // Ping events advance the reliable tracker but are never injected.
                    if (_reliable.Accept(evt)) { if (evt is not PingEvent) _injector.Apply(evt); }
                    else { Health.OnReliableGap(); Log.Write("control-input", _reliable.Diagnostics);
                        Close(ControlRevokeReason.ReliableGap, ControlReasons.Code(ControlRevokeReason.ReliableGap)); return; }
                }
            // The window's counters are cumulative, so only the increase since the last batch is
            // reported to Health.
            while (_countedReplay < _sequence.Replay) { _countedReplay++; Health.OnReplay(); }
            while (_countedLate < _sequence.Late) { _countedLate++; Health.OnLate(); }
        }
    }

    /// <summary>A peer probe is echoed only for the same grant/epoch and only if its
    /// id advances. Response RTT is accepted only for the outstanding probe.</summary>
    private void OnHeartbeatMessage(JsonNode? data)
    {
        if (!ControlHeartbeat.TryDecode(data, out var message)) return;
        lock (LifecycleGate)
        {
            if (Grant is null || !Grant.MatchesEnvelope(message.GrantId, message.WorkerEpoch))
            { Health.OnHeartbeatIgnored(); return; }
            Health.OnHeartbeat();
            if (message.IsProbe)
            {
                // A probe id at or below the last echoed one is a replay or reordering; it is not
                // echoed and does not refresh liveness.
                if (message.ProbeId <= _lastPeerProbe) { Health.OnHeartbeatIgnored(); return; }
                _lastPeerProbe = message.ProbeId; _lastViewerHeartbeatMs = Clock.NowMs;
                _ = Transport.CallAsync("control.heartbeat",
                    ControlHeartbeat.EncodeResponse(Grant.GrantId, Grant.WorkerEpoch, message.ProbeId))
                    .ContinueWith(t =>
                    {
                        if (t.IsFaulted) Log.Write("control-heartbeat", t.Exception?.GetBaseException().Message ?? "");
                    }, TaskScheduler.Default);
                return;
            }
            // A sent time of zero means no probe is outstanding, so a response then yields no RTT
            // sample.
            if (message.ProbeId == _outstandingProbe && _outstandingProbeSentMs > 0)
            {
                _lastViewerHeartbeatMs = Clock.NowMs;
                Health.ObserveRtt(Clock.NowMs - _outstandingProbeSentMs);
                _outstandingProbe = -1; _outstandingProbeSentMs = 0;
            }
            else Health.OnHeartbeatIgnored();
        }
    }

    private bool CaptureIsCurrent()
    {
        bool current;
        // A guard that throws is treated as a changed capture, which closes the session.
        try { current = InputGuard?.Invoke() ?? true; }
        catch (Exception) { current = false; }
        if (current) return true;
        CloseAsync(ControlRevokeReason.ShareStopped, "capture_changed");
        return false;
    }

    private void OnLeaseMessage(JsonNode? data)
    {
        if (!ControlLease.TryDecode(data, out var lease)) return;
        _ = HandleLeaseAsync(lease);
    }

    private async Task HandleLeaseAsync(ControlLeaseMessage lease)
    {
        string? grantId = null; long workerEpoch = 0; long leaseVersion = 0;
        lock (LifecycleGate)
        {
            if (Grant is null || !Grant.MatchesEnvelope(lease.GrantId, lease.WorkerEpoch)) return;
            if (lease.Phase == ControlLeasePhase.Proposed)
            {
                // No renewal is accepted once the current lease has already expired.
                if (Grant.ExpiresAtMs > 0 && Clock.NowMs >= Grant.ExpiresAtMs) return;
                // A lease version must rise strictly. Replayed or older proposals and commits are
                // ignored.
                if (lease.LeaseVersion <= Grant.LeaseVersion) return;
                grantId = Grant.GrantId; workerEpoch = Grant.WorkerEpoch; leaseVersion = lease.LeaseVersion;
            }
            else if (lease.Phase == ControlLeasePhase.Committed)
            {
                if (lease.LeaseVersion <= Grant.LeaseVersion) return;
                ExtendGrant(Clock.NowMs + lease.LeaseDurationMs, lease.LeaseVersion); return;
            }
            else return;
        }
        try { await Transport.CallAsync("control.renew",
            ControlLease.EncodeAccept(grantId!, workerEpoch, leaseVersion)).ConfigureAwait(false); }
        catch (Exception ex)
        {
            Log.Write("control-lease", ex.Message);
            // Only the still-pending, non-extended expiry may roll back; an ACK
            // timeout after a peer's valid commit must not destroy the new lease.
            lock (LifecycleGate)
            {
                // Close only if no commit has moved the lease past the previous version; a version
                // of leaseVersion - 1 means the proposal is still pending.
                if (Grant?.GrantId == grantId && Grant.LeaseVersion == leaseVersion - 1)
                    CloseAsync(ControlRevokeReason.LeaseLost, "lease_accept_failed");
            }
        }
    }

    private void OnRevoked(JsonNode? data)
    {
        lock (LifecycleGate)
        {
            var obj = data.Obj();
            var grant = obj["grantId"].Str();
            var workerEpoch = obj["workerEpoch"].Long(-1);
            if (Grant is not null) // Scope a stale revoke by BOTH grant identity and worker epoch.
            {
                // An empty grant id or a negative epoch, the default when the field is absent,
                // acts as a wildcard for that field.
                if (grant.Length > 0 && grant != Grant.GrantId) return;
                if (workerEpoch >= 0 && workerEpoch != Grant.WorkerEpoch) return;
                Close(ControlReasons.Revoke(obj["reason"].Str()));
            }
            else if (State is ControlState.Requesting or ControlState.Preparing &&
                     (grant.Length == 0 || grant == RevocableGrantId))
            { Pending = null; _reservation = null; Close(ControlReasons.Revoke(obj["reason"].Str())); }
        }
    }

    private async Task RespondTo(string requestId, string grantId, string reason)
    {
        try
        {
            var payload = new JsonObject { ["requestId"] = requestId, ["grantId"] = grantId, ["accept"] = false,
                ["grantedCaps"] = new JsonArray(), ["reason"] = reason };
            // The denial envelope carries worker epoch 0 because no worker epoch has been assigned
            // yet.
            ControlEnvelope.Write(payload, grantId, 0);
            await Transport.CallAsync("control.respond", payload).ConfigureAwait(false);
        }
        catch (Exception ex) { Log.Write("control-respond", ex.Message); }
    }

    protected override void OnTeardown()
    {
        // Teardown resets the probe bookkeeping, so a new grant starts with no outstanding probe
        // and accepts any peer probe id of 0 or above.
        Pending = null; _reservation = null;
        _lastPeerProbe = -1; _outstandingProbe = -1; _outstandingProbeSentMs = 0;
        _injector.End();
    }
}
