using System.Globalization;

namespace Cydario.Core;

public static class NativeEventIntent
{
    public const string Scheme = "cydario";

    public static string Create(int eventId)
    {
        if (eventId <= 0) throw new ArgumentOutOfRangeException(nameof(eventId));
        return "cydario://event/" + eventId.ToString(CultureInfo.InvariantCulture);
    }

    public static bool TryParse(string raw, out int eventId)
    {
        eventId = 0;
        if (raw == null || raw.Length > 64 || !raw.StartsWith("cydario://event/", StringComparison.Ordinal)) return false;
        var part = raw["cydario://event/".Length..];
        // A first digit of 1–9 rules out signs and leading zeros, so "0" and "007" fail.
        // int.TryParse then rejects values that overflow, such as "3000000000".
        if (part.Length == 0 || part[0] is < '1' or > '9' || !part.All(char.IsAsciiDigit)) return false;
        return int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out eventId) && eventId > 0;
    }
}
