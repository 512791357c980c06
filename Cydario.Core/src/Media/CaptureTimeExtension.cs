/*
 * The abs-capture-time RTP header extension: eight bytes holding the sender's capture time as a
 * 64-bit NTP timestamp (seconds since 1900 in the high 32 bits, the fraction in the low 32). The
 * static members convert between that form and milliseconds; the extension methods below give
 * media clocks the same conversions.
 */
using SIPSorcery.Net;

namespace Cydario.Core.Media;

public sealed class CaptureTimeExtension(int id) : RTPHeaderExtension(id, "http://www.webrtc.org/experiments/rtp-hdrext/abs-capture-time")
{
    static readonly DateTime NtpEpoch = new(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    ulong _value;

    /// <summary>
    /// The current wall-clock time as an NTP timestamp.
    /// </summary>
    public static ulong SampleTime => FromMilliseconds((DateTime.UtcNow - NtpEpoch).TotalMilliseconds);

    public static double Milliseconds(ulong ntp) => (ntp >> 32) * 1000.0 + (ntp & 0xffffffff) * 1000.0 / 4294967296.0;

    public static ulong FromMilliseconds(double milliseconds)
    {
        var seconds = Math.Floor(milliseconds / 1000);
        return ((ulong)seconds << 32) | (ulong)((milliseconds / 1000 - seconds) * 4294967296.0);
    }

    /// <summary>
    /// Takes the NTP timestamp the next packet carries; the RTP stack writes it onto the wire.
    /// </summary>
    public override void Set(object value) => _value = Convert.ToUInt64(value);
}

public static class CaptureTimeMilliseconds
{
    public static double Milliseconds(this ulong ntp) => CaptureTimeExtension.Milliseconds(ntp);
    public static ulong FromMilliseconds(this double milliseconds) => CaptureTimeExtension.FromMilliseconds(milliseconds);
}
