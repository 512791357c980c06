/*
 * Tracks a screen-share bitrate that cuts and restores keep at or above 1000, cutting it on
 * congestion and raising it in steps after sustained health. Three observers feed it: Observe for
 * receiver reports keyed by revision, ObserveRepairPressure for sender repair counters, and
 * ObserveTransportPressure for queue delay and drops. Each returns the new rate, or null when
 * nothing changes. They share the last-change time, the failed rate and the healthy streak, so a
 * cut from one observer delays cuts from the others, and all now values must come from one clock.
 */
namespace Cydario.Core.Media;

/// Receiver-driven video bitrate policy. It converts monotonic receiver
/// reports and sender statistics into screen-video target bitrates without
/// retaining media.
public sealed class AdaptiveShareBitrate
{
    public AdaptiveShareBitrate(int maximumKbps)
    {
        MaximumKbps = ShareEncodingProfile.ClampBitrate(maximumKbps);
        CurrentKbps = ShareEncodingProfile.ClampBitrate(maximumKbps);
        State = "measuring";
        _overflowTimes = new Queue<long>();
    }

    public int MaximumKbps { get; }
    public int CurrentKbps { get; private set; }
    public string State { get; private set; }
    public double RepairPressurePercent { get; private set; }

    public int? ObserveTransportPressure(long now, double queueDelayMilliseconds, long droppedPackets)
    {
        if (!double.IsFinite(queueDelayMilliseconds) || droppedPackets < 0)
            return null;
        // A missing or out-of-order baseline, one older than 2000, or a drop counter that went
        // backwards only restarts sampling and clears the streak.
        if (_transportSampleAt is not { } sampledAt || now < sampledAt || now - sampledAt > 2000
            || droppedPackets < _transportDropped)
        {
            _transportSampleAt = now;
            _transportDropped = droppedPackets;
            _transportPressureWindows = 0;
            return null;
        }
        // Samples closer than 500 to the baseline are ignored without moving it, so each window
        // spans at least 500.
        if (now - sampledAt < 500)
            return null;
        var dropped = droppedPackets > _transportDropped;
        _transportSampleAt = now;
        _transportDropped = droppedPackets;
        // A window counts as pressured when queue delay reaches 80 ms or any packet was dropped
        // since the baseline.
        if (queueDelayMilliseconds < 80 && !dropped)
        {
            _transportPressureWindows = 0;
            return null;
        }
        _healthySince = null;
        _transportPressureWindows++;
        if (_transportPressureWindows < 2 || _lastChange is { } changed && now - changed < 2000)
            return null;
        // Halves and rounds down to 100 with a 1000 floor: 4500 gives 2200, and at 1000 the result
        // equals the rate, so nothing changes.
        var reduced = Math.Max(1000, CurrentKbps / 2 / 100 * 100);
        if (reduced >= CurrentKbps)
            return null;
        State = "congested";
        _failedRate = CurrentKbps;
        _failedAt = now;
        CurrentKbps = reduced;
        _lastChange = now;
        _badReports = 0;
        _transportPressureWindows = 0;
        return reduced;
    }

    public int? ObserveRepairPressure(long now, VideoSendStatistics? sender)
    {
        if (sender is null)
        {
            ResetRepairPressure();
            return null;
        }
        var previous = _repairSample;
        var elapsed = now - _repairSampleAt;
        if (previous is null || elapsed > 2000 || elapsed < 0
            || sender.OriginalPackets < previous.OriginalPackets
            || sender.RequestedRepairs < previous.RequestedRepairs)
        {
            ResetRepairPressure();
            _repairSample = sender;
            _repairSampleAt = now;
            return null;
        }
        if (elapsed < 500)
            return null;
        _repairSample = sender;
        _repairSampleAt = now;
        // Percent needs at least 20 original packets in the window; e.g. 50 sent and 12 requested
        // is 24%, which still needs 64 pending repairs or new expired repairs to count as
        // overloaded.
        var sent = sender.OriginalPackets - previous.OriginalPackets;
        var requested = sender.RequestedRepairs - previous.RequestedRepairs;
        RepairPressurePercent = sent >= 20 ? 100d * requested / sent : 0;
        var overloaded = sender.PendingRepairs >= 64 || sender.ExpiredRepairs > previous.ExpiredRepairs
            || requested >= 20 && RepairPressurePercent >= 40;
        if (sent < 20 || requested < 8 || RepairPressurePercent < 20 || !overloaded)
        {
            _repairPressureWindows = 0;
            return null;
        }
        _healthySince = null;
        _repairPressureWindows++;
        if (_repairPressureWindows < 2 || _lastChange is { } changed && now - changed < 2000)
            return null;
        State = "congested";
        var reduced = Math.Max(1000, CurrentKbps / 2 / 100 * 100);
        if (reduced >= CurrentKbps)
            return null;
        _failedRate = CurrentKbps;
        _failedAt = now;
        CurrentKbps = reduced;
        _lastChange = now;
        _badReports = 0;
        _repairPressureWindows = 0;
        return reduced;
    }

