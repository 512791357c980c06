/*
 * Holds the set of bookmarked message ids and one reminder per message, and Apply replaces both as
 * a whole from server arrays. Revision rises only when the content actually changes. A caller can
 * pass the revision it last saw, and the payload is refused if that differs. BookmarkReminder
 * parses each reminder entry and checks its bounds.
 */
using System.Text.Json.Nodes;
using System.Linq;

namespace Cydario.Core;

public sealed class MessageBookmarks
{
    private HashSet<int> _ids = new();
    private Dictionary<int, BookmarkReminder> _reminders = new();
    public long Revision { get; private set; }
    public bool Contains(int id) => _ids.Contains(id);
    public IReadOnlySet<int> Ids => _ids;
    public IReadOnlyDictionary<int, BookmarkReminder> Reminders => _reminders;

    /// <summary>用信任服务器完整替换本地书签与提醒；仅数组形状合法时应用。</summary>
    public bool Apply(JsonNode? ids, long? expectedRevision = null, JsonNode? reminders = null)
    {
        if ((ids is not JsonArray && reminders is not JsonArray) || (expectedRevision is { } expected && expected != Revision)) return false;
        // Non-integer or non-positive entries are dropped, so [3, 0, "x", 5] becomes {3, 5};
        // without an ids array the current set is kept.
        var next = ids is JsonArray values ? values.Select(value => value is JsonValue { } json && json.TryGetValue<int>(out var id) ? id : 0).Where(id => id > 0).ToHashSet() : _ids;
        // Reminders whose ids are outside the new set are discarded, and a repeated messageId
        // keeps its last entry. Without a reminders array, the existing reminders are pruned to
        // the new set.
        var nextReminders = reminders is JsonArray reminderValues
            ? reminderValues.Select(BookmarkReminder.Read).OfType<BookmarkReminder>().Where(r => next.Contains(r.MessageId)).GroupBy(r => r.MessageId).ToDictionary(g => g.Key, g => g.Last())
            : _reminders.Where(p => next.Contains(p.Key)).ToDictionary();
        // Record equality compares reminders by value, so an identical payload returns false and
        // leaves Revision unchanged.
        if (_ids.SetEquals(next) && _reminders.Count == nextReminders.Count && _reminders.All(p => nextReminders.TryGetValue(p.Key, out var value) && value == p.Value)) return false;
        _ids = next; _reminders = nextReminders; Revision++; return true;
    }

}

public sealed record BookmarkReminder(int MessageId, long RemindAt, long? RemindedAt)
{
    public bool Due(long now) => RemindAt <= now;
    public static BookmarkReminder? Read(JsonNode? value)
    {
        if (value is not JsonObject entry || entry["messageId"] is not JsonValue { } id || !id.TryGetValue<int>(out var messageId) || messageId <= 0 || entry["remindAt"] is not JsonValue { } time || !time.TryGetValue<long>(out var remindAt) || remindAt <= 0 || remindAt > 253_402_300_799_999) return null;
        return new(messageId, remindAt, entry["remindedAt"] is JsonValue { } done && done.TryGetValue<long>(out var read) && read > 0 ? read : null);
    }
    /// <summary>装配器与 Core 共用提醒窗口：保持此前 30 天上限。</summary>
    public static void Validate(long? remindAt, long now) { if (remindAt is {} value && (value <= now || value > now + 2_592_000_000)) throw new ArgumentException("提醒时间需在未来 30 天内。"); }
}
