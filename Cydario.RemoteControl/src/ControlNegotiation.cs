/*
 * Negotiates a remote-control session from a viewer handshake and a host handshake, counts session
 * health, maps reason enums to short string codes and back, and screens incoming event sequence
 * numbers. TryAgree runs a fixed chain of checks and returns an agreement or a rejection code for
 * the first check that fails. ControlHealth keeps 64-bit counters that are read and written only
 * through Interlocked, and uses -1 to mean that no round-trip sample has been seen yet.
 * ControlSequenceWindow accepts only rising sequence numbers, remembers a bounded set of recent
 * ones and latches an abuse flag when rejections pile up within a time window.
 * ReliableSequenceTracker requires reliable ranges to follow each other with no gap and stops for
 * good at the first break.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace Cydario.RemoteControl;

/// <summary>
/// Handshake offered by each peer. Version 2 is a clean negotiated break:
/// both peers must agree on the protocol version AND the key space, and an
/// incompatible peer fails to negotiate with an explicit reason code.
/// </summary>
public sealed record ControlHandshake(
    int ProtocolVersion,
    string KeySpace,
    ControlCapability OfferedCaps,
    ControlCapability RequiredCaps,
    string ClientNonce)

{
    /// <summary>
    /// Builds a version 2 handshake in the "scancode1" key space, which is the only version
    /// TryAgree accepts; the required capabilities default to none.
    /// </summary>
    public static ControlHandshake Default(ControlCapability offered,
        ControlCapability required = ControlCapability.None, string nonce = "")
        => new(2, "scancode1",
            offered, required, nonce);
}

/// <summary>
/// Negotiation result: agreed version, key space and capabilities.
/// </summary>
public sealed record ControlAgreement(
    int ProtocolVersion,
    string KeySpace,
    ControlCapability Caps)
{
}

/// <summary>
/// Deliberately small, transport-neutral session negotiation.
/// </summary>
public static class ControlNegotiation
{
    /// <summary>
    /// The checks run in a fixed order. The first one that fails sets reason and returns null. On
    /// success, reason stays None, and the viewer's version and key space are used because by then
    /// they equal the host's.
    /// </summary>
    public static ControlAgreement? TryAgree(ControlHandshake viewer,
        ControlHandshake host, out ControlRejection reason)
    {
        reason = ControlRejection.None;
        // Both peers must be exactly at version 2, so two peers that are both at version 3 still
        // get VersionMismatch even though they match each other.
        if (viewer.ProtocolVersion != host.ProtocolVersion ||
            viewer.ProtocolVersion != 2)
        {
            reason = ControlRejection.VersionMismatch;
            return null;
        }
        // Since both key spaces must be equal, checking only the viewer's against the supported
        // set is enough to cover the host too.
        if (!ControlProtocol.SupportedKeySpaces.Contains(viewer.KeySpace) ||
            viewer.KeySpace != host.KeySpace)
        {
            reason = ControlRejection.KeySpaceUnsupported;
            return null;
        }
        var final = viewer.OfferedCaps & host.OfferedCaps;
        // ControlEnvelopeV2 must be offered by both peers or by neither. If only one side offers
        // it, the union has the bit and the intersection lacks it, so the session is rejected
        // rather than quietly dropping the capability.
        if (((viewer.OfferedCaps | host.OfferedCaps) & ControlCapability.ControlEnvelopeV2) !=
            (final & ControlCapability.ControlEnvelopeV2))
        {
            reason = ControlRejection.CapabilityMismatch;
            return null;
        }
        // Whatever either side requires must survive the intersection. For example, if the viewer
        // requires Keyboard and the host offers only Mouse, then Keyboard is missing and the
        // result is RequiredCapabilityUnavailable.
        var missing = (viewer.RequiredCaps | host.RequiredCaps) & ~final;
        if (missing != ControlCapability.None)
        {
            reason = ControlRejection.RequiredCapabilityUnavailable;
            return null;
        }
        // Even with all other checks passed, an agreement that keeps neither Mouse nor Keyboard is
        // rejected.
        var usable = ControlCapability.Mouse | ControlCapability.Keyboard;
        if ((final & usable) == ControlCapability.None)
        {
            reason = ControlRejection.NoUsableCapability;
            return null;
        }
        return new ControlAgreement(viewer.ProtocolVersion, viewer.KeySpace, final);
    }
}

/// <summary>
/// Health counters, including round-trip time statistics.
/// </summary>
public sealed class ControlHealth
{
    long _queued, _coalesced, _batches, _sent, _received, _applied, _dropped, _released;
    long _replay, _late, _abuse, _heartbeat, _heartbeatIgnored;
    /// <summary>
    /// Last, min and max start at -1, meaning no sample yet. UpdateExtreme depends on this sentinel
    /// and always replaces it.
    /// </summary>
    long _rttLast = -1, _rttMin = -1, _rttMax = -1, _rttSum, _rttSamples;
    long _envelopeReject, _reliableGap;

    public long Queued => Interlocked.Read(ref _queued);
    public long Coalesced => Interlocked.Read(ref _coalesced);
    public long Batches => Interlocked.Read(ref _batches);
    public long Sent => Interlocked.Read(ref _sent);
    public long Received => Interlocked.Read(ref _received);
    public long Applied => Interlocked.Read(ref _applied);
    public long Dropped => Interlocked.Read(ref _dropped);
    public long Released => Interlocked.Read(ref _released);
    public long Replay => Interlocked.Read(ref _replay);
    public long Late => Interlocked.Read(ref _late);
    public long Abuse => Interlocked.Read(ref _abuse);
    public long Heartbeats => Interlocked.Read(ref _heartbeat);
    public long HeartbeatsIgnored => Interlocked.Read(ref _heartbeatIgnored);
    public long EnvelopeRejects => Interlocked.Read(ref _envelopeReject);
    public long ReliableGaps => Interlocked.Read(ref _reliableGap);
    public long LastRttMs => Interlocked.Read(ref _rttLast);
    public long MinRttMs => Interlocked.Read(ref _rttMin);
    public long MaxRttMs => Interlocked.Read(ref _rttMax);
    /// <summary>
    /// Integer division truncates the result, so samples of 10 and 15 ms give 25 / 2 = 12. The
    /// property returns -1 before any sample is observed.
    /// </summary>
    public long AverageRttMs =>
        Interlocked.Read(ref _rttSamples) is var n && n != 0
        ? Interlocked.Read(ref _rttSum) / n : -1;
    public long RttSamples => Interlocked.Read(ref _rttSamples);

    public void OnQueued() => Interlocked.Increment(ref _queued);
    public void OnCoalesced() => Interlocked.Increment(ref _coalesced);
    /// <summary>
    /// Counts one batch and adds its event count to Sent, so Sent / Batches gives the mean batch
    /// size.
    /// </summary>
    public void OnBatch(int events)
    {
        Interlocked.Increment(ref _batches);
        Interlocked.Add(ref _sent, events);
    }
    public void OnReceived(int events) => Interlocked.Add(ref _received, events);
    public void OnApplied() => Interlocked.Increment(ref _applied);
    public void OnDropped() => Interlocked.Increment(ref _dropped);
    public void OnReleased(int keysAndButtons) => Interlocked.Add(ref _released, keysAndButtons);
    public void OnReplay() => Interlocked.Increment(ref _replay);
    public void OnLate() => Interlocked.Increment(ref _late);
    public void OnAbuse() => Interlocked.Increment(ref _abuse);
    public void OnHeartbeat() => Interlocked.Increment(ref _heartbeat);
    public void OnHeartbeatIgnored() => Interlocked.Increment(ref _heartbeatIgnored);
    public void OnEnvelopeReject() => Interlocked.Increment(ref _envelopeReject);
    public void OnReliableGap() => Interlocked.Increment(ref _reliableGap);

    /// <summary>
    /// A negative RTT is ignored entirely and affects none of the statistics.
    /// </summary>
    public void ObserveRtt(long rttMs)
    {
        if (rttMs < 0) return;
        Interlocked.Exchange(ref _rttLast, rttMs);
        Interlocked.Add(ref _rttSum, rttMs);
        Interlocked.Increment(ref _rttSamples);
        UpdateExtreme(ref _rttMin, rttMs, true);
        UpdateExtreme(ref _rttMax, rttMs, false);
    }

    /// <summary>
    /// Puts every field back to its constructed state: counters go to zero and the RTT last, min
    /// and max go back to the -1 sentinel.
    /// </summary>
    public void Reset()
    {
        Interlocked.Exchange(ref _queued, 0);
        Interlocked.Exchange(ref _coalesced, 0);
        Interlocked.Exchange(ref _batches, 0);
        Interlocked.Exchange(ref _sent, 0);
        Interlocked.Exchange(ref _received, 0);
        Interlocked.Exchange(ref _applied, 0);
        Interlocked.Exchange(ref _dropped, 0);
        Interlocked.Exchange(ref _released, 0);
        Interlocked.Exchange(ref _replay, 0);
        Interlocked.Exchange(ref _late, 0);
        Interlocked.Exchange(ref _abuse, 0);
        Interlocked.Exchange(ref _heartbeat, 0);
        Interlocked.Exchange(ref _heartbeatIgnored, 0);
        Interlocked.Exchange(ref _envelopeReject, 0);
        Interlocked.Exchange(ref _reliableGap, 0);
        Interlocked.Exchange(ref _rttLast, -1);
        Interlocked.Exchange(ref _rttMin, -1);
        Interlocked.Exchange(ref _rttMax, -1);
        Interlocked.Exchange(ref _rttSum, 0);
        Interlocked.Exchange(ref _rttSamples, 0);
    }

    public string Describe() =>
        $"queued={Queued}, coalesced={Coalesced}, batches={Batches}, sent={Sent}, received={Received}, " +
        $"applied={Applied}, dropped={Dropped}, released={Released}, replay={Replay}, late={Late}, abuse={Abuse}, " +
        $"heartbeat={Heartbeats}, heartbeatIgnored={HeartbeatsIgnored}, envelopeReject={EnvelopeRejects}, reliableGap={ReliableGaps}, " +
        $"rttLast={LastRttMs}, rttMin={MinRttMs}, rttAvg={AverageRttMs}, rttMax={MaxRttMs}, rttSamples={RttSamples}";

    /// <summary>
    /// This is a compare-and-swap loop. It returns early when the slot already holds a valid value
    /// that is at least as extreme; otherwise it tries to store the new value and retries if
    /// another thread changed the slot in the meantime. For example, with a minimum of 20 and a
    /// value of 15, the test 20 &lt;= 15 fails, so 15 is swapped in.
    /// </summary>
    static void UpdateExtreme(ref long slot, long value, bool lower)
    {
        while (true)
        {
            var current = Interlocked.Read(ref slot);
            if (current >= 0 && (lower ? current <= value : current >= value))
                return;
            if (Interlocked.CompareExchange(ref slot, value, current) == current)
                return;
        }
    }
}

/// <summary>
/// Machine-readable codes for revocation reasons and negotiation rejections.
/// </summary>
public static class ControlReasons
{
    /// <summary>
    /// Each listed reason maps to a snake_case code. Any other value, including Expired, yields
    /// "expired", so Revoke maps every code back to the same enum value.
    /// </summary>
    public static string Code(ControlRevokeReason reason) => reason switch
    {
        ControlRevokeReason.Host => "host",
        ControlRevokeReason.Viewer => "viewer",
        ControlRevokeReason.Denied => "denied",
        ControlRevokeReason.Timeout => "timeout",
        ControlRevokeReason.Busy => "busy",
        ControlRevokeReason.Idle => "idle",
        ControlRevokeReason.ShareStopped => "share_stopped",
        ControlRevokeReason.Locked => "locked",
        ControlRevokeReason.Disconnected => "disconnected",
        ControlRevokeReason.VersionMismatch => "version_mismatch",
        ControlRevokeReason.ProtocolAbuse => "protocol_abuse",
        ControlRevokeReason.PreparingFailed => "preparing_failed",
        ControlRevokeReason.ReliableGap => "reliable_gap",
        ControlRevokeReason.LeaseLost => "lease_lost",
        ControlRevokeReason.LocalInput => "local_input",
        _ => "expired",
    };

    /// <summary>
    /// A null, unknown or differently cased code falls through to Expired.
    /// </summary>
    public static ControlRevokeReason Revoke(string? code) => code switch
    {
        "host" => ControlRevokeReason.Host,
        "viewer" => ControlRevokeReason.Viewer,
        "denied" => ControlRevokeReason.Denied,
        "timeout" => ControlRevokeReason.Timeout,
        "busy" => ControlRevokeReason.Busy,
        "idle" => ControlRevokeReason.Idle,
        "share_stopped" => ControlRevokeReason.ShareStopped,
        "locked" => ControlRevokeReason.Locked,
        "disconnected" => ControlRevokeReason.Disconnected,
        "version_mismatch" => ControlRevokeReason.VersionMismatch,
        "protocol_abuse" => ControlRevokeReason.ProtocolAbuse,
        "preparing_failed" => ControlRevokeReason.PreparingFailed,
        "reliable_gap" => ControlRevokeReason.ReliableGap,
        "lease_lost" => ControlRevokeReason.LeaseLost,
        "local_input" => ControlRevokeReason.LocalInput,
        _ => ControlRevokeReason.Expired,
    };

    /// <summary>
    /// None and any value not listed map to an empty string.
    /// </summary>
    public static string Code(ControlRejection rejection) => rejection switch
    {
        ControlRejection.VersionMismatch => "version_mismatch",
        ControlRejection.KeySpaceUnsupported => "key_space_unsupported",
        ControlRejection.CapabilityMismatch => "capability_mismatch",
        ControlRejection.RequiredCapabilityUnavailable => "required_capability_unavailable",
        ControlRejection.NoUsableCapability => "no_usable_capability",
        _ => "",
    };
}

/// <summary>
/// Bounded monotonic replay window. Accept only sequences above the highest
/// accepted value. A bounded seen-set covers the retained window; anything below
/// it or repeated inside it is counted as replay/late. Repeated violations are
/// an abuse signal.
/// </summary>
public sealed class ControlSequenceWindow
{
    /// <summary>
    /// Sets how far below the highest accepted sequence number the seen-set keeps entries; every
    /// instance uses this value.
    /// </summary>
    public const int DefaultWindow = 256;
    readonly int _history;
    /// <summary>
    /// _order and _seen hold the same numbers. Because only rising numbers are tracked, _order is
    /// ascending, which lets Prune drop entries from the front, while _seen gives fast lookup to
    /// tell replay from late.
    /// </summary>
    readonly Queue<long> _order = [];
    readonly HashSet<long> _seen = [];
    /// <summary>
    /// Holds the clock timestamps of recent rejections, oldest first, for the abuse check.
    /// </summary>
    readonly Queue<long> _rejections = [];
    IControlClock? clock;
    int rejectionWindowMs;
    int rejectionLimit;
    long _highest = 0;
    bool _started;
    public long Accepted { get; private set; }
    public long Replay { get; private set; }
    public long Late { get; private set; }
    public int Tracked => _seen.Count;
    public bool Abuse { get; private set; }
    public string Diagnostics => $"accepted={Accepted}, replay={Replay}, late={Late}, abuse={Abuse}";

    public ControlSequenceWindow(IControlClock? clock = null, int rejectionWindowMs = 1000, int rejectionLimit = 64)
    {
        this.clock = clock;
        this.rejectionWindowMs = rejectionWindowMs;
        this.rejectionLimit = rejectionLimit;
        _history = DefaultWindow;
    }

    /// <summary>
    /// Once Abuse is set, every later call returns false and nothing in the class clears it.
    /// Without a clock, now is always 0 and no rejection ever ages out, so the rejectionLimit-th
    /// rejection over the object's lifetime triggers abuse.
    /// </summary>
    public bool Accept(long seq)
    {
        var now = clock?.NowMs ?? 0;
        _lastNow = now;
        if (Abuse) return false;
        // Zero, negative or oversized numbers count as rejections but touch neither the Replay nor
        // the Late counter.
        if (seq <= 0 || seq > 9007199254740991L)
        {
            RecordRejection(now);
            return false;
        }
        // The first valid number sets the baseline, whatever its value.
        if (!_started)
        {
            _started = true;
            _highest = seq;
            Track(seq);
            Accepted++;
            return true;
        }
        // Gaps are allowed. After 5 and then 9 are accepted, a later 7 counts as Late because it
        // was never seen, and a repeated 9 counts as Replay.
        if (seq > _highest)
        {
            _highest = seq;
            // Pruning happens before the new number is tracked. With a highest value of 300,
            // entries at or below 44 are dropped, and a repeat of one of them is then counted as
            // Late instead of Replay.
            Prune();
            Track(seq);
            Accepted++;
            return true;
        }
        if (_seen.Contains(seq)) Replay++; else Late++;
        RecordRejection(now);
        return false;
    }

    void RecordRejection(long now)
    {
        _rejections.Enqueue(now);
        // Rejections older than the window are discarded, and a window or limit of zero or less is
        // treated as 1. For example, with a 1000 ms window and now = 5000, timestamps below 4000
        // go, and if 64 remain, Abuse latches.
        var cutoff = now - Math.Max(1, rejectionWindowMs);
        while (_rejections.Count > 0 && _rejections.Peek() < cutoff) _rejections.Dequeue();
        if (_rejections.Count >= Math.Max(1, rejectionLimit)) Abuse = true;
    }

    void Track(long seq) { _seen.Add(seq); _order.Enqueue(seq); }

    void Prune()
    {
        var floor = _highest - _history;
        // Because _order is ascending, stopping at the first entry above the floor is enough.
        while (_order.Count > 0 && _order.Peek() <= floor)
            _seen.Remove(_order.Dequeue());
    }

    /// <summary>
    /// Updated on every Accept call, including calls made after Abuse is already set.
    /// </summary>
    long _lastNow;
    public long LastEventMs => _lastNow;
}

/// <summary>
/// Strict gap checker for reliable events: each reliable range must start
/// right after the previous one, and the first gap is final.
/// </summary>
public sealed class ReliableSequenceTracker
{
    long _expected;
    bool _started;
    public bool Gap { get; private set; }
    public long Accepted { get; private set; }
    public string? Failure { get; private set; }
    public string Diagnostics => $"accepted={Accepted}, expected={_expected}, gap={Gap}, failure={Failure ?? "none"}";

    /// <summary>
    /// Non-reliable events pass through without touching state, but once Gap is set every event is
    /// refused, because that check comes first. Ranges are inclusive: accepting 1..3 makes the next
    /// expected start 4, so a following 5..6 fails with "reliable_gap expected=4 got=5".
    /// </summary>
    public bool Accept(ControlEvent e)
    {
        if (Gap) return false;
        if (!ControlEventCodec.IsReliable(e.Kind)) return true;
        var start = e.ReliableSeq;
        var end = e.ReliableEnd;
        if (start <= 0 || end < start || end > 9007199254740991L)
            return Fail($"reliable_missing kind={ControlEventCodec.KindName(e.Kind)} seq={start}..{end}");
        // The first reliable range can start at any number; it only sets the expectation for the
        // range after it.
        if (!_started)
        {
            _started = true;
            _expected = start;
        }
        if (start != _expected)
            return Fail($"reliable_gap expected={_expected} got={start}");
        _expected = end + 1;
        Accepted++;
        return true;
    }

    /// <summary>
    /// Keeps the first failure text and latches Gap, so no later call overwrites Failure.
    /// </summary>
    bool Fail(string value)
    {
        Failure = value;
        Gap = true;
        return false;
    }
}

public sealed class ControlRpcException : Exception
{
    /// <summary>
    /// Code defaults to empty when the caller gives no machine-readable code.
    /// </summary>
    public ControlRpcException(string message, string code = "") : base(message)
    {
        Code = code;
    }

    public string Code { get; }
}
