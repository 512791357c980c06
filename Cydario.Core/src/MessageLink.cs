/*
 * Builds query-only links naming a channel, or a channel and a message, on a server origin, and
 * parses them back strictly. Fields splits the raw query into unescaped pairs. The intent checks
 * look only at keys. TryParse and TryParseChannel also require HTTPS, no user info, a root path,
 * no fragment, exactly the expected keys once each, and canonical positive ids. Host checks are
 * left to MatchesServer.
 */
using System.Globalization;
using System.Runtime.InteropServices;

namespace Cydario.Core;

/// <summary>Public message deep-link construction and query parsing. Every path
/// and fragment is rejected, and only the addressed server origin trusts the URI.</summary>
public static class MessageLink
{
    /// <summary>
    /// Splits on every ampersand but only the first equals sign, unescapes both sides, and keeps
    /// order and duplicates; a part without a value, as in ?channel, yields an empty value.
    /// </summary>
    static (string Key, string Value)[] Fields(Uri uri) =>
        uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(part => part.Split('=', 2, StringSplitOptions.None))
            .Select(parts => (Uri.UnescapeDataString(parts[0]),
                parts.Length == 2 ? Uri.UnescapeDataString(parts[1]) : ""))
            .ToArray();

    /// <summary>Whether an absolute URI declares any link intent, including
    /// a malformed channel or message option. Its origin is checked by the caller.</summary>
    public static bool HasIntent(Uri uri) => uri.IsAbsoluteUri &&
        Fields(uri).Any(field => field.Key is "channel" or "message");

    /// <summary>Whether an absolute URI asks for a message target. Its
    /// values may be malformed.</summary>
    public static bool HasMessageIntent(Uri uri) => uri.IsAbsoluteUri &&
        Fields(uri).Any(field => field.Key == "message");

    /// <summary>Whether the URI has the server's origin. For the public service
    /// origin, its API host is accepted as the same origin.</summary>
    public static bool MatchesServer(string server, Uri uri) =>
        EventLink.SameOrigin(server, uri) ||
        ServiceEndpoints.AccountOrigin(server) == ServiceEndpoints.Legacy &&
        (EventLink.SameOrigin(ServiceEndpoints.Legacy, uri) ||
            EventLink.SameOrigin(ServiceEndpoints.Api, uri));

    public static bool TryParse(Uri uri,
        out int channelId, out int messageId)
    {
        channelId = messageId = 0;
        // Host and port are not checked here.
        if (!uri.IsAbsoluteUri || uri.Scheme != "https" || uri.UserInfo.Length != 0 ||
            uri.AbsolutePath != "/" || uri.Fragment.Length != 0) return false;
        var fields = Fields(uri);
        // Two fields with each key matched once rule out extra keys but allow any order:
        // ?message=34&channel=12 gives 12 and 34, while ?channel=12&channel=13 fails.
        return fields.Length == 2 && Id("channel", out channelId, fields) &&
            Id("message", out messageId, fields);
    }

    public static bool TryParseChannel(Uri uri, out int channelId)
    {
        channelId = 0;
        if (!uri.IsAbsoluteUri || uri.Scheme != "https" || uri.UserInfo.Length != 0 ||
            uri.AbsolutePath != "/" || uri.Fragment.Length != 0) return false;
        var field = Fields(uri);
        // A message field alongside the channel makes this fail.
        return field.Length == 1 && field[0].Key == "channel" && Id(field[0].Value, out channelId);
    }

    /// <summary>Builds a public channel URI for one absolute HTTPS server origin.</summary>
    public static string CreateChannel(string server, int channelId)
    {
        // Zero and negative ids throw before the server is parsed.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(channelId);
        var uri = PublicLinkOrigin.Create(server);
        uri.Query = $"channel={channelId}";
        return uri.Uri.AbsoluteUri;
    }

    /// <summary>Builds a public message link for one absolute HTTPS server origin.</summary>
    public static string Create(string server, int channelId, int messageId)
    {
        // Both ids must be positive, the same range Id accepts when parsing.
        if (channelId <= 0 || messageId <= 0) throw new ArgumentOutOfRangeException(nameof(messageId),
            Localization.T("消息地址无效。"));
        var uri = PublicLinkOrigin.Create(server);
        uri.Query = $"channel={channelId}&message={messageId}";
        return uri.Uri.AbsoluteUri;
    }

    /// <summary>Writes via a platform-owned callback and hides clipboard contention.</summary>
    public static void Copy(string server, int channelId, int messageId, Action<string> writeClipboard)
    {
        string uri = Create(server, channelId, messageId);
        // Only clipboard-contention exceptions are wrapped, with the original kept as the inner
        // exception; other exceptions from the callback, and any from Create, propagate unchanged.
        try { writeClipboard(uri); }
        catch (Exception ex) when (ex is ExternalException or InvalidOperationException)
        { throw new InvalidOperationException(
            Localization.T("无法写入剪贴板，请稍后重试复制消息链接。"), ex); }
    }

    /// <summary>Canonical exact-field grammar in addition to malformed-value rejection.</summary>
    static bool Id(string key, out int id, (string Key, string Value)[] fields)
    {
        id = 0;
        // A repeated key fails even when both values are equal.
        var matches = fields.Where(field => field.Key == key).ToArray();
        return matches.Length == 1 && Id(matches[0].Value, out id);
    }

    /// <summary>Accepts only a positive decimal number without sign or leading zero.</summary>
    static bool Id(string value, out int id)
    {
        id = 0;
        // The first-digit test rejects empty, signed and zero-padded values such as 0 or 012, the
        // digit test rejects spaces, and TryParse fails past int.MaxValue, as with 2147483648.
        return value.Length > 0 && value[0] is >= '1' and <= '9' && value.All(char.IsAsciiDigit) &&
            int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out id);
    }
}
