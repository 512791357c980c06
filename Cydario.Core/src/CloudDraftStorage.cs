/*
 * Validates and stores pending cloud drafts in a JsonObject keyed "channelId:parentMessageId",
 * with at most 1000 entries and a combined title and content budget of 1,000,000. Read keeps only
 * well-formed entries and rebuilds each one with a fixed set of fields. TrySet sends its candidate
 * through Read, so a new row passes the same checks before it replaces pending data.
 */
using System.Text.Json.Nodes;

namespace Cydario.Core;

/// <summary>持久化云端草稿；候选值只在完整提交通过后替换原缓存。</summary>
public static class CloudDraftStorage
{
    public const int MaxSerializedBytes = 8 * 1024 * 1024;
    public static bool TrySet(JsonObject pending, string key, JsonObject row)
    {
        // Round-tripping the row through Read validates and normalizes it. A bad field or a key
        // that does not match its ids yields null.
        var clone = Read(new JsonObject { [key] = row.DeepClone() }.ToJsonString())[key] as JsonObject; // clone 前完整校验并计量
        // A new key is refused once 1000 exist, but replacing an existing key is still allowed.
        if (clone is null || (!pending.ContainsKey(key) && pending.Count >= 1000)) return false;
        var total = Json.Str(clone["content"], "").Length + Json.Str(clone["title"], "").Length;
        // The old value under the same key is skipped, because it is being replaced.
        foreach (var item in pending) if (item.Key != key) total += Json.Str(item.Value?["content"], "").Length + Json.Str(item.Value?["title"], "").Length;
        if (total > 1000000) return false;
        pending[key] = clone.DeepClone();
        return true;
    }
    public static JsonObject Read(string serialized)
    {
        var pending = new JsonObject();
        // Oversized text gives an empty result instead of being parsed.
        if (serialized.Length > MaxSerializedBytes) return pending;
        try
        {
            var source = JsonNode.Parse(serialized) as JsonObject;
            if (source is null) return pending;
            var total = 0;
            foreach (var item in source)
            {
                if (pending.Count >= 1000) break;
                if (item.Value is not JsonObject entry ||
                    entry["channelId"] is not JsonValue channelNode || !channelNode.TryGetValue(out int channelId) || channelId <= 0 ||
                    entry["parentMessageId"] is not JsonValue parentNode || !parentNode.TryGetValue(out int parentId) || parentId < 0 ||
                    item.Key != $"{channelId}:{parentId}" ||
                    entry["expectedRevision"] is not JsonValue revisionNode || !revisionNode.TryGetValue(out int revision) || revision < 0 ||
                    entry["content"] is not JsonValue contentNode || !contentNode.TryGetValue(out string? content) ||
                    entry["title"] is not JsonValue titleNode || !titleNode.TryGetValue(out string? title) ||
                    content.Length > 10000 || title.Length > 120) continue;
                // This counts Unicode scalar values, so a surrogate pair counts as one.
                var used = content.EnumerateRunes().Count() + title.EnumerateRunes().Count();
                // An entry that would exceed the budget is skipped, but later, smaller entries can
                // still fit.
                if (total + used > 1000000) continue;
                total += used;
                pending[item.Key] = new JsonObject { ["channelId"] = channelId, ["parentMessageId"] = parentId, ["expectedRevision"] = revision,
                    ["content"] = content, ["title"] = title, ["blocked"] = Json.Bool(entry["blocked"], false) };
            }
        }
        catch (System.Text.Json.JsonException) { return new JsonObject(); }
        return pending;
    }
}
