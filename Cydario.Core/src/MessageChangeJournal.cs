/*
 * Keeps per-message history only while at least one read lease is open, so a list fetched during
 * that read can be patched with later edits, deletions, attachment lists and reply counts.
 * BeginRead captures the current revision, and every record call raises the revision before
 * storing, so later changes always rank above the lease. Reconcile applies the rows newer than a
 * given revision to fetched rows. Disposing a lease prunes whatever every remaining read has
 * already seen.
 */
using System.Text.Json.Nodes;

namespace Cydario.Core;

/// <summary>
/// Records visible message mutations while reads are open, so that a snapshot
/// taken during a reconnect can be merged with changes made after the read began.
/// </summary>
public sealed class MessageChangeJournal
{
    /// <summary>
    /// Passing Revision as since to Reconcile applies exactly the changes recorded after this read
    /// began.
    /// </summary>
    public sealed class ReadLease(MessageChangeJournal owner, long ticket, long revision) : IDisposable
    {
        public long Revision { get; } = revision;
        public void Dispose()
        {
            owner._reads.Remove(ticket);
            // Prunes rows that all remaining reads already saw: with reads begun at 4 and 9 open,
            // closing the 9 prunes rows at 4 or below, and closing the last read prunes through
            // the current revision, emptying all history.
            owner.Prune(owner._reads.Count == 0 ? owner.Revision : owner._reads.Values.Min());
        }
    }

    /// <summary>
    /// Keyed by message id, so only the latest change per message survives; a null Message marks a
    /// deletion.
    /// </summary>
    readonly Dictionary<int, (long Revision, int Channel, JsonNode? Message, bool IsNew)> _changes = [];
    /// <summary>
    /// Maps each lease ticket to the revision at which that read began.
    /// </summary>
    readonly Dictionary<long, long> _reads = [];
    readonly Dictionary<int, (long Revision, int Channel, JsonArray Files)> _attachmentChanges = [];
    readonly Dictionary<int, (long Revision, int Channel, int Count)> _replyCounts = [];
    long _ticket;

    public long Revision { get; private set; }

    public event Action<int, int, JsonNode?>? Changed;
    public event Action<int, int, JsonArray>? AttachmentsChanged;

    /// <summary>Returns attachment files only when every entry is file-backed.</summary>
    public static JsonArray? CompleteAttachmentFiles(JsonNode message)
    {
        // An entry counts when it is an object whose nested file object, or the entry itself when
        // it has none, has a positive id; an empty array counts as complete, and a missing files
        // value gives null.
        var files = message["files"] as JsonArray;
        return files?.All(entry => entry is JsonObject o && Json.Int((o["file"] as JsonObject ?? o)["id"]) > 0) == true
            ? files : null;
    }

    /// <summary>Returns the update; when it lacks a complete attachment list,
    /// the existing message's files are kept.</summary>
    public static JsonNode MergeAttachmentUpdate(JsonNode existing, JsonNode update)
    {
        // A complete update is returned as is, not copied.
        if (CompleteAttachmentFiles(update) != null) return update;
        var merged = update.DeepClone();
        // When the existing message has no files, the merged message gets files set to null.
        merged["files"] = existing["files"]?.DeepClone();
        return merged;
    }

    public ReadLease BeginRead()
    {
        long ticket = ++_ticket;
        _reads[ticket] = Revision;
        return new(this, ticket, Revision);
    }

    /// <summary>Records a message change (null for a deletion) while reads are
    /// open, then raises <see cref="Changed"/>.</summary>
    public void Record(int channel, int id, JsonNode? message, bool isNew = false)
    {
        // Raised first so the stored row's revision exceeds every open lease's revision.
        Revision++;
        // Without an open read no history is retained.
        if (_reads.Count > 0)
        {
            // A deletion or a complete attachment list supersedes an earlier attachment update.
            if (message == null || CompleteAttachmentFiles(message) != null) _attachmentChanges.Remove(id);
            // A deletion or a message carrying its own reply count supersedes an earlier count.
            if (message == null || message["replyCount"] is JsonValue) _replyCounts.Remove(id);
            // Deletions, complete messages and first changes replace the history row.
            if (message == null || CompleteAttachmentFiles(message) != null ||
                !_changes.TryGetValue(id, out var previous) || previous.Channel != channel)
                _changes[id] = (Revision, channel, message?.DeepClone(), isNew);
            // Otherwise the update keeps the files of the previously recorded message.
            else if (previous.Message != null)
                _changes[id] = (Revision, channel, MergeAttachmentUpdate(previous.Message, message), previous.IsNew);
        }
        // Listeners get the caller's node, not the stored copy, and are notified whether or not
        // history was kept.
        Changed?.Invoke(channel, id, message);
    }

