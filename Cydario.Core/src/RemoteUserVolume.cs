/*
 * Clamps per-user remote volume by kind, builds storage keys that tie a user and kind to an
 * account origin, and recognises older keys that carry no origin. Key and TryLegacyKey accept the
 * same two kinds, so a parsed legacy pair can be passed straight to Key with an origin from
 * Origin.
 */
using System.Globalization;

namespace Cydario.Core;

/// <summary>
/// Shared validation for account-scoped remote audio volume, including legacy wire-key migration.
/// </summary>
public static class RemoteUserVolume
{
    public const float VoiceMaximum = 3f;
    public const float SharedMaximum = 2f;

    /// <summary>
    /// Any kind other than "audio", including "screen_audio" or an unknown string, gets the 2
    /// maximum.
    /// </summary>
    public static float Maximum(string kind) => kind == "audio" ? VoiceMaximum : SharedMaximum;

    /// <summary>
    /// NaN and infinities reset to 1; Clamp("audio", 5) gives 3 and Clamp("screen_audio", -1) gives
    /// 0.
    /// </summary>
    public static float Clamp(string kind, float value)
        => float.IsFinite(value) ? Math.Clamp(value, 0f, Maximum(kind)) : 1f;

    public static string Origin(string server)
        => ServiceEndpoints.AccountOrigin(
            ServerConnection.ValidateServer(server).GetLeftPart(UriPartial.Authority));

    public static string Key(string origin, int userId, string kind)
    {
        if (userId <= 0 || kind is not ("audio" or "screen_audio"))
        {
            throw new ArgumentException("Invalid remote audio preference target");
        }
        // Origin "o", user 42 and "audio" give "o|42:audio".
        return origin + "|" + userId.ToString(CultureInfo.InvariantCulture) + ":" + kind;
    }

    public static bool TryLegacyKey(string key, out int userId, out string kind)
    {
        userId = 0;
        kind = "";
        var parts = key.Split(':');
        // NumberStyles.None rejects signs and spaces, so "+7:audio" fails, and "o|7:audio" fails
        // because "o|7" is not a number.
        if (parts.Length != 2 || parts[1] is not ("audio" or "screen_audio")
            || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out userId)
            || userId <= 0)
        {
            return false;
        }
        kind = parts[1];
        return true;
    }
}
