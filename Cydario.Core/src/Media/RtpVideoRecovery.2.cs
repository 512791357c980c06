/*
 * Reorders incoming RTP video packets by sequence number, feeds them in order to an H.264
 * assembler, and raises Frame for each completed frame. Packets wait in _pending until the gap
 * before them fills. Push and a 40 ms timer both run Drain under _gate, so gaps are handled even
 * when no packets arrive. Once the oldest waiting packet has aged, Drain first tries to jump ahead
 * to a complete keyframe with SPS/PPS available; after the repair window it gives up on the gap
 * and reports a loss. Open gaps are reported through Missing and MissingBatch at most once every
 * 60 ms, after a short reorder grace.
 */
using System.Buffers.Binary;
namespace Cydario.Core.Media;

public sealed class RtpVideoRecovery : IDisposable
{
    readonly object _gate = new();
    readonly H264RtpAssembler _assembler = new();
    readonly H264DecoderConfiguration _configuration = new();
    /// <summary>
    /// Packets held until their sequence number is the next expected one, with their arrival time;
    /// that time drives keyframe scans and giving up on a gap.
    /// </summary>
    readonly Dictionary<ushort, (byte[] Packet, long QueuedAt)> _pending = [];
    /// <summary>
    /// Gap sequence numbers and when each was first noticed; a gap is not NACKed until it has been
    /// open for the reorder grace.
    /// </summary>
    readonly Dictionary<ushort, long> _missingSince = [];
    readonly System.Threading.ITimer _timer;
    readonly System.TimeProvider _time;
    public int RepairWindowMs { get; set; } = 650;
    public int ReorderGraceMs { get; set; } = 20;
    /// <summary>
    /// Next sequence number to hand to the assembler; the first packet Push accepts sets it.
    /// </summary>
    ushort? _expected;
    long? _lastNack;
    long? _lastKeyframeScan;
    long _frames, _losses, _nacks, _keyframeAdvances, _packets, _latePackets, _duplicates;
    long? _lastPacketAt;
    double _maxPacketGap;
    bool _closed;
    public string Diagnostics
    {
        get
        {
            lock (_gate)
                return $"assembled={_frames}, losses={_losses}, NACK={_nacks}, pending={_pending.Count}, keyframeAdvances={_keyframeAdvances}, packets={_packets}, latePackets={_latePackets}, duplicates={_duplicates}, maxPacketGap={_maxPacketGap:F1}ms";
        }
    }
    public event Action<uint, byte[]>? Frame;
    public event Action? FrameLost;
    public event Action<ushort>? Missing;
    public event Action<ushort, ushort>? MissingBatch;
    public RtpVideoRecovery(System.TimeProvider? time = null)
    {
        _time = time ?? System.TimeProvider.System;
        // Assembler losses are counted in _losses together with the gaps Drain skips.
        _assembler.FrameLost += () => { _losses++; FrameLost?.Invoke(); };
        // The periodic drain lets time-based recovery and NACKs happen while the stream is idle;
        // exceptions are logged rather than leaving the callback.
        _timer = _time.CreateTimer(_ =>
        {
            try
            {
                lock (_gate)
                    if (!_closed)
                        Drain();
            }
            catch (Exception ex)
            {
                AppLog.Write("video-recovery", ex.Message);
            }
        }, null, TimeSpan.FromMilliseconds(40), TimeSpan.FromMilliseconds(40));
    }
    public void Push(byte[] packet)
    {
        // Shorter than the 12-byte fixed RTP header, which holds the sequence number at bytes 2–3.
        if (packet.Length < 12) return;
        lock (_gate)
        {
            if (_closed) return;
            var arrived = _time.GetTimestamp();
            _packets++;
            if (_lastPacketAt is { } previous)
                _maxPacketGap = Math.Max(_maxPacketGap, _time.GetElapsedTime(previous, arrived).TotalMilliseconds);
            _lastPacketAt = arrived;
            var seq = BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(2));
            var expected = _expected ??= seq;
            // The signed 16-bit distance handles wraparound: with expected 65535, seq 0 gives 1
            // and counts as ahead; up to 32768 behind counts as already passed and is dropped.
            if ((short)(seq - expected) < 0) { _latePackets++; return; }
            // A duplicate keeps the first copy.
            if (!_pending.TryAdd(seq, (packet, arrived))) _duplicates++;
            _missingSince.Remove(seq);
            // Gap marking: with expected 10 and seq 13, it marks 10, 11 and 12 with this arrival
            // time unless they are already marked, up to 2048 numbers.
            if (ReorderGraceMs > 0)
                for (int offset = 0; offset < Math.Min(2048, (int)(ushort)(seq - expected)); offset++)
                {
                    var missing = (ushort)(expected + offset);
                    if (!_pending.ContainsKey(missing)) _missingSince.TryAdd(missing, arrived);
                }
            Drain();
        }
    }
    void Drain()
    {
        if (_expected is null) return;
        long now;
        while (true)
        {
            // Event handlers are invoked from this loop while _gate is held.
            while (_pending.Remove(_expected.Value, out var packet))
            {
                _expected = (ushort)(_expected.Value + 1);
                var assembled = _assembler.Push(packet.Packet);
                if (assembled is not var (timestamp, frame)) continue;
                // Frames carrying SPS (7) or PPS (8) update the stored configuration that keyframe
                // jumps rely on.
                if (HasNal(frame, 7) || HasNal(frame, 8)) _configuration.Observe(frame);
                _frames++;
                Frame?.Invoke(timestamp, frame);
            }
            // With nothing waiting there is no gap, so nothing is NACKed.
            if (_pending.Count == 0) { _missingSince.Clear(); return; }
            now = _time.GetTimestamp();
            // The nearest waiting packet ahead of _expected, with wraparound: expected 65534 and
            // pending {1, 3} give 1.
            var first = _pending.Keys.MinBy(seq => (ushort)(seq - _expected.Value));
            var oldest = _pending.Values.Min(packet => packet.QueuedAt);
            var age = _time.GetElapsedTime(oldest, now);
            // A keyframe jump is tried once the oldest packet has waited 40 ms, and at most every
            // 20 ms.
            if (age.TotalMilliseconds >= 40 && (_lastKeyframeScan is not { } lastScan || _time.GetElapsedTime(lastScan, now).TotalMilliseconds >= 20))
            {
                _lastKeyframeScan = now;
                if (AdvanceToKeyframe()) continue;
            }
            age = _time.GetElapsedTime(oldest, now);
            // Waits RepairWindowMs clamped to 450–1000 ms (2000 becomes 1000), or gives up at once
            // beyond 2048 waiting packets; _expected then skips to first and older gap marks are
            // dropped.
            if (age.TotalMilliseconds >= Math.Clamp(RepairWindowMs, 450, 1000) || _pending.Count > 2048)
            {
                _losses++; FrameLost?.Invoke();
                _expected = first;
                foreach (var seq in _missingSince.Keys.Where(seq => (short)(seq - first) < 0).ToArray())
                    _missingSince.Remove(seq);
                continue;
            }
            break;
        }
        // One NACK pass per 60 ms at most; _lastNack changes only when something was reported.
        if (_lastNack is { } last && _time.GetElapsedTime(last, now).TotalMilliseconds < 60) return;
        // The scan reaches the farthest waiting packet, at most 2048 numbers ahead.
        var horizon = Math.Min(2048, (int)_pending.Keys.Max(seq => (ushort)(seq - _expected.Value)));
        ushort? baseSequence = null;
        ushort mask = 0;
        int reports = 0;
        // Emits one generic NACK entry, a base sequence plus a 16-bit mask where bit i means
        // base+i+1 is missing; Missing also fires once per sequence.
        void FlushBatch()
        {
            if (baseSequence is not { } baseValue) return;
            _nacks++;
            reports++;
            MissingBatch?.Invoke(baseValue, mask);
            Missing?.Invoke(baseValue);
            for (int i = 0; i < 16; i++) if ((mask & (1 << i)) != 0)
                Missing?.Invoke((ushort)(baseValue + i + 1));
            baseSequence = null;
            mask = 0;
        }
        for (int offset = 0; offset < horizon; offset++)
        {
            var seq = (ushort)(_expected.Value + offset);
            if (_pending.ContainsKey(seq)) continue;
            // Gaps younger than the grace, which is never over 20 ms, are skipped as likely
            // reordering.
            if (ReorderGraceMs > 0 && _missingSince.TryGetValue(seq, out var seen) &&
                _time.GetElapsedTime(seen, now).TotalMilliseconds < Math.Clamp(ReorderGraceMs, 0, 20))
                continue;
            // Example: base 100 with 101–104 missing gives mask 0x000F; 117 is 17 past the base
            // and starts a new batch. A pass emits at most 16 batches.
            if (baseSequence is { } batchBase && (ushort)(seq - batchBase) > 16) FlushBatch();
            if (reports >= 16) break;
            if (baseSequence is { } start)
                mask |= (ushort)(1 << ((ushort)(seq - start) - 1));
            else baseSequence = seq;
        }
        FlushBatch();
        if (reports > 0) _lastNack = now;
    }
    bool AdvanceToKeyframe()
    {
        // Groups waiting packets by RTP timestamp (bytes 4–7), ordered by distance from _expected,
        // so each group holds one frame's packets.
        foreach (var group in _pending.OrderBy(p => (ushort)(p.Key - _expected!.Value))
                     .ToArray().GroupBy(p => BinaryPrimitives.ReadUInt32BigEndian(p.Value.Packet.AsSpan(4))))
        {
            var packets = group.ToArray();
            // The group's last packet must carry the RTP marker bit that ends a frame.
            if ((packets[^1].Value.Packet[1] & 0x80) == 0) continue;
            // A separate assembler tests whether the group yields a whole frame without touching
            // _assembler's state.
            var probe = new H264RtpAssembler();
            bool damaged = false;
            byte[]? complete = null;
            probe.FrameLost += () => damaged = true;
            foreach (var item in packets)
            {
                var assembled = probe.Push(item.Value.Packet);
                if (assembled is var (_, frame)) complete = frame;
            }
                if (damaged || complete is null || !VideoDecoder.IsKeyframe(complete)) continue;
                // The keyframe qualifies if it carries both SPS and PPS or if
                // _configuration.TryRefresh succeeds for it.
                var frameComplete = HasNal(complete, 7) && HasNal(complete, 8) || _configuration.TryRefresh(complete, out _);
                if (!frameComplete) continue;
                // Everything before the keyframe's first packet is discarded; Drain's loop then
                // feeds the group to the real assembler.
                var first = packets[0].Key;
                foreach (var seq in _pending.Keys.Where(s => (short)(s - first) < 0).ToArray())
                    _pending.Remove(seq);
                foreach (var seq in _missingSince.Keys.Where(s => (short)(s - first) < 0).ToArray())
                    _missingSince.Remove(seq);
                _expected = first;
                _keyframeAdvances++;
                return true;
        }
        return false;
    }
    static bool HasNal(ReadOnlySpan<byte> frame, int type)
    {
        // Matches 00 00 01 start codes, which also covers the 4-byte form, and compares the low 5
        // bits of the next byte as the NAL type.
        for (int i = 0; i + 3 < frame.Length; i++)
            if (frame[i] == 0 && frame[i + 1] == 0 && frame[i + 2] == 1 && (frame[i + 3] & 0x1f) == type) return true;
        return false;
    }
    /// <summary>
    /// After this, Push and the timer callback return without doing anything.
    /// </summary>
    public void Dispose() { lock (_gate) { _closed = true; _timer.Dispose(); _pending.Clear(); _missingSince.Clear(); } }
}