    /// <summary>Records an authoritative, immutable complete attachment list.</summary>
    public void RecordAttachments(int channel, int id, JsonArray files)
    {
        Revision++;
        // The stored array is a clone, while the event receives the caller's array.
        if (_reads.Count > 0) _attachmentChanges[id] = (Revision, channel, (JsonArray)files.DeepClone());
        AttachmentsChanged?.Invoke(channel, id, files);
    }

    /// <summary>Records an authoritative reply count while reads are open.</summary>
    public void RecordReplyCount(int channel, int id, int count)
    {
        Revision++;
        // Raises no event; the count reaches lists only through Reconcile.
        if (_reads.Count > 0) _replyCounts[id] = (Revision, channel, count);
    }

    public IEnumerable<JsonNode> Reconcile(int channel, long since,
        IEnumerable<JsonNode> rows, int? parent = null, bool includeNew = true)
    {
        // Rows are cloned so patching never touches the caller's nodes; duplicate ids in rows make
        // ToDictionary throw.
        Dictionary<int, JsonNode> messages = rows.ToDictionary(m => Json.Int(m["id"]), m => m.DeepClone());
        // With since 4, a change stored at revision 5 applies and one at 4 is skipped as already
        // present in rows.
        foreach (var (id, item) in _changes.Where(p => p.Value.Channel == channel && p.Value.Revision > since))
        {
            var (_, _, message, isNew) = item;
            if (message == null) messages.Remove(id);
            else if (Json.Int(message["parentMessageId"]) == (parent ?? 0))
            {
                // A loaded row takes the newer message but keeps its files unless the change has a
                // complete list; an unloaded message is added only when includeNew is set and it
                // is new or complete, so a partial edit never creates a row. Results are cloned so
                // returned nodes stay detached from journal history.
                if (messages.TryGetValue(id, out var merged))
                    messages[id] = MergeAttachmentUpdate(merged, message).DeepClone();
                else if (includeNew && (isNew || CompleteAttachmentFiles(message) != null))
                    messages[id] = message.DeepClone();
            }
        }
        // Applied after edits so authoritative files and counts override whatever an edit carried;
        // files are cloned because a JSON node can have only one parent.
        foreach (var (id, item) in _attachmentChanges)
        {
            var (_, itemChannel, files) = item;
            if (itemChannel == channel && item.Revision > since &&
                messages.TryGetValue(id, out var message))
                message["files"] = files.DeepClone();
        }
        foreach (var (id, item) in _replyCounts)
        {
            var (_, itemChannel, count) = item;
            if (itemChannel == channel && item.Revision > since &&
                messages.TryGetValue(id, out var message))
                message["replyCount"] = count;
        }
        // Quotes of messages deleted after the read began are cleared.
        foreach (var message in messages.Values)
            if (_changes.TryGetValue(Json.Int(message["replyToMessageId"]), out var quote) &&
                quote.Channel == channel && quote.Revision > since && quote.Message == null)
                message["replyTo"] = null;
        // Ties in createdAt are broken by id, so the order does not depend on row order.
        return messages.Values.OrderBy(p => Json.Long(p["createdAt"]))
            .ThenBy(p => Json.Int(p["id"]));
    }

    /// <summary>
    /// Drops every row recorded at or before through from all three maps.
    /// </summary>
    void Prune(long through)
    {
        foreach (var id in _changes.Where(p => p.Value.Revision <= through).Select(p => p.Key).ToArray())
            _changes.Remove(id);
        foreach (var id in _attachmentChanges.Where(p => p.Value.Revision <= through).Select(p => p.Key).ToArray())
            _attachmentChanges.Remove(id);
        foreach (var id in _replyCounts.Where(p => p.Value.Revision <= through).Select(p => p.Key).ToArray())
            _replyCounts.Remove(id);
    }

    /// <summary>
    /// Open reads stay open, and the revision still advances.
    /// </summary>
    public void InvalidateChannel(int channel)
    {
        foreach (var id in _changes.Where(pair => pair.Value.Channel == channel).Select(pair => pair.Key).ToArray()) _changes.Remove(id);
        foreach (var id in _attachmentChanges.Where(pair => pair.Value.Channel == channel).Select(pair => pair.Key).ToArray()) _attachmentChanges.Remove(id);
        foreach (var id in _replyCounts.Where(pair => pair.Value.Channel == channel).Select(pair => pair.Key).ToArray()) _replyCounts.Remove(id);
        Revision++;
    }

    /// <summary>Drops all history and open reads and advances the revision.</summary>
    public void Clear()
    {
        // A lease still held after this finds no ticket when disposed and prunes through the
        // current revision.
        _changes.Clear(); _attachmentChanges.Clear(); _replyCounts.Clear(); _reads.Clear(); Revision++;
    }
}
