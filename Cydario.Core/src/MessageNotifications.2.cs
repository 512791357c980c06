/*
 * Decides whether a message should notify the current user. Resolve picks a mode in this order:
 * channel override, muted channel, community override, then the default setting. Override keys
 * combine server authority, user and target, so accounts on different servers stay apart. Includes
 * and HasMention then test that mode against whether the user was mentioned or replied to.
 */
using System.Globalization;
using HtmlAgilityPack;

namespace Cydario.Core;

public sealed record GroupMentionSuppression(bool Everyone = false, bool Roles = false);

public static class MessageNotifications
{
    /// <summary>
    /// Bit 1 always allows the source, bit 2 is blocked by Roles suppression and bit 4 by Everyone
    /// suppression. Example: source 6 with Roles suppressed still passes through bit 4 unless
    /// Everyone is also suppressed.
    /// </summary>
    public static bool AllowsMentionSource(int source, GroupMentionSuppression suppression) =>
        (source & 1) != 0 || (!suppression.Roles && (source & 2) != 0) ||
        (!suppression.Everyone && (source & 4) != 0);

    public static string Key(Settings settings, int userId, int id, bool channel)
    {
        // A parseable server is reduced to its lowercased scheme, host and port, so case or path
        // differences share one key; an unparseable one is used trimmed.
        var authority = Uri.TryCreate(settings.Server, UriKind.Absolute, out var uri)
            ? uri.GetLeftPart(UriPartial.Authority).ToLowerInvariant()
            : settings.Server.Trim();
        return $"{authority}|{userId}|{(channel ? "channel" : "community")}|{id}";
    }

    public static MessageNotificationMode Resolve(Settings settings, int userId, int communityId, int channelId)
    {
        // Stored values that are not defined in the enum are skipped rather than returned.
        if (settings.NotificationOverrides.TryGetValue(Key(settings, userId, channelId, true), out var channel) &&
            Enum.IsDefined(channel)) return channel;
        if (settings.MutedChannels.Contains(channelId)) return MessageNotificationMode.None;
        if (communityId > 0 && settings.NotificationOverrides.TryGetValue(Key(settings, userId, communityId, false), out var community) &&
            Enum.IsDefined(community)) return community;
        return Enum.IsDefined(settings.DefaultNotificationMode) ? settings.DefaultNotificationMode : MessageNotificationMode.All;
    }

    public static bool Includes(MessageNotificationMode mode, bool mentioned, bool repliedTo) =>
        mode == MessageNotificationMode.All || (mode == MessageNotificationMode.Mentions && (mentioned || repliedTo));

    public static bool HasMention(string? content, int userId, IEnumerable<int>? mentionedUserIds = null)
    {
        if (string.IsNullOrEmpty(content) || userId <= 0) return false;
        // An explicit id list short-circuits parsing. Otherwise only user-kind mention spans
        // outside code or pre count, and a span with no data-mention-kind counts as a user
        // mention.
        if (mentionedUserIds?.Contains(userId) == true) return true;
        var document = new HtmlDocument();
        document.LoadHtml(content);
        return document.DocumentNode.Descendants("span").Any(node =>
            node.GetAttributeValue("data-type", "") == "mention" &&
            node.GetAttributeValue("data-mention-kind", "user") == "user" &&
            node.GetAttributeValue("data-user-id", "") == userId.ToString(CultureInfo.InvariantCulture) &&
            !node.Ancestors().Any(parent => parent.Name is "code" or "pre"));
    }
}
