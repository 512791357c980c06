/*
 * Plays decoded audio frames in unwrapped-sequence order, releasing each one only when the shared
 * media clock says its sender stamp is due within the output lead. When the clock gives no due
 * time, pushes and pops go through a jitter buffer that is paced every 20 ms instead. All state is
 * guarded by locking the packet dictionary, and the private helpers run only inside that lock.
 */
namespace Cydario.Core.Media
{
    /// <summary>
    /// Single audio playout queued against the shared media clock.
    /// </summary>
    public sealed class SharedAudioPlayout(SharedMediaClock clock, TimeProvider? time = null)
    {
        SharedMediaClock clock = clock;

        readonly TimeProvider _time = time ?? TimeProvider.System;

        /// <summary>
        /// Keyed by unwrapped sequence, so the first entry is always the oldest pending frame.
        /// </summary>
        readonly SortedDictionary<long, (uint Stamp, byte[] Bytes)> _packets = new();

        /// <summary>Missing packets concealed instead of waited for.</summary>
        public long ConcealedPackets { get; private set; }

        /// <summary>
        /// Serves frames while the clock gives no due time, and is recreated with the same size
        /// whenever alignment is lost.
        /// </summary>
        AudioJitterBuffer _fallback = new(Math.Max(60, clock.RecoveryReserveMilliseconds));

        /// <summary>Packets queued for clock-aligned playback.</summary>
        public int BufferedPackets { get { lock (_packets) return _packets.Count; } }

        /// <summary>
        /// _latest is the highest unwrapped sequence seen. _floor is the last sequence played,
        /// concealed or recovered, and pushes at or below it are dropped.
        /// </summary>
        long? _latest, _floor;

        uint? _lastStamp;

        /// <summary>
        /// Set once the clock returns a due time; while it is false, pushes also feed the jitter
        /// buffer.
        /// </summary>
        bool _aligned;

        double _fallbackNextAt;

        int _concealedRun;

        long _lastArrival;

        /// <summary>Packets whose media time already passed.</summary>
        public long LatePackets { get; private set; }

        /// <summary>Packets played inside the target window.</summary>
        public long PlayedPackets { get; private set; }

        /// <summary>Packets played slightly early instead of waiting behind them.</summary>
        public long ContinuityAdvances { get; private set; }

        /// <summary>Current lateness of the packet selected for playback.</summary>
        public double LatenessMilliseconds { get; private set; }

        /// <summary>Largest playback slip from its corresponding sender media timestamp.</summary>
        public double MaxDeliverySkew { get; private set; }

        /// <summary>Concise queue and schedule evidence for soak diagnostics.</summary>
        public string Diagnostics =>
            $"played={PlayedPackets}, late={LatePackets}, " +
            $"concealed={ConcealedPackets}, continuityAdvances={ContinuityAdvances}, " +
            $"maxDeliverySkew={MaxDeliverySkew:F1}ms";

        /// <summary>Queue one decoded PCM frame.</summary>
        public void Push(ushort sequence, uint stamp, byte[] bytes)
        {
            lock (_packets)
            {
                // Unwraps the 16-bit sequence against _latest using the signed short difference.
                // With latest 65535 and sequence 2, the difference is 3, giving 65538.
                var full = _latest is { } latest
                    ? unchecked(latest + unchecked((short)(sequence - (ushort)latest)))
                    : sequence;
                if (_floor is { } floor && full <= floor)
                {
                    return;
                }

                _latest = Math.Max(_latest ?? full, full);
                _packets.TryAdd(full, (stamp, bytes));
                _lastArrival = _time.GetTimestamp();
                // Keeps at most 50 frames and none more than 50 sequences behind the newest,
                // dropping the oldest first.
                while (_packets.Count > 50)
                {
                    _packets.Remove(_packets.First().Key);
                }

                while (_packets.Count > 0 &&
                    _latest - _packets.First().Key > 50)
                {
                    _packets.Remove(_packets.First().Key);
                }

                if (!_aligned)
                {
                    _fallback.Push(sequence, bytes);
                }
            }
        }

