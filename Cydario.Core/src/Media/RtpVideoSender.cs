/*
 * Turns H.264 Annex B frames into RTP payloads and paces them onto a SIPSorcery video stream. Send
 * packetizes a frame and queues its packets under one lock. The scheduler's repeated Drain calls
 * then spend byte budgets to send queued originals and retransmissions alternately. OnReport reads
 * RTCP: loss reports start a pacing backoff, picture loss and FIR requests raise
 * KeyframeRequested, and NACKs queue resends from a cache of recently sent packets. Overruns and
 * BeginEncoder discard queued frames and refuse new ones until a keyframe. Dispose stops all of
 * this and unhooks from the stream and the scheduler.
 */
using System.Buffers.Binary;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using SIPSorcery.Net;

namespace Cydario.Core.Media;

/// <summary>
/// Queues, cache, budgets and counters are read and written only under _gate, so Send, Drain,
/// OnReport and Statistics can interleave.
/// </summary>
public sealed class RtpVideoSender : IDisposable
{
    private readonly VideoStream _stream;
    private readonly object _gate = new();
    /// <summary>
    /// Maps sent sequence numbers to their packets for retransmission; _order records insertion
    /// order so Drain can evict entries beyond the newest 4096.
    /// </summary>
    private readonly Dictionary<ushort, Cached> _cache = [];
    private readonly Queue<ushort> _order = new();
    /// <summary>
    /// The RTP timestamp starts at a random value and advances by each frame's duration, including
    /// frames that are later dropped.
    /// </summary>
    private uint _timestamp = (uint)Random.Shared.NextInt64(uint.MaxValue);
    private bool _closed;
    private readonly MediaSendScheduler _scheduler;
    private readonly bool _ownsScheduler;
    private readonly IDisposable _registration;
    private readonly MediaSampleClock _sampleClock = new();
    /// <summary>
    /// Packets waiting to go out, in send order; Created is when the packet was queued.
    /// </summary>
    private readonly Queue<(byte[] Payload, uint Timestamp, int Marker, long Created, ulong CaptureTime, int Width, int Height)> _pending = new();
    /// <summary>
    /// Sequence numbers waiting to be resent; _retryQueued keeps each one in this queue at most
    /// once, and _repairQueuedBytes totals its Bytes.
    /// </summary>
    private readonly Queue<(ushort Sequence, int Bytes, long Created, int OriginalKbps)> _retries = new();
    /// <summary>
    /// Counts queued repairs by the target rate in force when each packet was first sent.
    /// </summary>
    private readonly SortedDictionary<int, int> _repairRates = [];
    private readonly HashSet<ushort> _retryQueued = [];
    private int _repairQueuedBytes;
    /// <summary>
    /// Byte totals count each packet's payload plus a fixed 52 bytes.
    /// </summary>
    private int _pendingBytes;
    public event Action? KeyframeRequested;

    public int TargetKbps
    {
        get => Volatile.Read(ref _targetKbps);
        // Clamped to 500–24,000 kbps; volatile access lets callers set it without taking _gate.
        set => Volatile.Write(ref _targetKbps, Math.Clamp(value, 500, 24_000));
    }

