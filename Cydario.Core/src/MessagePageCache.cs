/*
 * Keeps at most a few newest-message pages per account, keyed by channel, with a
 * least-recently-used stamp per entry and a running character total. Get and Put copy pages in and
 * out so callers never share a stored node.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Cydario.Core;

/// <summary>Small account-scoped cache for newest-message pages. It is safe for
/// UI use: callers receive clones, old pages are evicted by both count and size,
/// and account changes discard every cached page before network state changes.</summary>
public sealed class MessagePageCache
{
    /// <summary>
    /// Used is a stamp from _clock, bumped on every read or write; the lowest stamp is evicted
    /// first.
    /// </summary>
    private readonly Dictionary<int, (JsonNode Page, int Characters, long Used)> _pages = new();
    private readonly int _capacity;
    private readonly int _maxCharacters;
    private string _scope = "";
    private long _clock;
    /// <summary>
    /// Sum of the Characters of every stored page; Invalidate and Clear keep it in step.
    /// </summary>
    private int _characters;

    public MessagePageCache(int capacity = 8, int maxCharacters = 2_000_000)
    {
        _capacity = capacity;
        _maxCharacters = maxCharacters;
    }

    public void SetAccount(string server, int userId)
    {
        // Trailing slashes are trimmed so "host/" and "host" map to the same scope; any other
        // change clears every page.
        var scope = server.TrimEnd('/') + ":" + userId;
        if (_scope == scope) return;
        Clear();
        _scope = scope;
    }

    public void Clear()
    {
        _pages.Clear();
        _characters = 0;
    }
    public void Invalidate(int channelId)
    {
        if (_pages.Remove(channelId, out var removed)) _characters -= removed.Characters;
    }

    public JsonNode? Get(int channelId)
    {
        if (!_pages.TryGetValue(channelId, out var page)) return null;
        _pages[channelId] = (page.Page, page.Characters, ++_clock);
        return page.Page.DeepClone();
    }

    public void Put(int channelId, JsonNode page)
    {
        // The old copy is removed first so its size is not counted against the new one.
        Invalidate(channelId);
        var characters = page.ToJsonString().Length;
        // Pages over the size limit or with more than 300 messages are not stored, and a capacity
        // of 0 or below stores nothing.
        if (_capacity <= 0 || characters > _maxCharacters ||
            Json.Arr(page["messages"]).Count > 300) return;
        // Least recently used pages are evicted until there is both a free slot and room for the
        // new page's characters.
        while (_pages.Count > 0 && (_pages.Count >= _capacity || _characters + characters > _maxCharacters))
        {
            var key = _pages.MinBy(p => p.Value.Used).Key;
            Invalidate(key);
        }
        _pages[channelId] = (page.DeepClone(), characters, ++_clock);
        _characters += characters;
    }
}