    private void ResetRepairPressure()
    {
        // Clears both the repair and the transport detectors, so every caller also restarts
        // transport sampling.
        _repairSample = null;
        _repairPressureWindows = 0;
        RepairPressurePercent = 0;
        _transportSampleAt = null;
        _transportPressureWindows = 0;
    }

    public void BeginProbe(long now)
    {
        // Probing restarts at no more than 4000 and counts as a change, so the next cut waits out
        // its cool-down from now.
        CurrentKbps = Math.Min(MaximumKbps, 4000);
        ResetRepairPressure();
        _lastChange = now;
        State = "recovering";
    }

    public int? Observe(long now, long revision, double lossPercent, double? rtt, VideoSendStatistics? sender = null, bool allowIncrease = true)
    {
        var previous = _lastSender;
        var sentPackets = sender is not null && previous is not null
            ? sender.OriginalPackets - previous.OriginalPackets
            : 0;
        // A repeated revision is ignored before the sender snapshot is stored, so the next new
        // report still measures against the older snapshot.
        if (_revision == revision)
            return null;
        _lastSender = sender;
        // Repair percent needs at least 100 sent packets, and a shrinking request counter is
        // clamped to zero.
        var repairPercent = sentPackets >= 100 && sender is not null && previous is not null
            ? 100d * Math.Max(0, sender.RequestedRepairs - previous.RequestedRepairs) / sentPackets
            : 0;
        var queueDelay = sender?.QueueDelayMs ?? 0;
        var queueFloor = sender?.QueueFloorMs ?? 0;
        var overran = sender is not null && previous is not null && sender.QueueOverruns > previous.QueueOverruns;
        if (overran)
        {
            // Each new overrun, at most 16 per report, leaves a timestamp; two or more within
            // 10_000 mark repeated overflow.
            for (var index = 0; index < Math.Min(16, sender!.QueueOverruns - previous!.QueueOverruns); index++)
                _overflowTimes.Enqueue(now);
        }
        while (_overflowTimes.TryPeek(out var overflowAt) && now - overflowAt > 10_000)
            _overflowTimes.Dequeue();
        var repeatedOverflow = _overflowTimes.Count >= 2;
        var repairCongested = repairPercent >= 12 && (queueFloor >= 40 || overran || repeatedOverflow)
            || repairPercent >= 5 && (queueFloor >= 150 || overran || repeatedOverflow);
        var severe = repairPercent >= 20 && (queueFloor >= 80 || overran || repeatedOverflow)
            || repairPercent >= 5 && (queueFloor >= 350 || overran);
        // A gap over 15_000 since the last report forgets both the healthy streak and the
        // bad-report count.
        if (_lastSample is { } lastSample && now - lastSample > 15_000)
        {
            _healthySince = null;
            _badReports = 0;
        }
        _revision = revision;
        _lastSample = now;
        // The RTT baseline is the lowest plausible RTT seen so far and never rises.
        if (rtt is >= 0 and < 10_000)
            _baselineRtt = Math.Min(_baselineRtt ?? rtt.Value, rtt.Value);
        // The RTT threshold is max(1.8 × baseline, baseline + 120): a 50 ms baseline trips above
        // 170, and a 200 ms baseline above 360.
        var congested = repairCongested || lossPercent >= 5 || rtt is { } observedRtt
            && _baselineRtt is { } baseline && observedRtt > Math.Max(baseline * 1.8, baseline + 120);
        var healthy = repairPercent < 5 && (sender is null || sender.PendingRepairs == 0)
            && queueFloor < 80 && queueDelay < 350 && !overran && lossPercent < 2
            && !(rtt is { } currentRtt && _baselineRtt is { } floor && currentRtt > floor + 60);
        if (congested)
        {
            _healthySince = null;
            _badReports++;
            State = "congested";
            // Cuts need two congested reports in a row and 8000 since the last change; while a cut
            // is blocked, the count keeps growing.
            if (_badReports < 2 || _lastChange is { } changed && now - changed < 8000)
                return null;
            // A severe report or 15% loss halves the rate, otherwise 70% is kept, truncated to
            // 100: 2500 becomes 1200 or 1700.
            var candidate = Math.Max(1000, (int)(CurrentKbps * (severe || lossPercent >= 15 ? .5 : .7) / 100) * 100);
            if (candidate == CurrentKbps)
                return null;
            _failedRate = CurrentKbps;
            _failedAt = now;
            CurrentKbps = candidate;
            _lastChange = now;
            _badReports = 0;
            return candidate;
        }
        _badReports = 0;
        if (!healthy)
        {
            _healthySince = null;
            State = CurrentKbps < MaximumKbps ? "degraded" : "measuring";
            return null;
        }
        State = CurrentKbps < MaximumKbps ? "recovering" : "stable";
        if (!allowIncrease)
        {
            _healthySince = null;
            return null;
        }
        _healthySince ??= now;
        // Increases need 15_000 of unbroken health, and the streak restarts after each step.
        if (now - _healthySince.Value < 15_000 || CurrentKbps >= MaximumKbps)
            return null;
        // Within 60_000 of a cut, increases stop at 90% of the rate that failed, rounded down to
        // 100.
        var upperBound = _failedRate is { } limit && now - _failedAt < 60_000
            ? Math.Min(MaximumKbps, Math.Max(1000, limit * 9 / 10 / 100 * 100))
            : MaximumKbps;
        // Near the failed rate steps are 5% (at least 100), otherwise 20% (at least 200): with
        // 3000 failed, 2000 rises to 2400 under the 2700 cap, then by 100 to 2500.
        var step = _failedRate is { } lastLimit && CurrentKbps >= lastLimit * .8
            ? Math.Max(100, CurrentKbps / 20 / 100 * 100)
            : Math.Max(200, CurrentKbps / 5 / 100 * 100);
        var next = Math.Min(upperBound, CurrentKbps + step);
        if (next <= CurrentKbps)
            return null;
        CurrentKbps = next;
        _lastChange = now;
        _healthySince = now;
        return CurrentKbps;
    }

