/*
 * Maps RTP timestamps of one video stream and one audio stream onto a shared local playout clock,
 * so audio plays in step with video. Observe and ObserveReport record capture times taken from NTP
 * values. ScheduleVideo turns each video frame's due time into an offset between capture time and
 * local time, and AudioDue applies that offset to audio stamps. All state sits behind one lock.
 * Audio gets due times only after a video frame is scheduled or a start delay seeds the offset,
 * and ClearAudio and Reset drop the offset so it is rebuilt.
 */
using System;
using System.Collections.Generic;

namespace Cydario.Core.Media;

public sealed class SharedMediaClock
{
    private readonly int _initialAudioDelay;
    private (uint Stamp, double Capture, double Seen)? _video;
    private (uint Stamp, double Capture, double Seen)? _audio;
    private (uint Stamp, double Capture, double Seen)? _videoReport;
    private (uint Stamp, double Capture, double Seen)? _audioReport;
    private bool _usingReports;
    /// <summary>
    /// Local time minus capture time, in milliseconds, so a packet is due at its capture time plus
    /// this value.
    /// </summary>
    private double? _offset;
    private double _scheduledAt;

    public int RecoveryReserveMilliseconds => _initialAudioDelay;

    private readonly object _gate = new();
    /// <summary>
    /// Recent stamp-to-capture maps, each capped at 512 entries, with the order queues evicting the
    /// oldest stamp first. A repeated stamp updates its time without being queued again.
    /// </summary>
    private readonly Dictionary<uint, double> _videoTimes = new();
    private readonly Dictionary<uint, double> _audioTimes = new();
    private readonly Queue<uint> _videoOrder = new();
    private readonly Queue<uint> _audioOrder = new();

    public SharedMediaClock(int initialAudioDelayMilliseconds = 0)
    {
        _initialAudioDelay = Math.Clamp(initialAudioDelayMilliseconds, 0, 500);
    }

    public long AlignedPackets { get; private set; }

    public long VideoSamples { get; private set; }

    public long AudioSamples { get; private set; }

    public void ClearAudio()
    {
        lock (_gate)
        {
            _audio = _audioReport = null;
            _audioTimes.Clear();
            _audioOrder.Clear();
            _offset = null;
            _usingReports = false;
            _scheduledAt = 0;
        }
    }

    public void ObserveReport(bool video, uint stamp, ulong ntp, double now)
    {
        lock (_gate)
        {
            (uint Stamp, double Capture, double Seen) sample = (stamp, CaptureTimeExtension.Milliseconds(ntp), now);
            if (video)
            {
                _videoReport = sample;
                return;
            }
            _audioReport = sample;
        }
    }

    public void Observe(bool video, uint stamp, ulong ntp, double now)
    {
        if (ntp == 0)
        {
            return;
        }

        lock (_gate)
        {
            (uint Stamp, double Capture, double Seen) sample = (stamp, CaptureTimeExtension.Milliseconds(ntp), now);
            var times = video ? _videoTimes : _audioTimes;
            var order = video ? _videoOrder : _audioOrder;
            if (!times.ContainsKey(stamp))
            {
                order.Enqueue(stamp);
            }
            times[stamp] = sample.Capture;
            while (times.Count > 512)
            {
                times.Remove(order.Dequeue());
            }

            if (video)
            {
                _video = sample;
                VideoSamples++;
                return;
            }

            _audio = sample;
            AudioSamples++;
            // Seeds the offset when a start delay is set, so the first audio packet is due that
            // delay from now, for example now+200 with a 200 ms delay, before any video frame is
            // scheduled.
            if (_offset is null && _initialAudioDelay > 0)
            {
                _offset = now + _initialAudioDelay - sample.Capture;
                _scheduledAt = now;
            }
        }
    }

    public void ScheduleVideo(uint stamp, double due, double now)
    {
        lock (_gate)
        {
            // Direct samples are used only while both streams were seen within 2 s. Otherwise the
            // report anchors are used, and these may be up to 15 s old.
            bool useReports = !(_video is { } video && _audio is { } audio && now - video.Seen <= 2000 && now - audio.Seen <= 2000);
            var videoAnchor = useReports ? _videoReport : _video;
            if (videoAnchor is not { } anchor
                || now - anchor.Seen > (useReports ? 15000 : 2000)
                || (useReports ? _audioReport : _audio) is null)
            {
                return;
            }

            _usingReports = useReports;
            double capture = !useReports && _videoTimes.TryGetValue(stamp, out var known)
                ? known
                : anchor.Capture + (int)(stamp - anchor.Stamp) / 90.0;
            double target = due - capture;
            if (_offset is { } offset && (now - _scheduledAt <= 1000 || HasFreshAudio(now)))
            {
                double elapsed = Math.Clamp(now - _scheduledAt, 0, 100);
                // Slews toward the target by at most 2% of the elapsed time when moving later and
                // 4% when moving earlier, with the elapsed time capped at 100 ms. With 50 ms
                // elapsed and a 30 ms gap, the offset moves only 1 ms.
                _offset = offset + Math.Clamp(target - offset, -elapsed * 0.04, elapsed * 0.02);
            }
            else
            {
                // Snaps to the target when there is no offset yet, or when audio is stale and
                // nothing was scheduled for over 1 s.
                _offset = target;
            }
            _scheduledAt = now;
        }
    }

    public double? AudioDue(uint stamp, double now)
    {
        lock (_gate)
        {
            var audioAnchor = _usingReports ? _audioReport : _audio;
            if (_offset is not { } offset
                || audioAnchor is not { } anchor
                || now - anchor.Seen > (_usingReports ? 15000 : 2000))
            {
                return null;
            }

            double capture = !_usingReports && _audioTimes.TryGetValue(stamp, out var known)
                ? known
                : anchor.Capture + (int)(stamp - anchor.Stamp) / 48.0;
            if (now - _scheduledAt > 1000 && !HasFreshAudio(now))
            {
                return null;
            }

            double dueAt = capture + offset;
            // A due time more than 1 s from now returns null rather than being clamped.
            if (Math.Abs(dueAt - now) > 1000)
            {
                return null;
            }

            AlignedPackets++;
            return dueAt;
        }
    }

    private bool HasFreshAudio(double now)
    {
        if (_audio is not { } audio)
        {
            return false;
        }
        double age = now - audio.Seen;
        // A negative age counts as stale.
        return age >= 0 && age <= 500;
    }

    /// <summary>
    /// The sample and alignment counters are left unchanged.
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
            _usingReports = false;
            _scheduledAt = 0;
        }
    }
}
