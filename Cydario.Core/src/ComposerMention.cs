/*
 * Moves mention ranges through a text edit, treating the common prefix and suffix of the old and
 * new text as unchanged.
 */
namespace Cydario.Core;

/// <summary>保存临时引用的真实用户 ID；文本替换后完全一致的有效范围才参与发送。</summary>
public sealed record ComposerMention(int Start, int Length, int UserId, string Label, string Kind = "user")
{
    public static ComposerMention[] AfterEdit(string before, string after, IEnumerable<ComposerMention> mentions)
    {
        var start = 0; while (start < before.Length && start < after.Length && before[start] == after[start]) start++;
        var end = before.Length; var newEnd = after.Length;
        while (end > start && newEnd > start && before[end - 1] == after[newEnd - 1]) { end--; newEnd--; }
        var delta = after.Length - before.Length;
        // Mentions before the edit are kept, mentions after it shift by delta, and overlapping
        // ones are dropped. For example, "hi @Ann" becomes "hey @Ann", so delta is 1 and the
        // mention at 3 moves to 4, where it still reads "@Ann".
        return mentions.Select(m => m.Start + m.Length <= start ? m : m.Start >= end ? m with { Start = m.Start + delta } : null!)
            .Where(m => m is not null && m.Start >= 0 && m.Start + m.Length <= after.Length && after.Substring(m.Start, m.Length) == m.Label)
            .Cast<ComposerMention>().ToArray();
    }
}
