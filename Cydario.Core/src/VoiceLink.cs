/*
 * Builds links of the form origin?voice=N and recognises them, accepting a link only when voice is
 * its single intent and its channel number is a plain positive integer.
 */
using System.Globalization;

namespace Cydario.Core;

/// Public link to a voice channel: `voice=N` as the only intent in the query
/// of a public link origin.
public static class VoiceLink
{
    // Parse one query string into (name, decoded value) pairs.
    private static (string Key, string Value)[] Fields(Uri uri) => uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
        .Select(p => p.Split('=', 2)).Select(p => (
            Uri.UnescapeDataString(p[0].Replace('+', ' ')),
            p.Length == 2 ? Uri.UnescapeDataString(p[1].Replace('+', ' ')) : "")).ToArray();

    /// <summary>
    /// Any voice key counts here, even one with an empty or non-numeric value, and keys match
    /// case-sensitively.
    /// </summary>
    public static bool HasIntent(Uri uri) => uri.IsAbsoluteUri && Fields(uri).Any(p => p.Key == "voice");

    public static string Create(string server, int channelId)
    {
        // Zero and negative channel numbers are refused, matching what TryParse accepts.
        if (channelId <= 0) throw new ArgumentOutOfRangeException(nameof(channelId));
        var bld = PublicLinkOrigin.Create(server);
        bld.Query = "voice=" + channelId.ToString(CultureInfo.InvariantCulture);
        return bld.Uri.AbsoluteUri;
    }

    public static bool TryParse(Uri uri, out int channelId)
    {
        channelId = 0;
        if (!uri.IsAbsoluteUri || uri.Scheme is not ("http" or "https") || uri.UserInfo.Length > 0) return false;
        var entries = Fields(uri);
        // A link naming any competing intent is rejected even if it also carries voice.
        if (entries.Any(p => p.Key is "invite" or "friendInvite" or "channel" or "message" or "event")) return false;
        var voices = entries.Where(p => p.Key == "voice").ToArray();
        if (voices.Length != 1) return false;
        var value = voices[0].Value;
        // Leading zeros, signs and non-ASCII digits fail, and int.TryParse rejects overflow:
        // voice=012, voice=+5 and voice=99999999999 all return false.
        return value.Length > 0 && value[0] is >= '1' and <= '9'
            && value.All(char.IsAsciiDigit)
            && int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out channelId)
            && channelId > 0;
    }
}
