using System.Text.Json.Nodes;
using Cydario.Core;

namespace Cydario.Desktop;

/// <summary>
/// A user's custom status as the server stores it under "customStatus": the text, an optional
/// emoji name, an optional expiry in Unix milliseconds (UTC) and, when the server sends one, the
/// clientStatusHash that a save hands back as the status it replaces.
/// </summary>
internal sealed record CustomStatusValue(string Text, string? Emoji, long? ExpiresAt, string? Hash = null)
{
    /// <summary>
    /// Null when the status is missing, has no text, or has a numeric expiry at or before now (the
    /// same rule TickCustomStatus clears by).
    /// </summary>
    public static CustomStatusValue? Read(JsonNode? raw, long now)
    {
        if (raw is not JsonObject status) return null;
        var text = Json.Str(status["text"], "").Trim();
        if (text.Length == 0) return null;
        long? expiresAt = status["expiresAt"] is JsonValue value && value.TryGetValue<long>(out var at) ? at : null;
        if (expiresAt <= now) return null;
        var emoji = Json.Str(status["emojiName"], "").Trim();
        var hash = Json.Str(status["clientStatusHash"], "");
        return new CustomStatusValue(text, emoji.Length == 0 ? null : emoji, expiresAt, hash.Length == 0 ? null : hash);
    }

    /// <summary>The emoji, when there is one, before the text.</summary>
    public string Display => Emoji is null ? Text : Emoji + " " + Text;
}
