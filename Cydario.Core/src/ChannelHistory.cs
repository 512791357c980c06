/*
 * Keeps a back/forward list of ids, capped at 100, with _position at the current entry or -1 when
 * empty.
 */
namespace Cydario.Core;

/// <summary>频道内跳转历史，支持前进与后退。</summary>
public sealed class ChannelHistory
{
    readonly List<int> _items = [];
    int _position = -1;
    public int? Previous => _position > 0 ? _items[_position - 1] : null;
    public int? Next => _position + 1 < _items.Count ? _items[_position + 1] : null;
    public void Visit(int id)
    {
        // Negative ids are ignored, and so is a repeat of the current id.
        if (id < 0 || (_position >= 0 && _items[_position] == id)) return;
        // A new visit discards any forward entries.
        _items.RemoveRange(_position + 1, _items.Count - _position - 1);
        _items.Add(id);
        if (_items.Count > 100) _items.RemoveAt(0);
        _position = _items.Count - 1;
    }
    public int? Target(bool forward) => forward ? Next : Previous;
    public void Move(bool forward) { if (Target(forward).HasValue) _position += forward ? 1 : -1; }
    public void Clear() { _items.Clear(); _position = -1; }
}
