/*
 * Caches one message page per channel for a single account. When either the page count or the
 * total JSON character size would exceed its limit, it evicts the least recently used pages. Get
 * and Put deep-clone, so callers never share nodes with the cache. SetAccount clears everything
 * when the server or user changes.
 */
using System.Text.Json.Nodes;

namespace Cydario.Core;

/// <summary>Bounded character-budgeted page cache that values deep snapshots
/// rather than transferring ownership of mutable UI JSON trees.</summary>
public sealed class MessagePageCache(int capacity = 8, int maxCharacters = 2_000_000)
{
    private readonly Dictionary<int, (JsonNode Page, int Characters, long Stamp)> _pages = [];
    private string _scope = "";
    private long _clock;
    private int _characters;

    public void SetAccount(string server, int userId)
    {
        var scope = server.TrimEnd('/') + ":" + userId;
        if (_scope == scope) return;
        Clear();
        _scope = scope;
    }

    public void Clear() { _pages.Clear(); _characters = 0; }

    public void Invalidate(int channelId)
    {
        if (_pages.Remove(channelId, out var old)) _characters -= old.Characters;
    }

    public JsonNode? Get(int channelId)
    {
        if (!_pages.TryGetValue(channelId, out var entry)) return null;
        // A fresh stamp from the increasing clock marks the entry as most recently used for
        // eviction.
        _pages[channelId] = (entry.Page, entry.Characters, ++_clock);
        return entry.Page.DeepClone();
    }

    public void Put(int channelId, JsonNode page)
    {
        Invalidate(channelId);
        var characters = page.ToJsonString().Length;
        // Pages over the character limit or with more than 300 messages are not cached, and the
        // Invalidate call above has already removed any older copy.
        if (capacity <= 0 || characters > maxCharacters ||
            Json.Arr(page["messages"]).Count > 300) return;
        // Evicts the oldest stamp until there is room, e.g. with capacity 8 and 8 pages held, one
        // is removed before the insert.
        while (_pages.Count > 0 && (_pages.Count >= capacity || _characters + characters > maxCharacters))
        {
            Invalidate(_pages.MinBy(p => p.Value.Stamp).Key);
        }
        _pages[channelId] = (page.DeepClone(), characters, ++_clock);
        _characters += characters;
    }
}
