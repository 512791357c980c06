/*
 * Aligns audio playout with video scheduling by mapping both streams' stamps to NTP milliseconds.
 * Observe records per-stamp mappings and the latest live observation, and ObserveReport stores a
 * separate report-based anchor. ScheduleVideo derives a smoothed offset from a video frame's due
 * time. AudioDue then applies that offset to audio stamps. All state is guarded by one lock.
 */
namespace Cydario.Core.Media;

public sealed class SharedMediaClock
{
    private readonly object _gate = new();
    private readonly Dictionary<uint, double> _videoTimes = new();
    private readonly Dictionary<uint, double> _audioTimes = new();
    private readonly Queue<uint> _videoOrder = new();
    private readonly Queue<uint> _audioOrder = new();
    /// <summary>
    /// Each tuple holds the stamp, its NTP time in milliseconds, and the local time at which it was
    /// observed.
    /// </summary>
    private (uint Stamp, double Millisecond, double LocalMilliseconds)? _video;
    private (uint Stamp, double Millisecond, double LocalMilliseconds)? _audio;
    private (uint Stamp, double Millisecond, double LocalMilliseconds)? _videoReport;
    private (uint Stamp, double Millisecond, double LocalMilliseconds)? _audioReport;
    private bool _usingReports;
    /// <summary>
    /// The offset is local due time minus source NTP time, in milliseconds. Video sets it and audio
    /// reads it.
    /// </summary>
    private double? _offset;
    private double _scheduledAt;
    public long AlignedPackets { get; private set; }
    public long VideoSamples { get; private set; }
    public long AudioSamples { get; private set; }

    /// <summary>
    /// Dropping the offset makes the next ScheduleVideo adopt its measurement outright instead of
    /// slewing toward it.
    /// </summary>
    public void ClearAudio()
    {
        lock (_gate)
        {
            _audio = _audioReport = null;
            _audioTimes.Clear();
            _audioOrder.Clear();
            _offset = null;
        }
    }

    public void ObserveReport(bool video, uint stamp, ulong ntp, double now)
    {
        lock (_gate)
        {
            var observation = (stamp, ntp.Milliseconds(), now);
            if (video) _videoReport = observation;
            else _audioReport = observation;
        }
    }

    public void Observe(bool video, uint stamp, ulong ntp, double now)
    {
        // An NTP value of zero gives no mapping, so it is ignored and the sample counters are not
        // incremented.
        if (ntp == 0) return;
        lock (_gate)
        {
            var observation = (stamp, ntp.Milliseconds(), now);
            var times = video ? _videoTimes : _audioTimes;
            var order = video ? _videoOrder : _audioOrder;
            if (!times.ContainsKey(stamp)) order.Enqueue(stamp);
            times[stamp] = observation.Item2;
            while (times.Count > 512) times.Remove(order.Dequeue());
            if (video)
            {
                _video = observation;
                VideoSamples++;
            }
            else
            {
                _audio = observation;
                AudioSamples++;
            }
        }
    }

    public void ScheduleVideo(uint stamp, double due, double now)
    {
        lock (_gate)
        {
            // The report anchors are used when either live observation is missing or older than
            // 2000 ms; when reports are used they are accepted for up to 15000 ms.
            bool report = _video is not { } video || _audio is not { } audio || now - video.LocalMilliseconds > 2000 || now - audio.LocalMilliseconds > 2000;
            var own = report ? _videoReport : _video;
            if (own is not { } origin || (now - origin.LocalMilliseconds > (report ? 15000 : 2000))) return;
            if ((report ? _audioReport : _audio) is not { } anchor) return;
            _usingReports = report;
            // A video stamp ticks 90 times per millisecond. The unchecked signed cast handles
            // wraparound: stamp 100 after origin 4294967200 gives 196 ticks, which is about 2.18
            // ms.
            var source = !report && _videoTimes.TryGetValue(stamp, out var time) ? time : origin.Millisecond + unchecked((int)(stamp - origin.Stamp)) / 90.0;
            var measured = due - source;
            if (_offset is { } previous && (now - _scheduledAt <= 1000 || HasFreshAudio(now)))
            {
                // Correction is limited to 0.1 ms per elapsed millisecond, capped at 10 ms; for
                // example, 50 ms since the last schedule allows a shift of ±5 ms. When the
                // previous offset is stale, the measurement is adopted directly.
                var allowance = Math.Clamp(now - _scheduledAt, 0, 100) * 0.1;
                _offset = previous + Math.Clamp(measured - previous, -allowance, allowance);
            }
            else _offset = measured;
            _scheduledAt = now;
        }
    }

    public double? AudioDue(uint stamp, double now)
    {
        lock (_gate)
        {
            if (_offset is not { } offset || (_usingReports ? _audioReport : _audio) is not { } anchor || now - anchor.LocalMilliseconds > (_usingReports ? 15000 : 2000)) return null;
            // An audio stamp ticks 48 times per millisecond, using the same wraparound handling as
            // video.
            var source = !_usingReports && _audioTimes.TryGetValue(stamp, out var time) ? time : anchor.Millisecond + unchecked((int)(stamp - anchor.Stamp)) / 48.0;
            if (now - _scheduledAt > 1000 && !HasFreshAudio(now)) return null;
            var presentation = source + offset;
            // A presentation time more than one second from now is treated as unusable and returns
            // null.
            if (Math.Abs(presentation - now) > 1000) return null;
            AlignedPackets++;
            return presentation;
        }
    }

    /// <summary>
    /// Only a live audio observation from the last 0–500 ms counts as fresh.
    /// </summary>
    private bool HasFreshAudio(double now) => _audio is { } audio && now - audio.LocalMilliseconds is >= 0 and <= 500;

    /// <summary>
    /// The sample and aligned-packet counters and the last schedule time survive a reset.
    /// </summary>
    public void Reset()
    {
        lock (_gate)
        {
            _video = _audio = _videoReport = _audioReport = null;
            _videoTimes.Clear();
            _audioTimes.Clear();
            _videoOrder.Clear();
            _audioOrder.Clear();
            _offset = null;
        }
    }
}
