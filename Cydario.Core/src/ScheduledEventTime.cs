/*
 * Converts wall-clock times entered in a named zone to Unix milliseconds and back. Windows zone
 * ids are normalised to IANA form, and both Parse and Format resolve zones through Zone, so an
 * unknown id surfaces as ArgumentException with a localized message. Parse refuses times that a
 * daylight-saving change skips or repeats rather than picking an offset.
 */
using System.Globalization;

namespace Cydario.Core;

/// <summary>
/// Parses scheduled event wall-clock values using the API's fixed Unix-millisecond contract.
/// </summary>
public static class ScheduledEventTime
{
    /// <summary>
    /// Falls back to the raw local id when it has no IANA mapping, such as when it already is an
    /// IANA id.
    /// </summary>
    public static string LocalZoneId
        => TimeZoneInfo.TryConvertWindowsIdToIanaId(TimeZoneInfo.Local.Id, out var ianaZone)
            ? ianaZone
            : TimeZoneInfo.Local.Id;

    public static string NormalizeZoneId(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException(Localization.T("请选择时区。"));
        id = id.Trim();
        if (TimeZoneInfo.TryConvertWindowsIdToIanaId(id, out var ianaZone)) return ianaZone;
        // "UTC" passes as-is; any other id passes only if it maps to a Windows id, otherwise it is
        // rejected.
        if (id == "UTC" || TimeZoneInfo.TryConvertIanaIdToWindowsId(id, out _)) return id;
        throw new ArgumentException(Localization.T("时区无效，请使用 Asia/Shanghai 等 IANA 时区名称。"));
    }

    public static TimeZoneInfo Zone(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException(Localization.T("请选择时区。"));
        try
        {
            // A normalized id the system lacks still throws TimeZoneNotFoundException, remapped
            // here to the same ArgumentException as a bad id.
            return TimeZoneInfo.FindSystemTimeZoneById(NormalizeZoneId(id));
        }
        catch (TimeZoneNotFoundException)
        {
            throw new ArgumentException(Localization.T("时区无效，请使用 Asia/Shanghai 等 IANA 时区名称。"));
        }
    }

    /// <summary>
    /// Converts only exact, unambiguous wall times. DST gaps and overlaps require an explicit UTC value.
    /// </summary>
    public static long Parse(string wallTime, string zoneId)
    {
        // Exact format under invariant culture: "2024-03-10 02:30" parses, while "2024-3-10 2:30"
        // or a value with seconds fails.
        if (!DateTime.TryParseExact(wallTime.Trim(), "yyyy-MM-dd HH:mm",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var localTime))
        {
            throw new ArgumentException(Localization.T("请按 yyyy-MM-dd HH:mm 填写日期与时间。"));
        }
        var zone = Zone(zoneId);
        // Unspecified kind makes ConvertTimeToUtc read the value as a time in zone; a Local kind
        // with a different zone would throw.
        localTime = DateTime.SpecifyKind(localTime, DateTimeKind.Unspecified);
        if (zone.IsInvalidTime(localTime))
            throw new ArgumentException(Localization.T("该时间因夏令时切换不存在，请选择其他时间。"));
        if (zone.IsAmbiguousTime(localTime))
            throw new ArgumentException(Localization.T("该时间在此时区重复出现，请改用 UTC 时区明确填写时间。"));
        var utc = TimeZoneInfo.ConvertTimeToUtc(localTime, zone);
        var value = new DateTimeOffset(utc).ToUnixTimeMilliseconds();
        // Values before the Unix epoch or past the fixed upper bound are refused.
        if (value < 0 || value > 4_102_444_800_000)
            throw new ArgumentException(Localization.T("活动时间超出支持范围。"));
        return value;
    }

    /// <summary>
    /// Format has no range check and drops seconds, so Format(Parse(t, z), z) returns t for any
    /// accepted t.
    /// </summary>
    public static string Format(long value, string zoneId)
        => TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(value), Zone(zoneId))
                .ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
}
