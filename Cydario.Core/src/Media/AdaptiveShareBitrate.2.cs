/*
 * Adapts a screen-share bitrate from periodic sender reports, cutting it under congestion and
 * raising it slowly after sustained clean reports. Observe is fed each stats report; it classifies
 * the report from loss, RTT against a minimum baseline, the share of repair requests, and queue
 * signals. ObserveRepairPressure is a separate, faster path that halves the rate when repair
 * requests build up. Both return a new rate or null. They share _lastChange, _failedRate and
 * _healthySince, so a change made by either path delays and caps the other. The caller reports
 * applied changes through Applied, and it resets or forces rates through NoFeedback, Restore and
 * BeginProbe.
 */
namespace Cydario.Core.Media;

public sealed class AdaptiveShareBitrate
{
    long? _revision;
    long? _lastSample;
    long? _healthySince;
    long? _lastChange;
    int _badReports;
    double? _baselineRtt;
    VideoSendStatistics? _lastSender;
    int? _failedRate;
    long _failedAt;
    readonly Queue<long> _overflowTimes = new();
    VideoSendStatistics? _repairSample;
    long _repairSampleAt;
    int _repairPressureWindows;
    public AdaptiveShareBitrate(int maximumKbps) { MaximumKbps=ShareEncodingProfile.ClampBitrate(maximumKbps); CurrentKbps=ShareEncodingProfile.ClampBitrate(maximumKbps); State="measuring"; }
    public int MaximumKbps { get; }
    public int CurrentKbps { get; private set; }
    public string State { get; private set; }
    public double RepairPressurePercent { get; private set; }
    public int? ObserveRepairPressure(long now, VideoSendStatistics? sender)
    {
        if (sender is null) { ResetRepairPressure(); return null; }
        var previous = _repairSample; var elapsed = now - _repairSampleAt;
        // A baseline older than 2 s, a clock running backwards, or counters that dropped all
        // restart sampling from this report. Windows shorter than 500 ms are skipped without
        // updating the baseline.
        if (previous is null || elapsed > 2000 || elapsed < 0 || sender.OriginalPackets < previous.OriginalPackets || sender.RequestedRepairs < previous.RequestedRepairs) { ResetRepairPressure(); _repairSample = sender; _repairSampleAt = now; return null; }
        if (elapsed < 500) return null; _repairSample = sender; _repairSampleAt = now;
        var packetDelta = sender.OriginalPackets - previous.OriginalPackets; var repairDelta = sender.RequestedRepairs - previous.RequestedRepairs;
        // Fewer than 100 new packets report 0 %. Otherwise, for example, 80 repairs over 200
        // packets gives 40 %.
        RepairPressurePercent = packetDelta < 100 ? 0 : 100d * repairDelta / packetDelta;
        var almostExhausted = sender.PendingRepairs >= 64 || sender.ExpiredRepairs > previous.ExpiredRepairs;
        // Pressure requires at least 64 new repairs, at least 25 % of the packets, and a nearly
        // exhausted repair queue. The queue counts as nearly exhausted when 64 or more repairs are
        // pending or new repairs have expired.
        if (packetDelta < 100 || repairDelta < 64 || RepairPressurePercent < 25 || !almostExhausted)
        {
            _repairPressureWindows = 0;
            return null;
        }
        _healthySince = null; _repairPressureWindows++;
        // Action needs two consecutive pressured windows and at least 2 s since the last change.
        if (_repairPressureWindows < 2 || (_lastChange is long lastChange && now - lastChange < 2000)) return null;
        // Halves the rate, rounds down to 100 and floors at 4000, so 9000 gives 4500 and 7000
        // gives 4000. At 4000 the target equals the current rate, so nothing changes, although
        // State still reads congested.
        State = "congested"; var target = Math.Max(4000, CurrentKbps / 2 / 100 * 100);
        if (target >= CurrentKbps) return null;
        // Records the failed rate so that Observe caps increases below it for the next 60 s.
        _failedRate = CurrentKbps; _failedAt = now; CurrentKbps = target; _lastChange = now; _badReports = 0; _repairPressureWindows = 0;
        return target;
    }
    void ResetRepairPressure() { _repairSample = null; _repairPressureWindows = 0; RepairPressurePercent = 0; }
    /// <summary>
    /// Starts the probe at 4000 and stamps the change time, which restarts the hold-offs on both
    /// reduction paths.
    /// </summary>
    public void BeginProbe(long now) { CurrentKbps = 4000; ResetRepairPressure(); _lastChange=now; State="recovering"; }
    public int? Observe(long now,long revision,double lossPercent,double? rtt,VideoSendStatistics? sender=null,bool allowIncrease=true)
    {
        var lastSender=_lastSender;
        var packetDelta=sender!=null&&lastSender!=null?sender.OriginalPackets-lastSender.OriginalPackets:0;
        // A repeated revision returns before any state changes, so one report is never counted
        // twice.
        if (_revision == revision) return null; _lastSender=sender;
        // Counts only when at least 100 new packets were sent, for example 30 new repairs over 200
        // packets gives 15 %.
        var repairPercent=packetDelta>=100&&sender!=null&&lastSender!=null?100d*Math.Max(0,sender.RequestedRepairs-lastSender.RequestedRepairs)/packetDelta:0;
        var queueDelay=sender?.QueueDelayMs??0;
        var queueFloor=sender?.QueueFloorMs??0;
        var overflowed=sender!=null&&lastSender!=null&&sender.QueueOverruns>lastSender.QueueOverruns;
        // Overflow events are durable even if the browser report sampled the recovered queue.
        if(overflowed)
            for(var overflowIndex=0;overflowIndex<Math.Min(16,sender!.QueueOverruns-lastSender!.QueueOverruns);overflowIndex++)
                _overflowTimes.Enqueue(now);
        while(_overflowTimes.TryPeek(out var oldestOverflow)&&now-oldestOverflow>10000)
            _overflowTimes.Dequeue();
        var repeatedOverflow=_overflowTimes.Count>=2;
        // For example, 15 % repairs with a queue floor of 50 ms is congested, while 6 % needs a
        // floor of 150 ms or an overflow.
        var congested=repairPercent>=12&&(queueFloor>=40||overflowed||repeatedOverflow)||repairPercent>=5&&(queueFloor>=150||overflowed||repeatedOverflow);
        var severe=repairPercent>=20&&(queueFloor>=80||overflowed||repeatedOverflow)||repairPercent>=5&&(queueFloor>=350||overflowed);
        // A gap of more than 15 s between samples discards both streaks.
        if (_lastSample is {} previous && now - previous > 15000) { _healthySince = null; _badReports = 0; }
        // The baseline is the lowest RTT seen in [0, 10000) and never rises.
        _revision = revision; _lastSample = now; if(rtt is >=0 and <10000) _baselineRtt=Math.Min(_baselineRtt??rtt.Value,rtt.Value);
        // A baseline of 50 ms sets the limit at 170 ms, while a baseline of 200 ms sets it at 360
        // ms.
        var badRtt=rtt.HasValue&&_baselineRtt is {} baseline&&rtt.Value>Math.Max(baseline*1.8,baseline+120);
        var bad = congested || lossPercent >= 5 || badRtt;
        var clean=repairPercent<5&&(sender==null||sender.PendingRepairs==0)&&queueFloor<80&&queueDelay<350&&!overflowed&&lossPercent<2&&(rtt is not {} healthyRtt||_baselineRtt is not {} cleanBaseline||!(healthyRtt>cleanBaseline+60));
        if (bad) { _healthySince = null; _badReports++; State="congested";
            // A cut needs two bad reports in a row and at least 8 s since the last change.
            if (_badReports < 2 || (_lastChange is {} earlier && now - earlier < 8000)) return null;
            // Cuts the rate by 30 %, or by 50 % when severe or when loss is at least 15 %, then
            // rounds down to 100 with a floor of 4000. For example, 6000 becomes 4200, or 4000
            // when severe.
            var reduced=Math.Max(4000,(int)(CurrentKbps*(severe||lossPercent>=15?.5:.7)/100)*100);
            if(reduced==CurrentKbps)return null; _failedRate=CurrentKbps;_failedAt=now;CurrentKbps=reduced;_lastChange=now;_badReports=0;return reduced;
        }
        // A report that is neither bad nor clean holds the rate and restarts the clean timer.
        _badReports=0; if(!clean){_healthySince=null;State=CurrentKbps<MaximumKbps?"degraded":"measuring";return null;}
        // Passing allowIncrease false clears the timer, so any increase afterwards needs a fresh
        // 15 s of clean reports.
        State=CurrentKbps<MaximumKbps?"recovering":"stable"; if(!allowIncrease){_healthySince=null;return null;} var healthy=_healthySince??=now;
        if ((now - healthy) < 15000 || CurrentKbps >= MaximumKbps) return null;
        // Within 60 s of a cut, the ceiling is 90 % of the failed rate rounded down to 100, so a
        // failed rate of 8000 gives a ceiling of 7200.
        var ceiling=_failedRate is {} failed&&now-_failedAt<60000?Math.Min(MaximumKbps,Math.Max(4000,failed*9/10/100*100)):MaximumKbps;
        // The step is 20 % with a minimum of 200, or 5 % with a minimum of 100 once the rate
        // reaches 80 % of the last failed rate, even after the 60 s window. For example, a rate of
        // 6000 against a failed rate of 7000 steps by 300.
        var step=_failedRate is {} nearFailure&&CurrentKbps>=nearFailure*.8?Math.Max(100,CurrentKbps/20/100*100):Math.Max(200,CurrentKbps/5/100*100);var target=Math.Min(ceiling,CurrentKbps+step);
        // Restarting _healthySince makes each further step wait another 15 s.
        if (target <= CurrentKbps) return null; CurrentKbps = target; _lastChange = now; _healthySince = now; return CurrentKbps;
    }
    /// <summary>
    /// Drops the sender baseline so the next report is not compared with stale counters.
    /// </summary>
    public void NoFeedback() { State="measuring"; _healthySince=null;_badReports=0; _lastSender=null;ResetRepairPressure(); }
    /// <summary>
    /// The applied sender snapshot becomes the baseline for the next report, and all timers
    /// restart.
    /// </summary>
    public void Applied(long now, VideoSendStatistics sender) { _lastSender=sender;_lastChange=now;_healthySince=null;_badReports=0;ResetRepairPressure(); }
    public void Restore(int bitrate, long now) { CurrentKbps = Math.Clamp(bitrate, 4000, MaximumKbps); _lastChange = now; _healthySince = null; _badReports = 0; ResetRepairPressure(); }
}