    public void NoFeedback()
    {
        // Forgetting the sender snapshot makes the next Observe skip packet deltas.
        State = "measuring";
        _healthySince = null;
        _badReports = 0;
        _lastSender = null;
        ResetRepairPressure();
    }

    public void Applied(long now, VideoSendStatistics? sender)
    {
        // The snapshot taken when a new rate is applied becomes the baseline, and every cool-down
        // and streak restarts.
        _lastSender = sender;
        _lastChange = now;
        _healthySince = null;
        _badReports = 0;
        ResetRepairPressure();
    }

    public void Restore(int bitrate, long now)
    {
        CurrentKbps = Math.Clamp(bitrate, 1000, MaximumKbps);
        _lastChange = now;
        _healthySince = null;
        _badReports = 0;
        ResetRepairPressure();
    }

    private long? _revision;
    private long? _lastSample;
    private long? _healthySince;
    private long? _lastChange;
    private int _badReports;
    private double? _baselineRtt;
    private VideoSendStatistics? _lastSender;
    /// <summary>
    /// The rate that was just cut from, and when; it caps increases for 60_000 and shrinks step
    /// sizes near it.
    /// </summary>
    private int? _failedRate;
    private long _failedAt;
    private readonly Queue<long> _overflowTimes;
    private VideoSendStatistics? _repairSample;
    private long _repairSampleAt;
    private int _repairPressureWindows;
    private long? _transportSampleAt;
    private long _transportDropped;
    private int _transportPressureWindows;
}