    public long DroppedFrames { get; private set; }
    public long RetransmittedPackets { get; private set; }
    /// <summary>
    /// Both are clamped where they are used: the retransmit interval to 60–500 ms and the repair
    /// window to 450–1200 ms.
    /// </summary>
    public int RetransmitIntervalMs { get; set; } = 100;
    public int RepairWindowMs { get; set; } = 900;
    public VideoSendStatistics Statistics
    {
        get
        {
            lock (_gate)
            {
                // Frame times older than a second are pruned first, so the snapshot's frame count
                // covers the last second; the minimum queue age covers the last two seconds of
                // samples.
                var now = Environment.TickCount64;
                while (_frameTimes.TryPeek(out var time) && now - time >= 1000) _frameTimes.Dequeue();
                return new(_sentFrames, _sentBytes, DroppedFrames, RetransmittedPackets, _pendingBytes,
                    _pending.TryPeek(out var item) ? now - item.Created : 0, _maxQueueMs, _frameTimes.Count,
                    _requestedRepairs, _originalPackets, _queueSamples.Count == 0 ? 0 : _queueSamples.Min(s => s.Item2),
                    _queueOverruns, _payloadBytes, _maxBurstBytes, _maxPacingGap, _keyframeRequests,
                    _retries.Count, _expiredRepairs, _maxRepairQueueMs, _repairPayloadBytes)
                { Width = _sentWidth, Height = _sentHeight };
            }
        }
    }
    private readonly Queue<long> _frameTimes = new();
    private readonly Queue<(long Time, long QueueMs)> _queueSamples = new();

    /// <summary>
    /// Subscribes to RTCP reports and registers Drain with the scheduler; a scheduler created here
    /// is owned and disposed along with this sender.
    /// </summary>
    public RtpVideoSender(VideoStream stream, int pacingIntervalMilliseconds = 1, MediaSendScheduler? scheduler = null)
    {
        _stream = stream;
        stream.OnReceiveReportByIndex += OnReport;
        _ownsScheduler = scheduler is null;
        _scheduler = scheduler ?? new MediaSendScheduler();
        _registration = _scheduler.Register(Drain);
    }

