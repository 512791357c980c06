namespace Cydario.RemoteControl;

/// <summary>
/// In-memory cache of cursor shapes keyed by id. A shape is stored once and then
/// looked up by its id.
/// Bounded: evicts the oldest shape when the cap is reached.
/// </summary>
public sealed class CursorShapeStore
{
    private readonly int capacity;
    private readonly Dictionary<string, CursorShape> _shapes;
    private readonly Queue<string> _order;

    public CursorShapeStore(int capacity = 32)
    {
        this.capacity = capacity;
        _shapes = new Dictionary<string, CursorShape>();
        _order = new Queue<string>();
    }

    public int Count => _shapes.Count;
    public long Received { get; private set; }

    public void Put(CursorShape shape)
    {
        // Counts every call, including replacements, so Received can exceed the number of shapes
        // ever held.
        Received++;
        // A shape id already held is replaced in place without re-queuing, so its eviction slot
        // stays where it was first inserted.
        if (_shapes.ContainsKey(shape.ShapeId)) { _shapes[shape.ShapeId] = shape; return; }
        // A capacity of zero or less still keeps one shape, so the newest shape can always be
        // looked up after Put.
        while (_order.Count >= Math.Max(1, capacity))
            _shapes.Remove(_order.Dequeue());
        _shapes[shape.ShapeId] = shape;
        _order.Enqueue(shape.ShapeId);
    }

    public bool TryGet(string shapeId, out CursorShape shape) => _shapes.TryGetValue(shapeId, out shape!);

    public void Clear()
    {
        _shapes.Clear();
        _order.Clear();
    }
}
