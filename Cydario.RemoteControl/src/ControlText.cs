/*
 * Splits text into chunks whose UTF-8 byte counts stay within a limit. Each char's cost comes from
 * its code range, and a valid surrogate pair counts as one 4-byte unit that is never split.
 */
using System.Text;

namespace Cydario.RemoteControl;

/// <summary>Shared UTF-8-safe control text: chunks never split a scalar or surrogate pair.</summary>
public static class ControlText
{
    public static int ByteCount(string text) => Encoding.UTF8.GetByteCount(text);

    public static IReadOnlyList<string> Chunk(string text, int maxBytes = 4096)
    {
        if (string.IsNullOrEmpty(text)) return Array.Empty<string>();
        // The floor of 4 guarantees that a 4-byte pair always fits in an empty chunk.
        if (maxBytes < 4) maxBytes = 4;                 // one UTF-8 scalar + surrogate pair margin
        if (Encoding.UTF8.GetByteCount(text) <= maxBytes) return new[] { text };
        var chunks = new List<string>();
        int start = 0, bytes = 0;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            int cost = c < 0x80 ? 1 : c < 0x800 ? 2 : 3;
            bool pair = char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]);
            if (pair) cost = 4;
            // The i > start check keeps every chunk non-empty. Example: "aaaé" with a limit of 4
            // reaches 3 + 2 > 4 and yields "aaa", then "é".
            if (bytes + cost > maxBytes && i > start)
            {
                chunks.Add(text[start..i]);
                start = i;
                bytes = 0;
            }
            if (pair) { i++; bytes += cost; } else bytes += cost;
        }
        if (start < text.Length) chunks.Add(text[start..]);
        return chunks;
    }
}