    /// <summary>
    /// Splits an Annex B frame at 00 00 01 and 00 00 00 01 start codes and yields payloads of at
    /// most 1100 bytes. Bytes before the first start code are not sent, and a frame with no start
    /// code yields nothing.
    /// </summary>
    public static IEnumerable<byte[]> Packetize(byte[] frame)
    {
        List<(int StartCode, int Prefix)> starts = [];
        for (int i = 0; i + 3 < frame.Length; i++)
        {
            if (frame[i] != 0 || frame[i + 1] != 0) continue;
            // Skipping past the start code keeps its zeros from being matched again.
            if (frame[i + 2] == 1) { starts.Add((i, 3)); i += 2; continue; }
            if (frame[i + 2] == 0 && frame[i + 3] == 1) { starts.Add((i, 4)); i += 3; }
        }
        for (int n = 0; n < starts.Count; n++)
        {
            var start = starts[n].StartCode + starts[n].Prefix;
            var end = n + 1 < starts.Count ? starts[n + 1].StartCode : frame.Length;
            // Empty NAL units, such as back-to-back start codes, are skipped.
            if (end <= start) continue;
            // Units of up to 1100 bytes go whole or grouped into STAP-A; larger ones are
            // fragmented as FU-A.
            if (end - start <= 1100)
            {
                // Greedily takes this unit and the ones after it while each has a single-NAL type
                // (1–23) and the aggregate stays within 1100 bytes. The aggregate is one header
                // byte plus a two-byte length and the data per unit; units of 20 and 30 bytes give
                // 1 + 22 + 32 = 55.
                int groupEnd = n, stap = 1;
                while (groupEnd < starts.Count)
                {
                    var nextStart = starts[groupEnd].StartCode + starts[groupEnd].Prefix;
                    var nextEnd = groupEnd + 1 < starts.Count ? starts[groupEnd + 1].StartCode : frame.Length;
                    if (nextEnd <= nextStart) break;
                    int type = frame[nextStart] & 0x1F;
                    if (type is < 1 or > 23 || stap + 2 + nextEnd - nextStart > 1100) break;
                    stap += 2 + nextEnd - nextStart; groupEnd++;
                }
                // With fewer than two units a STAP-A header would only add overhead. The unit is
                // then sent alone, which also happens when its own type is outside 1–23.
                if (groupEnd - n < 2) { yield return frame[start..end]; continue; }
                // n is moved to the last unit packed so that the outer loop resumes after the
                // group.
                var packet = new byte[stap]; int offset = 1, nri = 0, f = 0; for (int i = n; i < groupEnd; i++)
                {
                    var s = starts[i].StartCode + starts[i].Prefix; var e = i + 1 < starts.Count ? starts[i + 1].StartCode : frame.Length;
                    // The STAP-A header carries type 24, the highest NRI among its units and any
                    // set F bit.
                    nri = Math.Max(nri, frame[s] & 0x60); f |= frame[s] & 0x80; BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(offset), (ushort)(e - s));
                    offset += 2; Buffer.BlockCopy(frame, s, packet, offset, e - s); offset += e - s;
                } packet[0] = (byte)(f | nri | 24); n = groupEnd - 1; yield return packet;
            }
            else
            {
                // The one-byte NAL header is dropped and rebuilt in each fragment's two header
                // bytes. Each fragment therefore carries at most 1098 bytes, split as evenly as
                // possible: a 2501-byte unit leaves 2500 bytes, giving 3 fragments of 834, 833 and
                // 833.
                var bytes = end - start - 1; var fragments = (bytes + 1097) / 1098; var size = bytes / fragments; var extra = bytes % fragments;
                var offset = start + 1; for (int fragment = 0; fragment < fragments; fragment++)
                {
                    var count = size + (fragment < extra ? 1 : 0); var packet = new byte[count + 2];
                    // The FU indicator keeps the F and NRI bits with type 28. The FU header keeps
                    // the original type, sets the start bit on the first fragment and the end bit
                    // on the last.
                    packet[0] = (byte)((frame[start] & 0xE0) | 28);
                    packet[1] = (byte)((frame[start] & 0x1F) | (offset == start + 1 ? 0x80 : 0) | (offset + count == end ? 0x40 : 0));
                    Buffer.BlockCopy(frame, offset, packet, 2, count);
                    yield return packet;
                    offset += count;
                }
            }
        }
    }

    /// <summary>
    /// Frame dimensions are recorded as zero on this path.
    /// </summary>
    public void Send(uint duration, byte[] frame)
    {
        Send(duration, frame, 0, 0);
    }

    internal void Send(uint duration, byte[] frame, int width, int height)
    {
        // Packetizing happens before the lock is taken, so it does not hold up Drain.
        var packets = Packetize(frame).ToArray();
        lock (_gate)
        {
            if (_closed) return;
            _timestamp += duration;
            // Capture time comes from a sample clock advanced by the same duration at 90 kHz.
            var captureTime = _sampleClock.Next(duration, 90000, CaptureTimeExtension.SampleTime);
            var keyframe = VideoDecoder.IsKeyframe(frame);
            // An overrun means more than half a second of target-rate bytes is queued and the
            // oldest packet has waited over 500 ms. At 8000 kbps the limit is 8000 * 1000 / 8 / 2
            // = 500,000 bytes.
            if (_pendingBytes > TargetKbps * 1000 / 8 / 2 && _pending.TryPeek(out var oldest) && Environment.TickCount64 - oldest.Created > 500)
            {
                _queueOverruns++;
                // Only packets of the frame already partly sent are kept, so that frame goes out
                // complete. Every other queued frame is counted once as dropped, by its distinct
                // timestamp.
                var current = _pending.Where(packet => packet.Timestamp == _inFlightTimestamp).ToArray();
                DroppedFrames += _pending.Where(packet => packet.Timestamp != _inFlightTimestamp).Select(packet => packet.Timestamp).Distinct().Count();
                _pending.Clear(); _pendingBytes = 0;
                foreach (var packet in current) { _pending.Enqueue(packet); _pendingBytes += packet.Payload.Length + 52; }
                _waitingKeyframe = true;
            }
            // A frame that triggers an overrun is still accepted if it is itself a keyframe.
            if (_waitingKeyframe && !keyframe) { DroppedFrames++; return; }
            _waitingKeyframe = false;
            for (int i = 0; i < packets.Length; i++)
            {
                // Only a frame's last packet gets the marker; every packet keeps the frame's
                // timestamp, capture time and size.
                _pending.Enqueue((packets[i], _timestamp, i == packets.Length - 1 ? 1 : 0, Environment.TickCount64, captureTime, width, height));
                _pendingBytes += packets[i].Length + 52;
            }
        }
    }

    private void OnReport(int index, IPEndPoint? source, SDPMediaTypesEnum kind, RTCPCompoundPacket report)
    {
        lock (_gate)
        {
            // A loss fraction of 5/256 or more on this sender's SSRC clears the scheduler debt and
            // blocks new debt and borrowing until 5000 pacing-clock units from now.
            foreach (var reception in report.ReceiverReport?.ReceptionReports ?? [])
                if (reception.SSRC == _stream.LocalTrack.Ssrc && reception.FractionLost >= 5)
                {
                    _schedulerDebtBytes = 0;
                    _lossBackoffUntil = VideoPacingTimer.Now + 5000;
                }
        }
        var feedback = report.Feedback; if (feedback is null) return;
        // data[1] is the RTCP packet type and the low five bits of data[0] are the feedback
        // format; 12 bytes cover the header, sender SSRC and media SSRC.
        var data = feedback.GetBytes(); if (data.Length < 12) return;
        var count = data[0] & 31; var forWire = feedback.MediaSSRC == _stream.LocalTrack.Ssrc;
        // For FIR (payload-specific format 4), this sender may also be named in any 8-byte entry
        // after the header.
        if (data[1] == 206 && count == 4)
            for (int offset = 12; offset + 8 <= data.Length; offset += 8)
                forWire |= BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(offset)) == _stream.LocalTrack.Ssrc;
        // Only picture loss (206/1), FIR (206/4) and generic NACK (205/1) addressed to this SSRC
        // are acted on.
        if (!forWire || (data[1] == 206 && count is not (1 or 4))) return;
        if (data[1] == 206)
        {
            lock (_gate)
            {
                var now = VideoPacingTimer.Now;
                // Keyframe requests within 333 of the last accepted one are ignored. The event is
                // raised after _gate is released, so handlers do not run while holding it.
                if (_closed || (_lastKeyframeRequest.HasValue && now - _lastKeyframeRequest < 333)) return;
                _lastKeyframeRequest = now;
                _keyframeRequests++;
            }
            KeyframeRequested?.Invoke();
            return;
        }
        if (data.Length < 16 || data[1] != 205 || count != 1) return;
        lock (_gate)
        {
            if (_closed) return;
            int packetEnd = data.Length;
            // When the padding bit is set, the last byte gives the padding length, and a zero or
            // oversized value rejects the whole message.
            if ((data[0] & 0x20) != 0)
            {
                byte padding = data[^1];
                if (padding == 0 || padding > packetEnd - 12) return;
                packetEnd -= padding;
            }
            // Each 4-byte entry names a lost packet and a 16-bit mask for the next 16, where bit k
            // means first + k + 1 was lost. For example, first 100 with mask 0b101 retries 100,
            // 101 and 103; sequence sums wrap at 65535.
            for (int offset = 12; offset + 4 <= packetEnd; offset += 4)
            {
                var first = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(offset));
                var mask = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(offset + 2));
                Retry(first);
                for (int bit = 0; bit < 16; bit++) if ((mask & (1 << bit)) != 0) Retry((ushort)(first + bit + 1));
            }
        }
    }

    /// <summary>
    /// Queues a cached packet for resend unless it is past the repair window, was resent within the
    /// retransmit interval, or has already been resent five times. A sequence already in the queue
    /// is not added twice.
    /// </summary>
    private void Retry(ushort sequence)
    {
        var now = Environment.TickCount64;
        if (!_cache.TryGetValue(sequence, out var item) || now - item.Created > Math.Clamp(RepairWindowMs, 450, 1200) || now - item.LastRetry < Math.Clamp(RetransmitIntervalMs, 60, 500) || item.Retries >= 5) return;
        // _requestedRepairs counts each packet once, however often it is requested.
        if (!item.Requested) { item.Requested = true; _requestedRepairs++; }
        if (_retryQueued.Add(sequence))
        {
            item.RepairQueuedAt = now; var bytes = item.Payload.Length + 52; _retries.Enqueue((sequence, bytes, item.Created, item.OriginalKbps)); _repairQueuedBytes += bytes;
            // The rate count rises only when the sequence enters the queue, matching the single
            // decrement in DequeueRepair.
            _repairRates[item.OriginalKbps] = _repairRates.GetValueOrDefault(item.OriginalKbps) + 1;
        }
    }

    /// <summary>
    /// Removes the head repair and undoes its byte total, dedupe entry and rate count. Drain
    /// removes repairs only through here, which keeps these in step.
    /// </summary>
    private void DequeueRepair()
    {
        var dequeued = _retries.Dequeue(); _repairQueuedBytes -= dequeued.Bytes; _retryQueued.Remove(dequeued.Sequence);
        var remaining = _repairRates[dequeued.OriginalKbps] - 1; if (remaining == 0) _repairRates.Remove(dequeued.OriginalKbps); else _repairRates[dequeued.OriginalKbps] = remaining;
    }

    /// <summary>
    /// Originals spend the main budget first. When it is empty they may borrow from the repair
    /// budget, but only while scheduler debt remains, no repairs are waiting and no loss backoff is
    /// running. Borrowed bytes reduce the debt.
    /// </summary>
    private bool SpendOriginal(int bytes)
    {
        if (_budget.TrySpend(bytes)) return true;
        if (_schedulerDebtBytes <= 0 || _retries.Count > 0 || VideoPacingTimer.Now < _lossBackoffUntil || !_repairBudget.TrySpend(bytes)) return false;
        _schedulerDebtBytes = Math.Max(0, _schedulerDebtBytes - bytes); return true;
    }

    /// <summary>
    /// Applies the same discard as an overrun in Send, but unconditionally and without counting an
    /// overrun: the partly sent frame is kept and later frames wait for a keyframe.
    /// </summary>
    public void BeginEncoder()
    {
        lock (_gate)
        {
            var current = _pending.Where(packet => packet.Timestamp == _inFlightTimestamp).ToArray();
            DroppedFrames += _pending.Where(packet => packet.Timestamp != _inFlightTimestamp).Select(packet => packet.Timestamp).Distinct().Count();
            _pending.Clear(); _pendingBytes = 0;
            foreach (var packet in current) { _pending.Enqueue(packet); _pendingBytes += packet.Payload.Length + 52; }
            _waitingKeyframe = true;
        }
    }

    private bool _waitingKeyframe;
    /// <summary>
    /// Timestamp of a frame whose packets have started going out but whose last packet has not;
    /// null between frames.
    /// </summary>
    private uint? _inFlightTimestamp;
    private readonly VideoSendBudget _budget = new(1.06);
    private readonly VideoSendBudget _repairBudget = new(0.15);
    private long _lastPacingAt;
    private long _maxPacingGap;
    private long _maxBurstBytes;
    /// <summary>
    /// Bytes the sender fell behind because Drain ran late; it is added in Drain and paid down in
    /// SpendOriginal.
    /// </summary>
    private double _schedulerDebtBytes;
    private long _lossBackoffUntil;
    private long? _lastKeyframeRequest;
    private long _keyframeRequests;
    private int _targetKbps = 8000;
    private long _requestedRepairs;
    private long _expiredRepairs;
    private long _maxRepairQueueMs;
    private long _queueOverruns;
    private long _sentFrames;
    private long _sentBytes;
    private long _maxQueueMs;
    private long _originalPackets;
    private long _payloadBytes;
    private long _repairPayloadBytes;
    private int _sentWidth;
    private int _sentHeight;
    private long _lastQueueSample;

    /// <summary>
    /// Runs on each scheduler call. It refills both budgets, discards expired repairs, then sends
    /// originals and repairs alternately until neither budget allows the next one.
    /// </summary>
    private void Drain()
    {
        lock (_gate)
        {
            if (_closed) return;
            var now = Environment.TickCount64;
            // Samples the oldest queued packet's age at most every 10 ms and keeps two seconds of
            // samples.
            if (now - _lastQueueSample >= 10)
            {
                _lastQueueSample = now;
                _queueSamples.Enqueue((now, _pending.TryPeek(out var pending) ? now - pending.Created : 0));
                while (_queueSamples.TryPeek(out var sample) && now - sample.Time > 2000) _queueSamples.Dequeue();
            }
            var time = VideoPacingTimer.Now;
            if (_lastPacingAt != 0 && _pending.Count > 0)
            {
                var gap = time - _lastPacingAt;
                _maxPacingGap = Math.Max(_maxPacingGap, gap);
                // A late call with data waiting adds (gap − 5) × TargetKbps / 8 bytes of debt,
                // capped at 200 × TargetKbps / 8. At 8000 kbps a gap of 30 adds 25 × 1000 = 25,000
                // bytes, and the cap is 200,000.
                if (gap > 20 && time >= _lossBackoffUntil)
                    _schedulerDebtBytes = Math.Min(TargetKbps / 8.0 * 200, _schedulerDebtBytes + (gap - 5) * TargetKbps / 8.0);
            }
            // With nothing queued there is nothing to catch up on, so the debt is cleared.
            if (_pending.Count == 0) _schedulerDebtBytes = 0;
            _lastPacingAt = time; var burstStart = _sentBytes;
            _budget.Refill(time, TargetKbps);
            // Repairs whose packet has left the cache or aged past the repair window are removed
            // from the head and counted as expired.
            while (_retries.TryPeek(out var expired) && (!_cache.ContainsKey(expired.Sequence) || now - expired.Created > Math.Clamp(RepairWindowMs, 450, 1200)))
            { _expiredRepairs++; DequeueRepair(); }
            // Repairs are paced at no less than the highest rate their packets were first sent at,
            // so lowering the target does not slow them.
            var repairFloor = Math.Max(TargetKbps, _repairRates.Count == 0 ? 0 : _repairRates.Last().Key);
            double urgency = 0.15;
            // Urgency compares the bytes per ms the queued repairs need, to finish 450 ms after
            // the oldest was created (at least 20 ms), with the floor rate's bytes per ms, clamped
            // to 0.15–0.6. For 30,000 bytes, an oldest repair 250 ms old and a floor of 8000 kbps:
            // 30000 / 200 / 1000 = 0.15.
            if (_retries.TryPeek(out var earliestRepair))
            {
                var deadline = Math.Max(20, 450 - (Environment.TickCount64 - earliestRepair.Created));
                urgency = Math.Clamp(_repairQueuedBytes / (double)deadline / (repairFloor / 8.0), 0.15, 0.6);
            }
            _repairBudget.Refill(time, repairFloor, urgency);
            // Each pass tries one original and one repair, and the loop stops when neither went
            // out. A head repair that cannot be afforded holds back the repairs behind it.
            while (_pending.Count > 0 || _retries.Count > 0)
            {
                var sent = false;
                if (_pending.TryPeek(out var pending) && SpendOriginal(pending.Payload.Length + 52))
                {
                    _pending.Dequeue(); _pendingBytes -= pending.Payload.Length + 52;
                    _inFlightTimestamp = pending.Marker == 1 ? null : pending.Timestamp;
                    // Sequence numbers are taken only at send time, so dropped packets leave no
                    // gaps.
                    var sequence = _stream.LocalTrack!.GetNextSeqNum();
                    var cached = new Cached(pending.Payload, pending.Timestamp, pending.Marker, Environment.TickCount64, pending.CaptureTime, TargetKbps);
                    // Only the 4096 most recently sent sequences stay cached; older ones can no
                    // longer be repaired.
                    _cache[sequence] = cached; _order.Enqueue(sequence);
                    while (_order.Count > 4096) _cache.Remove(_order.Dequeue());
                    // The abs-capture-time extension, if the track has one, is set before each
                    // send so the packet carries its frame's capture time.
                    _stream.LocalTrack.HeaderExtensions.Values.FirstOrDefault(e => e.Uri == "http://www.webrtc.org/experiments/rtp-hdrext/abs-capture-time")?.Set(cached.CaptureTime);
                    _stream.SendRtpRaw(cached.Payload, cached.Timestamp, cached.Marker, 102, sequence);
                    _originalPackets++; _sentBytes += cached.Payload.Length + 52; _payloadBytes += cached.Payload.Length;
                    _maxQueueMs = Math.Max(_maxQueueMs, Environment.TickCount64 - pending.Created);
                    // Frame statistics and the reported size update when a frame's last packet
                    // goes out.
                    if (cached.Marker == 1)
                    {
                        _sentWidth = pending.Width; _sentHeight = pending.Height;
                        _sentFrames++; var completed = Environment.TickCount64; _frameTimes.Enqueue(completed);
                        while (_frameTimes.TryPeek(out var oldest) && completed - oldest >= 1000) _frameTimes.Dequeue();
                    }
                    sent = true;
                }
                if (_retries.TryPeek(out var repair))
                {
                    var (sequence, _, _, _) = repair;
                    // An expired repair found here is discarded and the loop starts another pass.
                    if (!_cache.TryGetValue(sequence, out var item) || Environment.TickCount64 - item.Created > Math.Clamp(RepairWindowMs, 450, 1200))
                    { _expiredRepairs++; DequeueRepair(); continue; }
                    // A repair resends the cached payload with its original sequence number,
                    // timestamp, marker and capture time.
                    if (_repairBudget.TrySpend(item.Payload.Length + 52))
                    {
                        DequeueRepair(); _maxRepairQueueMs = Math.Max(_maxRepairQueueMs, Environment.TickCount64 - item.RepairQueuedAt);
                        item.LastRetry = Environment.TickCount64; item.Retries++; _stream.LocalTrack!.HeaderExtensions.Values.FirstOrDefault(e => e.Uri == "http://www.webrtc.org/experiments/rtp-hdrext/abs-capture-time")?.Set(item.CaptureTime);
                        _stream.SendRtpRaw(item.Payload, item.Timestamp, item.Marker, 102, sequence);
                        _sentBytes += item.Payload.Length + 52; _payloadBytes += item.Payload.Length; _repairPayloadBytes += item.Payload.Length; RetransmittedPackets++;
                        sent = true;
                    }
                }
                if (!sent) break;
            }
            _maxBurstBytes = Math.Max(_maxBurstBytes, _sentBytes - burstStart);
        }
    }

    /// <summary>
    /// Calls after the first do nothing; once _closed is set, Send, OnReport and Drain return
    /// without work. The registration is disposed outside the lock, and the scheduler only if this
    /// sender created it.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_closed) return;
            _closed = true;
            _pending.Clear();
            _retries.Clear();
            _repairQueuedBytes = 0;
            _retryQueued.Clear();
            _repairRates.Clear();
            _cache.Clear(); _order.Clear(); _stream.OnReceiveReportByIndex -= OnReport;
        }
        _registration.Dispose();
        if (_ownsScheduler) _scheduler.Dispose();
    }

    /// <summary>
    /// A record class, so changes made to the retry fields through a dictionary lookup persist in
    /// the cache; OriginalKbps is the target rate at first send.
    /// </summary>
    private sealed record Cached(byte[] Payload, uint Timestamp, int Marker, long Created, ulong CaptureTime, int OriginalKbps)
    {
        public long LastRetry;
        public long RepairQueuedAt;
        public int Retries;
        public bool Requested;
    }
}
