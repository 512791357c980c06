/*
 * Stand-in for the SIPSorcery WebRTC stack (SIPSorcery.Net part): media streams, tracks, RTP and RTCP packets and
 * STUN messages, with only the members the code calls. It is not the real library: nothing is ever sent or received,
 * so packets and reports only exist as types and the counters stay at zero.
 */
using System.Net;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Net;

public enum SDPMediaTypesEnum
{
    audio,
    video
}

public enum MediaStreamStatusEnum
{
    SendOnly,
    RecvOnly
}

public enum PSFBFeedbackTypesEnum
{
    PLI = 1
}

public enum STUNMessageTypesEnum : ushort
{
    BindingRequest = 0x0001,
    BindingSuccessResponse = 0x0101
}

public struct SDPAudioVideoMediaFormat
{
    public int ID;
}

/// <summary>A header extension a track carries; the stand-in never writes one onto the wire.</summary>
public abstract class RTPHeaderExtension(int id, string uri)
{
    public int Id => id;
    public string Uri => uri;
    public abstract void Set(object value);
}

public sealed class MediaStreamTrack
{
    private int _sequence = Random.Shared.Next(ushort.MaxValue);

    public MediaStreamTrack(List<AudioFormat> formats, MediaStreamStatusEnum status)
    {
        Kind = SDPMediaTypesEnum.audio;
        Status = status;
        Formats = formats.Select(f => (f.FormatID, f.FormatName, f.ClockRate, f.ChannelCount, f.Parameters)).ToList();
    }

    public MediaStreamTrack(List<VideoFormat> formats, MediaStreamStatusEnum status)
    {
        Kind = SDPMediaTypesEnum.video;
        Status = status;
        Formats = formats.Select(f => (f.FormatID, f.FormatName, f.ClockRate, 0, f.Parameters)).ToList();
    }

    internal SDPMediaTypesEnum Kind { get; }
    internal MediaStreamStatusEnum Status { get; }
    internal List<(int Id, string Name, int ClockRate, int Channels, string? Parameters)> Formats { get; }
    public uint Ssrc { get; } = (uint)Random.Shared.NextInt64(1, uint.MaxValue);
    public Dictionary<int, RTPHeaderExtension> HeaderExtensions { get; } = [];
    public ushort GetNextSeqNum() => (ushort)Interlocked.Increment(ref _sequence);
}

public sealed class RTCPSession
{
    public long PacketsSentCount { get; }
    public long OctetsSentCount { get; }
    public long PacketsReceivedCount { get; }
    public long OctetsReceivedCount { get; }
}

public abstract class MediaStream(MediaStreamTrack track)
{
    public MediaStreamTrack LocalTrack => track;
    public RTCPSession RtcpSession { get; } = new();
    public event Action<int, IPEndPoint, SDPMediaTypesEnum, RTCPCompoundPacket>? OnReceiveReportByIndex;
    public SDPAudioVideoMediaFormat GetSendingFormat() => new() { ID = track.Formats.Count == 0 ? 0 : track.Formats[0].Id };

    /// <summary>Goes nowhere: the stand-in has no transport.</summary>
    public void SendRtpRaw(byte[] payload, uint timestamp, int markerBit, int payloadTypeID, ushort seqNum)
    {
    }

    /// <summary>Goes nowhere: the stand-in has no transport.</summary>
    public void SendRtcpFeedback(RTCPFeedback feedback)
    {
    }
}

public sealed class AudioStream(MediaStreamTrack track) : MediaStream(track);

public sealed class VideoStream(MediaStreamTrack track) : MediaStream(track);

public sealed class RTPHeaderExtensionData(int id, byte[] data)
{
    public int Id => id;
    public byte[] Data => data;
}

public sealed class RTPHeader
{
    public uint SyncSource { get; set; }
    public ushort SequenceNumber { get; set; }
    public uint Timestamp { get; set; }
    public List<RTPHeaderExtensionData> GetHeaderExtensions() => [];
}

public sealed class RTPPacket
{
    public RTPHeader Header { get; } = new();
    public byte[] Payload { get; set; } = [];
    /// <summary>The stand-in receives no packets and keeps no header bytes: this is the payload alone.</summary>
    public byte[] GetBytes() => Payload;
}

public sealed class ReceptionReportSample
{
    public uint SSRC { get; set; }
    public byte FractionLost { get; set; }
}

public sealed class RTCPSenderReport
{
    public byte[] GetBytes() => [];
}

public sealed class RTCPReceiverReport
{
    public List<ReceptionReportSample> ReceptionReports { get; } = [];
    public byte[] GetBytes() => [];
}

public sealed class RTCPFeedback(uint senderSsrc, uint mediaSsrc, PSFBFeedbackTypesEnum type)
{
    public uint SenderSSRC => senderSsrc;
    public uint MediaSSRC => mediaSsrc;
    public PSFBFeedbackTypesEnum Type => type;
    public byte[] GetBytes() => [];
}

public sealed class RTCPCompoundPacket
{
    public RTCPSenderReport? SenderReport { get; set; }
    public RTCPReceiverReport? ReceiverReport { get; set; }
    public RTCPFeedback? Feedback { get; set; }
}

public sealed class STUNHeader
{
    public STUNMessageTypesEnum MessageType { get; set; }
    public byte[] TransactionId { get; set; } = [];
}

public sealed class STUNMessage
{
    public STUNHeader Header { get; } = new();
}
