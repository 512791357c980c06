/*
 * Notification policy: it picks a mode for a channel from settings, checks whether a message
 * qualifies under that mode, and detects a user mention in stored message HTML. Resolve uses Key
 * to look up per-account overrides, then Includes uses its result together with HasMention or
 * reply status.
 */
using System.Globalization;
using HtmlAgilityPack;

namespace Cydario.Core;

/// <summary>Explicit product-level pings suppressed by the member's
/// notification settings. A true field means the corresponding recipient
/// channel is silenced.</summary>
public sealed record GroupMentionSuppression(bool Everyone = false, bool Roles = false);

/// Pure policy rules shared by the desktop shell so the choice between all
/// messages and mentions can be verified without constructing a UI.
public static class MessageNotifications
{
    /// <summary>
    /// Bit 1 always allows. Bit 2 allows unless Roles is suppressed, and bit 4 unless Everyone is.
    /// Source 6 with Roles suppressed still allows through bit 4.
    /// </summary>
    public static bool AllowsMentionSource(int source, GroupMentionSuppression suppression) =>
        (source & 1) != 0 || (source & 2) != 0 && !suppression.Roles || (source & 4) != 0 && !suppression.Everyone;

    public static string Key(Settings settings, int userId, int id, bool channel)
    {
        var origin = Uri.TryCreate(settings.Server, UriKind.Absolute, out var uri)
            ? uri.GetLeftPart(UriPartial.Authority).ToLowerInvariant()
            : settings.Server.Trim();
        return $"{origin}|{userId}|{(channel ? "channel" : "community")}|{id}";
    }

    /// <summary>
    /// Priority: valid channel override, then mute list, then community override (only for
    /// communityId &gt; 0), then a defined default, else All. Enum.IsDefined skips stored values
    /// that no longer name a mode.
    /// </summary>
    public static MessageNotificationMode Resolve(Settings settings, int userId, int communityId, int channelId)
    {
        if (settings.NotificationOverrides.TryGetValue(Key(settings, userId, channelId, true), out var channelMode)
            && Enum.IsDefined(channelMode)) return channelMode;
        if (settings.MutedChannels.Contains(channelId)) return MessageNotificationMode.None;
        if (communityId > 0 && settings.NotificationOverrides.TryGetValue(
            Key(settings, userId, communityId, false), out var communityMode) && Enum.IsDefined(communityMode))
            return communityMode;
        return Enum.IsDefined(settings.DefaultNotificationMode) ? settings.DefaultNotificationMode : MessageNotificationMode.All;
    }

    /// <summary>
    /// Mentions mode needs a mention or a reply; any mode other than All or Mentions never
    /// includes.
    /// </summary>
    public static bool Includes(MessageNotificationMode mode, bool mentioned, bool repliedTo) =>
        mode is MessageNotificationMode.All || mode is MessageNotificationMode.Mentions && (mentioned || repliedTo);

    /// <summary>
    /// An explicit id list decides first. Otherwise the HTML is searched for a user mention span
    /// outside code or pre, and a missing kind counts as user, the same default ToComposer uses.
    /// </summary>
    public static bool HasMention(string content, int userId,
        IEnumerable<int>? mentionedUserIds = null)
    {
        if (userId <= 0) return false;
        if (mentionedUserIds is not null && mentionedUserIds.Contains(userId)) return true;
        if (string.IsNullOrEmpty(content)) return false;
        var document = new HtmlDocument();
        document.LoadHtml(content);
        return document.DocumentNode.Descendants("span").Any(node =>
            node.GetAttributeValue("data-type", "") == "mention"
            && node.GetAttributeValue("data-mention-kind", "user") == "user"
            && node.GetAttributeValue("data-user-id", "") == userId.ToString(CultureInfo.InvariantCulture)
            && !node.Ancestors().Any(parent => parent.Name is "code" or "pre"));
    }
}
