/*
 * Orders incoming audio packets by a widened sequence number and releases each one when the shared
 * media clock says its timestamp is due. While the clock cannot place a timestamp, packets go
 * through a plain jitter buffer instead. Push and TryPop share one lock on the packet map. _floor
 * and _lastStamp mark the last slot that was played, concealed or recovered. Later pushes at or
 * below that slot are dropped, and concealment continues from it. SharedAudioTempo picks a
 * playback rate from buffer depth.
 */
namespace Cydario.Core.Media;

public sealed class SharedAudioPlayout
{
    private SharedMediaClock _clock;
    private readonly TimeProvider _time;
    /// <summary>
    /// Keyed by widened sequence; kept to at most 50 entries, none more than 50 behind _latest.
    /// </summary>
    private readonly SortedDictionary<long, (uint Stamp, byte[] Bytes)> _packets = new();
    private AudioJitterBuffer _fallback = new();
    private long? _latest;
    private long? _floor;
    private uint? _lastStamp;
    /// <summary>
    /// True while the clock can place the head packet; while false, pushes also feed _fallback.
    /// </summary>
    private bool _aligned;
    private double _fallbackNextAt;
    /// <summary>
    /// Consecutive concealed slots, capped at 5 and reset when a real packet plays.
    /// </summary>
    private int _concealedRun;
    private long _lastArrival;

    public SharedAudioPlayout(SharedMediaClock clock, TimeProvider? time = null)
    {
        _clock = clock;
        _time = time ?? TimeProvider.System;
    }

    public long ConcealedPackets { get; private set; }
    public int BufferedPackets { get { lock (_packets) return _packets.Count; } }
    public long LatePackets { get; private set; }
    public long PlayedPackets { get; private set; }
    public long ContinuityAdvances { get; private set; }
    public double LatenessMilliseconds { get; private set; }
    public double MaxDeliverySkew { get; private set; }

    public string Diagnostics => $"played={PlayedPackets}, late={LatePackets}, concealed={ConcealedPackets}, continuityAdvances={ContinuityAdvances}, maxDeliverySkew={MaxDeliverySkew:F1}ms";

    public void Push(ushort sequence, uint stamp, byte[] bytes)
    {
        lock (_packets)
        {
            // Picks the 64-bit value nearest _latest: with _latest 65535 and sequence 1, the short
            // difference is 2, giving 65537.
            var extended = _latest is { } l ? unchecked(l + (short)(sequence - (ushort)l)) : sequence;
            if (_floor is { } floor && extended <= floor) return;
            _latest = Math.Max(_latest ?? extended, extended);
            // A duplicate keeps the copy that arrived first.
            _packets.TryAdd(extended, (stamp, bytes));
            _lastArrival = _time.GetTimestamp();
            while (_packets.Count > 50) _packets.Remove(_packets.First().Key);
            while (_packets.Count > 0 && _latest - _packets.First().Key > 50)
                _packets.Remove(_packets.First().Key);
            if (!_aligned) _fallback.Push(sequence, bytes);
        }
    }

