/*
 * Turns a mention count snapshot into totals per type and sums only the types that the group
 * suppression still allows.
 */
using System.Text.Json.Nodes;

namespace Cydario.Core;

/// <summary>mentionReadCounts 仅在 mentionUnread 为正时生效，读取结果只收缩目录总数。</summary>
public static class MentionReadCounts
{
    /// <summary>仅解析官方文档列出的有序提及类型。</summary>
    public static Dictionary<int, int> Parse(JsonObject snapshot)
    {
        var result = new Dictionary<int, int>();
        foreach (var (key, entry) in snapshot)
        {
            // Each key must parse as a type from 1 to 7 and each value as a positive int; any
            // other entry is skipped without error.
            if (entry is JsonValue { } value && int.TryParse(key, out var type) && type is >= 1 and <= 7 &&
                value.TryGetValue<int>(out var count) && count > 0) result[type] = count;
        }
        return result;
    }

    /// <summary>只统计当前群资料中仍活跃且目录未被屏蔽的已识别提及。</summary>
    public static int Effective(IReadOnlyDictionary<int, int> counts, GroupMentionSuppression suppression) =>
        (int)Math.Min(int.MaxValue, counts.Where(pair => MessageNotifications.AllowsMentionSource(pair.Key, suppression))
            .Sum(pair => Math.Max(0, (long)pair.Value)));
}
