namespace Cydario.RemoteControl;

/// <summary>
/// The viewer's bounded outgoing input queue, with the limits of <see cref="ControlLimits"/>.
/// A pointer, wheel or ping merges into one of its kind at the tail, so bursts of motion cost one
/// event. Sizes are counted with <see cref="ControlEventCodec.DecodedBytes"/>, the measure the
/// host applies to a batch. The dwell limits are deadlines: a pointer that waited longer is stale,
/// and a reliable event that waited longer means delivery has stalled.
/// </summary>
public sealed class InputBatchQueue
{
    private sealed class Entry(ControlEvent e, long queuedAtMs)
    {
        public ControlEvent Event { get; set; } = e;
        public long QueuedAtMs { get; set; } = queuedAtMs;
    }

    private readonly LinkedList<Entry> _entries = new();
    private int _bytes;
    private long _geomGen = -1;

    /// <summary>Set when an event was refused for space; cleared by a full Drain.</summary>
    public bool Overflow { get; private set; }

    public QueueAdmission Enqueue(long nowMs, ControlEvent e)
    {
        if (Overflow) return QueueAdmission.Overflow;
        // Text is sent in chunks of at most MaxTextBytes; a larger one cannot be sent whole.
        if (ControlEventCodec.TextBytes(e) > ControlLimits.MaxTextBytes)
        {
            Overflow = true;
            return QueueAdmission.Overflow;
        }
        if (e is IGeometryBound bound)
        {
            // Lossy input built against older geometry than input already queued is stale.
            if (bound.GeomGen < _geomGen && !ControlEventCodec.IsReliable(e.Kind))
                return QueueAdmission.DroppedStale;
            _geomGen = Math.Max(_geomGen, bound.GeomGen);
        }
        if (_entries.Last?.Value is { } tail && ControlEventCodec.IsCoalescible(e) && Coalesce(tail, e, nowMs))
            return QueueAdmission.Coalesced;

        var cost = ControlEventCodec.DecodedBytes(e);
        if (_entries.Count + 1 > ControlLimits.MaxQueueEvents || _bytes + cost > ControlLimits.MaxQueueBytes)
        {
            Overflow = true;
            return QueueAdmission.Overflow;
        }
        _entries.AddLast(new Entry(e, nowMs));
        _bytes += cost;
        return QueueAdmission.Accepted;
    }

    /// <summary>
    /// A newer pointer replaces the tail pointer and restarts its age; wheel deltas add up; a ping
    /// takes over the tail ping and widens its reliable range to cover both.
    /// </summary>
    private static bool Coalesce(Entry tail, ControlEvent e, long nowMs)
    {
        switch (tail.Event, e)
        {
            case (PointerEvent, PointerEvent):
                tail.Event = e;
                tail.QueuedAtMs = nowMs;
                return true;
            case (WheelEvent old, WheelEvent w) when old.Precise == w.Precise && old.GeomGen == w.GeomGen:
                tail.Event = w with { DeltaX = old.DeltaX + w.DeltaX, DeltaY = old.DeltaY + w.DeltaY };
                return true;
            case (PingEvent old, PingEvent p) when old.ReliableEnd + 1 == p.ReliableSeq:
                tail.Event = p with { ReliableSeq = old.ReliableSeq, ReliableLastSeq = p.ReliableEnd };
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Due whenever anything is queued: the pump's cadence is the batching window.
    /// </summary>
    public bool ShouldFlush(long nowMs) => _entries.Count > 0;

    /// <summary>True when a reliable event has waited longer than ReliableMaxDwellMs.</summary>
    public bool HasOverdueReliable(long nowMs)
    {
        foreach (var entry in _entries)
        {
            if (ControlEventCodec.IsReliable(entry.Event.Kind)
                && nowMs - entry.QueuedAtMs > ControlLimits.ReliableMaxDwellMs)
                return true;
        }
        return false;
    }

    /// <summary>Drops pointer moves that waited longer than PointerMaxDwellMs; returns how many.</summary>
    public int DropStalePointers(long nowMs)
    {
        var dropped = 0;
        for (var node = _entries.First; node is not null;)
        {
            var next = node.Next;
            if (node.Value.Event is PointerEvent && nowMs - node.Value.QueuedAtMs > ControlLimits.PointerMaxDwellMs)
            {
                _bytes -= ControlEventCodec.DecodedBytes(node.Value.Event);
                _entries.Remove(node);
                dropped++;
            }
            node = next;
        }
        return dropped;
    }

    /// <summary>
    /// Takes queued events in order, up to maxBatchBytes (always at least one). Without a limit
    /// it empties the queue and clears Overflow.
    /// </summary>
    public IReadOnlyList<ControlEvent> Drain(int maxBatchBytes = int.MaxValue)
    {
        var batch = new List<ControlEvent>();
        var bytes = 0;
        while (_entries.First is { } first)
        {
            var cost = ControlEventCodec.DecodedBytes(first.Value.Event);
            if (batch.Count > 0 && bytes + cost > maxBatchBytes) break;
            batch.Add(first.Value.Event);
            bytes += cost;
            _entries.RemoveFirst();
        }
        _bytes -= bytes;
        if (_entries.Count == 0)
        {
            Overflow = false;
            _geomGen = -1;
        }
        return batch;
    }
}
