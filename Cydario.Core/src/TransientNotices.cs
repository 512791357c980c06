/*
 * Keeps at most five on-screen notices, timed by caller-supplied millisecond clocks. Adding first
 * drops expired notices, then bumps the count of a notice with the same message and kind instead
 * of adding a duplicate. When the list is full, the oldest notice is evicted.
 */
namespace Cydario.Core;

public sealed record TransientNotice(long Id, string Message, long ExpiresAt, int Count, NoticeKind Kind = NoticeKind.Neutral);

public sealed class TransientNotices
{
    public const long LifetimeMilliseconds = 30_000;
    readonly List<TransientNotice> _items = [];
    long _nextId;

    public IReadOnlyList<TransientNotice> Items => _items;

    public void Add(string message, long now, NoticeKind kind = NoticeKind.Neutral, long? lifetime = null)
    {
        Expire(now);
        var existing = _items.FindIndex(item => item.Message == message && item.Kind == kind);
        if (existing >= 0)
        {
            var item = _items[existing];
            // A repeat keeps the original id and expiry; only Count grows.
            _items[existing] = item with { Count = item.Count + 1 };
            return;
        }
        // With five notices already shown, a sixth distinct one evicts the oldest.
        if (_items.Count == 5) _items.RemoveAt(0);
        _items.Add(new(++_nextId, message, now + (lifetime ?? LifetimeMilliseconds), 1, kind));
    }

    /// <summary>
    /// A notice expires once now reaches ExpiresAt; returns whether any notice was removed.
    /// </summary>
    public bool Expire(long now) => _items.RemoveAll(item => item.ExpiresAt <= now) > 0;
    public void Dismiss(long id) => _items.RemoveAll(item => item.Id == id);
    public void Clear() => _items.Clear();
}
