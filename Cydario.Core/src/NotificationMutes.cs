/*
 * Decides muting from a JSON object keyed "channel:<id>" or "community:<id>". Each value is null
 * for an open-ended mute, or a long expiry compared against now.
 */
using System.Text.Json.Nodes;

namespace Cydario.Core;

public static class NotificationMutes
{
    public static string Key(int id, bool channel) => (channel ? "channel:" : "community:") + id;
    /// <summary>
    /// A key with a null value is muted indefinitely, and a numeric value mutes only while it is
    /// later than now. Any other value counts as not muted.
    /// </summary>
    public static bool Active(JsonObject mutes, string key, long now) =>
        mutes.TryGetPropertyValue(key, out var value) && (value == null || value is JsonValue jsonValue && jsonValue.TryGetValue(out long until) && until > now);
    public static bool Muted(JsonObject mutes, int channelId, int communityId, long now) =>
        Active(mutes, Key(channelId, true), now) || communityId > 0 && Active(mutes, Key(communityId, false), now);
    /// <summary>
    /// Returns the earliest expiry after now, or 0 if there is none. With expiries 50 and 80 and
    /// now 60, it returns 80.
    /// </summary>
    public static long NextExpiry(JsonObject mutes, long now) =>
        mutes.Select(p => p.Value is JsonValue value && value.TryGetValue(out long until) ? until : 0)
            .Where(until => until > now).DefaultIfEmpty().Min();
    /// <summary>
    /// A mention gets through even when the channel or community is muted.
    /// </summary>
    public static bool AllowsNotification(bool muted, bool mentioned) => !muted || mentioned;
}