        /// <summary>Get the next packet only once its scheduled time is due.</summary>
        public bool TryPop(double now, double outputLead,
            out byte[]? bytes, out byte[]? recovery, out bool late,
            bool allowEmptyConcealment = false)
        {
            lock (_packets)
            {
                bytes = recovery = null;
                late = false;
                // An empty aligned queue conceals only when the caller allows it and nothing has
                // arrived for 35 ms.
                if (_packets.Count == 0)
                {
                    if (!_aligned)
                    {
                        return PopFallback(now, out bytes, out recovery);
                    }

                    return allowEmptyConcealment &&
                        _time.GetElapsedTime(_lastArrival).TotalMilliseconds >= 35 &&
                        Conceal(now, outputLead);
                }

                var candidate = _packets.First();
                var due = clock.AudioDue(candidate.Value.Stamp, now);
                // Null means the clock cannot place the stamp. On the first such pop after
                // alignment, the jitter buffer is refilled from every queued frame, with keys
                // truncated back to 16 bits.
                if (due is null)
                {
                    if (_aligned)
                    {
                        _aligned = false;
                        _fallback =
                            new(Math.Max(60, clock.RecoveryReserveMilliseconds));
                        foreach (var buffered in _packets)
                        {
                            _fallback.Push((ushort)buffered.Key, buffered.Value.Bytes);
                        }
                    }

                    return PopFallback(now, out bytes, out recovery);
                }

                _aligned = true;
                // With a recovery reserve, a gap before the candidate means the caller waits,
                // unless empty-queue concealment is allowed.
                if (clock.RecoveryReserveMilliseconds > 0 &&
                    !allowEmptyConcealment && _floor is { } reserveFloor &&
                    candidate.Key > reserveFloor + 1)
                {
                    return false;
                }

                // When two or more frames are missing, one is concealed per call; if concealment
                // is refused, the candidate is handled normally.
                if (_floor is { } fec && candidate.Key > fec + 2 &&
                    Conceal(now, outputLead))
                {
                    return true;
                }

                if (_floor is { } same && candidate.Key == same + 2 &&
                    _lastStamp is { } previousStamp &&
                    candidate.Value.Stamp - previousStamp == 1920)
                {
                    var missingStamp = previousStamp + 960;
                    var missingDue = clock.AudioDue(missingStamp, now);
                    if (missingDue > now + outputLead)
                    {
                        return false;
                    }

                    // Inside the 20 ms window before the output point, the candidate's bytes go
                    // out as recovery for the missing slot and the candidate stays queued. The
                    // floor moves past the gap, so the next call plays the candidate.
                    if (missingDue >= now + outputLead - 20)
                    {
                        _floor = _floor is { } missingFloor ? missingFloor + 1 : null;
                        _lastStamp = missingStamp;
                        recovery = candidate.Value.Bytes;
                        LatenessMilliseconds = 0;
                        return true;
                    }
                }

                // Not yet due, so wait. The exception is the contiguous next frame (floor + 1,
                // stamp + 960), which may play up to 20 ms early when empty concealment is
                // allowed.
                if (due > now + outputLead)
                {
                    if (allowEmptyConcealment && _floor is { } fallbackFloor &&
                        candidate.Key == fallbackFloor + 1 &&
                        _lastStamp is { } fallbackStamp &&
                        candidate.Value.Stamp - fallbackStamp == 960 &&
                        due <= now + outputLead + 20)
                    {
                        // Play the contiguous packet up to 20 ms early when waiting would add audible silence.
                    }
                    else
                    {
                        return false;
                    }

                    ContinuityAdvances++;
                }

            _packets.Remove(candidate.Key);
            _floor = candidate.Key;
            _lastStamp = candidate.Value.Stamp;
            _concealedRun = 0;
            bytes = candidate.Value.Bytes;
            // With now 1000, lead 40 and due 1010, lateness is 30 ms, which is above 20, so the
            // frame counts as late.
            LatenessMilliseconds = Math.Max(
                0, now + outputLead - due.Value);
            late = LatenessMilliseconds > 20;
            // A straggler owns its media window; counting both would corrupt continuity accounting.
            if (late)
            {
                LatePackets++;
            }
            else
            {
                PlayedPackets++;
                MaxDeliverySkew = Math.Max(
                    MaxDeliverySkew,
                    now + outputLead - due.Value);
            }

            return true;
            }
        }

        /// <summary>
        /// Skips one expected frame without audio by advancing the floor and the predicted stamp.
        /// It does so only if fewer than 5 frames were skipped in a row and the slot's due time
        /// falls within 20 ms before the output point.
        /// </summary>
        bool Conceal(double now, double outputLead)
        {
            if (_concealedRun >= 5 ||
                _floor is null || _lastStamp is not { } previousStamp)
            {
                return false;
            }

            const uint Increment = 960;
            var missingStamp = unchecked(previousStamp + Increment);
            var missingDue = clock.AudioDue(missingStamp, now);
            if (missingDue is null)
            {
                return false;
            }

            if (missingDue > now + outputLead ||
                missingDue < now + outputLead - 20)
            {
                return false;
            }

            _floor++;
            _lastStamp = missingStamp;
            _concealedRun++;
            ConcealedPackets++;
            LatenessMilliseconds = 0;
            return true;
        }

        bool PopFallback(double now, out byte[]? bytes, out byte[]? recovery)
        {
            bytes = recovery = null;
            if (now < _fallbackNextAt)
            {
                return false;
            }

            var popped = _fallback.TryPop(out bytes, out recovery, true);
            if (popped)
            {
                // Keeps the cadence when less than 80 ms behind, otherwise restarts from now. With
                // next 100, now 130 gives 120, while now 200 gives 220.
                _fallbackNextAt = _fallbackNextAt > 0 && now - _fallbackNextAt < 80
                    ? _fallbackNextAt + 20
                    : now + 20;
                if (_fallback.LastPoppedSequence is { } falbackSequence &&
                    _latest is { } latest)
                {
                    // Unwraps the jitter buffer's last sequence the same way Push does, then drops
                    // queued frames at or below it, so a return to the clock path does not replay
                    // them.
                    _floor = latest + unchecked((short)(falbackSequence - (ushort)latest));
                    foreach (var stale in _packets.Keys.TakeWhile(k => k <= _floor).ToArray())
                    {
                        _packets.Remove(stale);
                    }
                }
            }

            return popped;
        }
    }
}
