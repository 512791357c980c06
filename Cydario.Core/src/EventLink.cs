/*
 * Builds and reads share links that carry one event id in the query of a public link origin.
 * Create writes event=N, HasIntent detects any event key, and TryParse accepts only a single
 * well-formed positive event with no other intent key; both readers use the Query parser.
 */
using System.Globalization;

namespace Cydario.Core;

/// <summary>Native analogue of the Web server's public event handoff.</summary>
public static class EventLink
{
    public static string Create(string server, int eventId)
    {
        if (eventId <= 0) throw new ArgumentOutOfRangeException(nameof(eventId));
        var builder = PublicLinkOrigin.Create(server);
        builder.Query = "event=" + eventId.ToString(CultureInfo.InvariantCulture);
        return builder.Uri.AbsoluteUri;
    }

    /// <summary>
    /// Splits on &amp; and the first =, turning + into a space before percent-decoding; a key
    /// without = gets an empty value.
    /// </summary>
    private static IReadOnlyList<KeyValuePair<string, string>> Query(Uri uri) =>
        uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(part =>
            {
                var pair = part.Split('=', 2);
                return new KeyValuePair<string, string>(Uri.UnescapeDataString(pair[0].Replace('+', ' ')),
                    pair.Length == 2 ? Uri.UnescapeDataString(pair[1].Replace('+', ' ')) : "");
            }).ToArray();

    /// <summary>
    /// True for any event key, even one TryParse rejects, such as event=abc.
    /// </summary>
    public static bool HasIntent(Uri uri) => uri.IsAbsoluteUri && Query(uri).Any(pair => pair.Key == "event");

    public static bool TryParse(Uri uri, out int eventId)
    {
        eventId = 0;
        if (!uri.IsAbsoluteUri || uri.Scheme is not ("http" or "https") || uri.UserInfo.Length > 0) return false;
        var query = Query(uri);
        if (query.Any(pair => pair.Key is "voice" or "invite" or "friendInvite" or "channel" or "message")) return false;
        var events = query.Where(pair => pair.Key == "event").ToArray();
        // Leading zeros, signs, duplicates and values past int.MaxValue fail: event=42 gives 42,
        // while event=042 or event=1&event=2 return false.
        return events.Length == 1 && events[0].Value is [>= '1' and <= '9', ..] value
               && value.All(char.IsAsciiDigit) && int.TryParse(value, NumberStyles.None,
                   CultureInfo.InvariantCulture, out eventId) && eventId > 0;
    }

    /// <summary>Exact protocol, host and port; an unspecified https port is equivalent to 443.</summary>
    public static bool SameOrigin(string server, Uri uri) =>
        Uri.TryCreate(server, UriKind.Absolute, out var known) && uri.IsAbsoluteUri
        && uri.UserInfo.Length == 0 && uri.Scheme == known.Scheme
        && uri.IdnHost.Equals(known.IdnHost, StringComparison.OrdinalIgnoreCase) && uri.Port == known.Port;
}
