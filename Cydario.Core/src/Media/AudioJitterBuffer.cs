/*
 * Reorders 20 ms voice packets by sequence number and releases one position per pop, using a
 * target depth that adapts to conditions. Push unwraps 16-bit sequences into a growing position,
 * drops late packets, and trims the oldest ones when backlog or latency runs away. TryPop waits
 * until the target depth is buffered, then moves forward one position per call. A missing position
 * still advances and returns a null packet, so the caller can conceal the gap. Repeated misses
 * raise the target and start buffering again, while long runs of real packets lower it. One lock
 * guards all shared state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cydario.Core.Media;

// Target is measured in 20 ms packets.
public sealed class AudioJitterBuffer
{
    readonly SortedDictionary<long, byte[]> _packets = [];
    readonly int _minimumTarget;
    long? _latest, _next;
    int _misses, _target, _stable;
    long _late, _trimmed, _rebufferCount, _real, _concealed;
    bool _buffering;
    public AudioJitterBuffer(int minimumMilliseconds = 60)
    {
        // Rounds up to whole packets after clamping, so 70 ms gives (70+19)/20 = 4 packets and 60
        // ms gives 3.
        _minimumTarget = (Math.Clamp(minimumMilliseconds, 60, 500) + 19) / 20;
        _target = _minimumTarget;
    }
    public ushort? LastPoppedSequence { get; private set; }
    public int TargetMilliseconds { get { lock (_packets) return _target * 20; } }
    public string Diagnostics
    {
        get
        {
            lock (_packets)
                return $"voice: target={_target*20}ms, buffered={_packets.Count}, real={_real}, concealed={_concealed}, late={_late}, trimmed={_trimmed}, rebuffers={_rebufferCount}";
        }
    }
    public void Push(ushort sequence, byte[] payload)
    {
        lock (_packets)
        {
            // Adds the signed 16-bit distance from the latest position, so wraparound keeps
            // counting up: latest 65535 and sequence 2 give 65535 + 3 = 65538.
            long arrival = _latest is { } at ? at + (short)(sequence - (ushort)at) : sequence;
            if (_next is { } playing && arrival < playing) { _late++; return; }
            if (_latest is not { } latestArrival || arrival > latestArrival) _latest = arrival;
            _packets.TryAdd(arrival, payload);
            // A minimum of 3 packets gives a window of 3, 10 gives 10, and 25 is capped at 15.
            int minimumRepairWindow = _minimumTarget > 3 ? Math.Min(15, _minimumTarget) : 3;
            bool runawayBacklog = _packets.Count > _target + minimumRepairWindow;
            bool runawayLatency = _next is { } buffered && arrival - buffered > Math.Max(15, _target + minimumRepairWindow);
            if (runawayBacklog || runawayLatency)
            {
                // Keeps only the newest target positions and restarts playback at the oldest
                // packet that remains.
                long floor = _latest.Value - _target + 1;
                foreach (long key in _packets.Keys.TakeWhile(key => key < floor).ToArray()) { _packets.Remove(key); _trimmed++; }
                _next = _packets.Keys.First();
                _misses = 0;
            }
        }
    }
    public bool TryPop(out byte[] packet) => TryPop(out packet, out _);
    public bool TryPop(out byte[] packet, out byte[] recovery, bool allowConcealment = true)
    {
        lock (_packets)
        {
            packet = null!; recovery = null!;
            if (!_next.HasValue || _buffering)
            {
                if (_packets.Count < _target) return false;
                _next = _packets.Keys.First(); _buffering = false; _misses = 0;
            }
            if (!allowConcealment && !_packets.ContainsKey(_next.Value)) return false;
            // After 250 real packets, about 5 s, the target drops by one but never below the
            // minimum.
            if (_packets.Remove(_next.Value, out packet!)) { _misses = 0; if (++_stable >= 250) { _target = Math.Max(_minimumTarget, _target - 1); _stable = 0; } }
            else if (++_misses > 3 && !CanReachBufferedSpeech())
            {
                // The target grows by one up to max(6, min(25, minimum+3)), so a minimum of 3 caps
                // it at 6 and 10 caps it at 13.
                _target = Math.Min(Math.Max(6, Math.Min(25, _minimumTarget + 3)), _target + 1); _stable = 0; _rebufferCount++; _buffering = true;
                if (_packets.Count < _target) return false;
                _next = _packets.Keys.First(); _packets.Remove(_next.Value, out packet!); _misses = 0; _buffering = false;
            }
            // When the slot is missing, the payload at the next position is handed out as recovery
            // if it is already buffered.
            if (packet == null) _packets.TryGetValue(_next.Value + 1, out recovery!);
            LastPoppedSequence = (ushort)_next!.Value;
            if (packet == null) _concealed++; else _real++;
            _next++; return true;
        }
    }
    bool CanReachBufferedSpeech()
    {
        if (_minimumTarget <= 3 || _misses > 10 || _packets.Count == 0) return false;
        // Skipping the rebuffer is allowed only while the gap to buffered audio shrinks as misses
        // grow: with 4 misses and next at 100, a first key of 107 qualifies.
        return _packets.Keys.First() - _next!.Value <= 11 - _misses;
    }
}
