/*
 * Buffers outgoing audio packets and releases them at a paced rate. Packets beyond twelve, or
 * older than 240 units of the caller's clock, are dropped and counted in Expired.
 */
namespace Cydario.Core.Media;

public sealed class AudioSendQueue
{
    readonly Queue<Packet> _queue = new();
    long _next;
    public sealed record Packet(byte[] Payload,uint Timestamp,ulong CaptureTime,long At);
    public long Expired { get; private set; }
    public int Count => _queue.Count;
    public void Push(Packet packet)
    {
        _queue.Enqueue(packet);
        while (_queue.Count > 12) { _queue.Dequeue(); Expired++; }
    }
    public Packet? Pop(long now)
    {
        while (_queue.TryPeek(out var packet) && now - packet.At > 240) { _queue.Dequeue(); Expired++; }
        if (now < _next || !_queue.TryDequeue(out var value)) return null;
        var interval = _queue.Count >= 3 ? 18 : 20;
        // The interval shortens to 18 when at least three packets remain queued. The max prevents
        // catch-up bursts after a gap: with _next 100 and now 130, _next becomes 148.
        _next = Math.Max(_next + interval, now + 18);
        return value;
    }
    public void Clear() { _queue.Clear(); _next = 0; }
}
