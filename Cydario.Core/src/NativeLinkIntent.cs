namespace Cydario.Core;

public sealed class NativeLinkIntent
{
    public const string Prefix = "cydario://link/?url=";
    public const int MaximumBytes = 2048;

    public Uri Target { get; }
    public bool IsInvite { get; }
    public bool IsFriendInvite { get; }
    public bool IsChannelLink { get; }
    public int ChannelId { get; }
    public int MessageId { get; }
    public int EventId { get; }
    public string Code { get; }

    NativeLinkIntent(Uri target, bool invite, int channelId, string code, bool friendInvite = false, int messageId = 0, int eventId = 0, bool channelLink = false)
    {
        Target = target; IsInvite = invite; IsFriendInvite = friendInvite; IsChannelLink = channelLink;
        ChannelId = channelId; MessageId = messageId; EventId = eventId; Code = code;
    }

    static bool TargetIntent(Uri target, out NativeLinkIntent intent)
    {
        intent = null;
        // The target must use HTTPS, have no user info and no fragment, and have a path of exactly
        // "/". The link kind must therefore come from the query.
        if (!target.IsAbsoluteUri || target.Scheme != Uri.UriSchemeHttps || target.UserInfo.Length != 0
            || target.AbsolutePath != "/" || target.Fragment.Length != 0) return false;
        // Each branch rebuilds the URL from its authority and parsed values and requires an exact
        // match. The first branch that passes sets the kind and fields.
        if (VoiceLink.TryParse(target, out var channel)
            && target.AbsoluteUri == VoiceLink.Create(target.GetLeftPart(UriPartial.Authority), channel))
        { intent = new(target, false, channel, null); return true; }
        if (InviteLink.TryParse(target, out var code))
        {
            // Invite codes are 4–64 characters of ASCII letters, digits, '-' or '_'.
            var validCode = code.Length is >= 4 and <= 64 && code.All(c => c is >= 'A' and <= 'Z'
                || c is >= 'a' and <= 'z' || c is >= '0' and <= '9' || c is '-' or '_');
            if (validCode && target.AbsoluteUri == InviteLink.Create(target.GetLeftPart(UriPartial.Authority), code))
            { intent = new(target, true, 0, code); return true; }
        }
        if (MessageLink.TryParse(target, out channel, out var message)
            && target.AbsoluteUri == MessageLink.Create(target.GetLeftPart(UriPartial.Authority), channel, message))
        { intent = new(target, false, channel, null, messageId: message); return true; }
        if (MessageLink.TryParseChannel(target, out channel)
            && target.AbsoluteUri == MessageLink.CreateChannel(target.GetLeftPart(UriPartial.Authority), channel))
        { intent = new(target, false, channel, null, channelLink: true); return true; }
        if (InviteLink.TryParseFriend(target, out var friend)
            && target.AbsoluteUri == InviteLink.Create(target.GetLeftPart(UriPartial.Authority), friend, true))
        { intent = new(target, false, 0, friend, friendInvite: true); return true; }
        if (EventLink.TryParse(target, out var eventId)
            && target.AbsoluteUri == EventLink.Create(target.GetLeftPart(UriPartial.Authority), eventId))
        { intent = new(target, false, 0, null, eventId: eventId); return true; }
        return false;
    }

    public static string Create(Uri target)
    {
        if (!TargetIntent(target, out _)) throw new ArgumentException("Invalid canonical native link target");
        var raw = Prefix + Uri.EscapeDataString(target.AbsoluteUri);
        // Length is checked after escaping, where each escaped byte takes three characters; a
        // space, for example, becomes "%20".
        if (raw.Length > MaximumBytes) throw new ArgumentException("Native link target exceeds bounded envelope");
        return raw;
    }

    public static bool TryParse(string raw, out NativeLinkIntent intent)
    {
        intent = null;
        if (raw == null || raw.Length > MaximumBytes || !raw.StartsWith(Prefix, StringComparison.Ordinal)) return false;
        var encoded = raw[Prefix.Length..];
        try
        {
            // The encoded part must equal the re-escaped AbsoluteUri of the parsed target. Other
            // escapings of the same URL therefore fail, and only what Create emits gets through.
            if (!Uri.TryCreate(Uri.UnescapeDataString(encoded), UriKind.Absolute, out var target)
                || encoded != Uri.EscapeDataString(target.AbsoluteUri)) return false;
            return TargetIntent(target, out intent);
        }
        catch (UriFormatException) { return false; }
    }

    public bool MatchesServer(string server)
    {
        // Message and channel links are checked with MessageLink.MatchesServer. Voice, invite,
        // friend invite and event links are checked with EventLink.SameOrigin.
        return MessageId <= 0 && !IsChannelLink
            ? EventLink.SameOrigin(server, Target)
            : MessageLink.MatchesServer(server, Target);
    }
}