    public bool TryPop(double now, double outputLead, out byte[]? bytes, out byte[]? recovery, out bool late, bool allowEmptyConcealment = false)
    {
        bytes = recovery = null; late = false;
        lock (_packets)
        {
            if (_packets.Count == 0)
            {
                if (!_aligned) return PopFallback(now, out bytes, out recovery);
                // Empty-buffer concealment waits until 35 ms have passed with no arrival, so a
                // short gap between pushes is not filled.
                return allowEmptyConcealment
                    && _time.GetElapsedTime(_lastArrival).TotalMilliseconds >= 35
                    && Conceal(now, outputLead);
            }
            var first = _packets.First(); var due = _clock.AudioDue(first.Value.Stamp, now);
            if (due == null)
            {
                if (_aligned)
                {
                    // Losing the clock rebuilds the fallback from everything buffered, using the
                    // low 16 bits of each key.
                    _aligned = false; _fallback = new();
                    foreach (var packet in _packets) _fallback.Push((ushort)packet.Key, packet.Value.Bytes);
                }
                return PopFallback(now, out bytes, out recovery);
            }
            _aligned = true;
            // Two or more slots missing before the head: fill the next one by concealment if its
            // time has come.
            if (_floor is { } floor && first.Key > floor + 2 && Conceal(now, outputLead)) return true;
            // One slot missing and the head is two 960-tick frames past the last, so the head's
            // bytes are offered as recovery for the gap while the head stays buffered. A null or
            // passed coincident time falls through.
            if (_floor is { } floor1 && first.Key == floor1 + 2 && _lastStamp is { } last && first.Value.Stamp - last == 1920)
            {
                var coincident = unchecked(last + 960);
                var coincidentDue = _clock.AudioDue(coincident, now);
                if (coincidentDue > now + outputLead) return false;
                if (coincidentDue >= now + outputLead - 20)
                {
                    _floor = _floor is { } current ? current + 1 : null;
                    _lastStamp = coincident;
                    recovery = first.Value.Bytes;
                    LatenessMilliseconds = 0;
                    return true;
                }
            }
            if (due > now + outputLead)
            {
                // An early head is still played if it directly follows the last slot and is due
                // within 20 ms past the lead; this is counted as a continuity advance.
                if (allowEmptyConcealment && _floor is { } held
                    && first.Key == held + 1 && _lastStamp is { } heldStamp
                    && first.Value.Stamp - heldStamp == 960
                    && due <= now + outputLead + 20)
                    ContinuityAdvances++;
                else
                    return false;
            }
            _packets.Remove(first.Key); _floor = first.Key; _lastStamp = first.Value.Stamp; _concealedRun = 0; bytes = first.Value.Bytes;
            // Example: now 100, lead 40, due 110 gives lateness 30, over 20, so the packet counts
            // as late.
            LatenessMilliseconds = Math.Max(0, now + outputLead - due.Value);
            late = LatenessMilliseconds > 20;
            if (late) LatePackets++; else { PlayedPackets++; MaxDeliverySkew = Math.Max(MaxDeliverySkew, now + outputLead - due.Value); }
            return true;
        }
    }

    /// <summary>
    /// Returning true leaves both outputs null, which tells the caller to synthesize the frame at
    /// the next 960-tick stamp. This only happens inside the 20 ms window ending at now plus lead.
    /// </summary>
    private bool Conceal(double now, double outputLead)
    {
        if (_concealedRun >= 5 || _floor is null || _lastStamp is not { } last) return false;
        var stamp = unchecked(last + 960);
        var due = _clock.AudioDue(stamp, now);
        if (due is null || due > now + outputLead || due < now + outputLead - 20) return false;
        _floor = _floor is { } floor ? floor + 1 : null;
        _lastStamp = stamp;
        _concealedRun++;
        ConcealedPackets++;
        LatenessMilliseconds = 0;
        return true;
    }

    private bool PopFallback(double now, out byte[]? bytes, out byte[]? recovery)
    {
        bytes = recovery = null;
        if (now < _fallbackNextAt) return false;
        var popped = _fallback.TryPop(out bytes, out recovery);
        if (popped)
        {
            // Keeps a 20 ms cadence. With next at 1000, now 1030 gives 1020, but now 1100 is 80 or
            // more behind and resets to 1120.
            _fallbackNextAt = _fallbackNextAt > 0 && now - _fallbackNextAt < 80 ? _fallbackNextAt + 20 : now + 20;
            if (_fallback.LastPoppedSequence is { } seq && _latest is { } l)
            {
                // Maps the fallback's position back to widened keys and drops entries it already
                // played.
                _floor = l + (short)(seq - (ushort)l);
                foreach (var key in _packets.Keys.TakeWhile(k => k <= _floor.Value).ToArray())
                    _packets.Remove(key);
            }
        }
        return popped;
    }
}

public static class SharedAudioTempo
{
    /// <summary>
    /// Under 30 ms buffered slows to 0.97. Being late with at least 3 queued and 40 ms buffered
    /// speeds up to 1.05.
    /// </summary>
    public static double Select(double bufferedMilliseconds, bool late, int queuedPackets)
        => bufferedMilliseconds < 30 ? 0.97 : late && queuedPackets >= 3 && bufferedMilliseconds >= 40 ? 1.05 : 1;
}
