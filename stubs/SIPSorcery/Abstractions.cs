/*
 * Stand-in for the SIPSorcery WebRTC stack (SIPSorceryMedia.Abstractions part): only the formats and pixel formats
 * the code names. It is not the real library.
 */
namespace SIPSorceryMedia.Abstractions;

public enum VideoPixelFormatsEnum
{
    Rgb,
    Bgr,
    Bgra
}

public readonly struct AudioFormat(int formatID, string formatName, int clockRate, int channelCount, string? parameters)
{
    public int FormatID => formatID;
    public string FormatName => formatName;
    public int ClockRate => clockRate;
    public int ChannelCount => channelCount;
    public string? Parameters => parameters;
}

public readonly struct VideoFormat(int formatID, string formatName, int clockRate = 90000, string? parameters = null)
{
    public int FormatID => formatID;
    public string FormatName => formatName;
    public int ClockRate => clockRate;
    public string? Parameters => parameters;
}
