/*
 * Tracks message edits and deletions so that a page read that started before them can be corrected
 * afterward. BeginRead stores the current Revision under a new ticket. Record bumps Revision and,
 * only while some lease is open, keeps a deep copy of the message's latest state, with null
 * meaning deleted. Reconcile overlays changes newer than a given revision onto fetched rows.
 * Disposing a lease prunes changes that no remaining lease can need.
 */
using System.Text.Json.Nodes;

namespace Cydario.Core;

/// <summary>Retains message change evidence only while an older page read
/// remains open.</summary>
public sealed class MessageChangeJournal
{
    /// <summary>
    /// Keyed by message id, so a later change to the same message overwrites the earlier one.
    /// </summary>
    private readonly Dictionary<int, (long Revision, int Channel, JsonNode? Message)> _changes = [];
    private readonly Dictionary<long, long> _reads = [];
    private long _ticket;

    public long Revision { get; private set; }

    public ReadLease BeginRead()
    {
        var ticket = ++_ticket;
        _reads[ticket] = Revision;
        return new ReadLease(this, ticket, Revision);
    }

    public void Record(int channel, int id, JsonNode? message)
    {
        Revision++;
        if (_reads.Count > 0)
        {
            _changes[id] = (Revision, channel, message?.DeepClone());
        }
    }

    public IEnumerable<JsonNode> Reconcile(int channel, long since,
        IEnumerable<JsonNode> rows, int? parent = null, bool includeNew = true)
    {
        var result = rows.ToDictionary(m => Json.Int(m["id"]), m => m.DeepClone());
        // Deletions always drop the row. Edits and new messages apply only when their parent
        // matches the requested thread (0 for top level), and ids not already in the rows apply
        // only when includeNew is set.
        foreach (var (id, change) in _changes.Where(p => p.Value.Channel == channel && p.Value.Revision > since))
        {
            if (change.Message is null)
            {
                result.Remove(id);
            }
            else if (Json.Int(change.Message["parentMessageId"]) == (parent ?? 0) &&
                (includeNew || result.ContainsKey(id)))
            {
                result[id] = change.Message.DeepClone();
            }
        }
        return result.Values.OrderBy(m => Json.Long(m["createdAt"])).ThenBy(m => Json.Int(m["id"]));
    }

    private void Prune(long through)
    {
        foreach (var id in _changes.Where(p => p.Value.Revision <= through).Select(p => p.Key).ToArray())
        {
            _changes.Remove(id);
        }
    }

    public void Clear()
    {
        _changes.Clear();
        _reads.Clear();
        Revision++;
    }

    public sealed class ReadLease(MessageChangeJournal owner, long ticket, long revision) : IDisposable
    {
        public long Revision { get; } = revision;

        public void Dispose()
        {
            owner._reads.Remove(ticket);
            // Keeps changes newer than the oldest open read's starting revision; once no reads
            // remain, everything up to the current revision is dropped.
            owner.Prune(owner._reads.Count == 0 ? owner.Revision : owner._reads.Values.Min());
        }
    }
}
