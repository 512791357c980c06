/*
 * Stand-in for the SIPSorcery WebRTC stack (SIPSorcery.Net part): a peer connection with only the members the code
 * calls. It is not the real library and never connects. It writes session descriptions for its tracks so the
 * signalling can run, but it has no ICE, DTLS or sockets: once both descriptions are set its ICE checks find no
 * candidate pair, so its state goes from new to connecting to failed and never reaches connected, its secure context
 * is never ready, and nothing it is asked to send leaves the process.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Net;

public enum RTCPeerConnectionState
{
    closed,
    failed,
    disconnected,
    @new,
    connecting,
    connected
}

public enum RTCIceConnectionState
{
    closed,
    failed,
    disconnected,
    @new,
    checking,
    connected
}

public enum RTCSdpType
{
    answer,
    offer
}

public enum SetDescriptionResultEnum
{
    OK
}

public sealed class RTCOfferOptions;

public sealed class RTCAnswerOptions;

public sealed class RTCSessionDescriptionInit
{
    public RTCSdpType type { get; set; }
    public string sdp { get; set; } = "";
}

public sealed class RTPChannel
{
    public bool KeepNominatedPairOnConsent { get; set; }
    public event Action<STUNMessage, IPEndPoint, bool>? OnStunMessageReceived;
    public event Action<STUNMessage, IPEndPoint, bool>? OnStunMessageSent;
}

public class RTPSession : IDisposable
{
    private readonly List<MediaStream> _streams = [];

    public List<AudioStream> AudioStreamList { get; } = [];
    public List<VideoStream> VideoStreamList { get; } = [];
    public event Action<int, IPEndPoint, SDPMediaTypesEnum, RTCPCompoundPacket>? OnReceiveReportByIndex;
    public event Action<int, SDPMediaTypesEnum, RTCPCompoundPacket>? OnSendReportByIndex;
    public event Action<int, IPEndPoint, SDPMediaTypesEnum, RTPPacket>? OnRtpPacketReceivedByIndex;
    public event Action<int, IPEndPoint, uint, byte[], VideoFormat>? OnVideoFrameReceivedByIndex;

    internal IReadOnlyList<MediaStream> Streams => _streams;

    public void addTrack(MediaStreamTrack track)
    {
        if (track.Kind == SDPMediaTypesEnum.audio)
        {
            var stream = new AudioStream(track);
            AudioStreamList.Add(stream);
            _streams.Add(stream);
        }
        else
        {
            var stream = new VideoStream(track);
            VideoStreamList.Add(stream);
            _streams.Add(stream);
        }
    }

    /// <summary>Always false: the stand-in has no DTLS.</summary>
    public bool IsSecureContextReady() => false;

    public virtual void Close(string reason)
    {
    }

    public void Dispose() => Close("disposed");
}

public sealed class RTCPeerConnection : RTPSession
{
    private readonly RTPChannel _channel = new();
    private readonly string _fingerprint = string.Join(':', RandomNumberGenerator.GetBytes(32).Select(b => b.ToString("X2")));
    private readonly long _sessionId = Random.Shared.NextInt64(1, long.MaxValue);
    private RTCSessionDescriptionInit? _local;
    private RTCSessionDescriptionInit? _remote;

    public RTCPeerConnectionState connectionState { get; private set; } = RTCPeerConnectionState.@new;
    public RTCIceConnectionState iceConnectionState { get; private set; } = RTCIceConnectionState.@new;
    public event Action<RTCPeerConnectionState>? onconnectionstatechange;

    public RTPChannel GetRtpChannel() => _channel;

    public RTCSessionDescriptionInit createOffer(RTCOfferOptions? options = null) =>
        new() { type = RTCSdpType.offer, sdp = Describe("actpass", null) };

    /// <summary>Answers the remote offer's media sections, in its order, with this peer's tracks.</summary>
    public RTCSessionDescriptionInit createAnswer(RTCAnswerOptions? options = null) =>
        new() { type = RTCSdpType.answer, sdp = Describe("active", _remote?.sdp) };

    public Task setLocalDescription(RTCSessionDescriptionInit description)
    {
        _local = description;
        StartChecks();
        return Task.CompletedTask;
    }

    public SetDescriptionResultEnum setRemoteDescription(RTCSessionDescriptionInit description)
    {
        _remote = description;
        StartChecks();
        return SetDescriptionResultEnum.OK;
    }

    public override void Close(string reason)
    {
        if (connectionState == RTCPeerConnectionState.closed) return;
        iceConnectionState = RTCIceConnectionState.closed;
        SetState(RTCPeerConnectionState.closed);
    }

    /// <summary>
    /// With both descriptions set a real stack starts its ICE checks; the stand-in has no candidates to check, so it
    /// fails at once.
    /// </summary>
    private void StartChecks()
    {
        if (_local is null || _remote is null || connectionState != RTCPeerConnectionState.@new) return;
        iceConnectionState = RTCIceConnectionState.checking;
        SetState(RTCPeerConnectionState.connecting);
        iceConnectionState = RTCIceConnectionState.failed;
        SetState(RTCPeerConnectionState.failed);
    }

    private void SetState(RTCPeerConnectionState state)
    {
        connectionState = state;
        onconnectionstatechange?.Invoke(state);
    }

    /// <summary>
    /// One media section per track, in the order the tracks were added. The fingerprint is that of no certificate:
    /// the stand-in has no DTLS, so nothing ever checks it.
    /// </summary>
    private string Describe(string setup, string? offer)
    {
        var mids = offer?.Split('\n').Where(line => line.StartsWith("a=mid:", StringComparison.Ordinal))
            .Select(line => line[6..].TrimEnd('\r')).ToArray() ?? [];
        var sdp = new StringBuilder($"v=0\r\no=- {_sessionId} 1 IN IP4 0.0.0.0\r\ns=-\r\nt=0 0\r\n");
        for (var i = 0; i < Streams.Count; i++)
        {
            var track = Streams[i].LocalTrack;
            sdp.Append($"m={track.Kind} 9 UDP/TLS/RTP/SAVPF {string.Join(' ', track.Formats.Select(f => f.Id))}\r\nc=IN IP4 0.0.0.0\r\n");
            sdp.Append($"a=mid:{(i < mids.Length ? mids[i] : i.ToString())}\r\n");
            foreach (var format in track.Formats)
            {
                sdp.Append($"a=rtpmap:{format.Id} {format.Name}/{format.ClockRate}{(format.Channels > 0 ? "/" + format.Channels : "")}\r\n");
                if (!string.IsNullOrEmpty(format.Parameters)) sdp.Append($"a=fmtp:{format.Id} {format.Parameters}\r\n");
            }
            sdp.Append($"a=fingerprint:sha-256 {_fingerprint}\r\na=setup:{setup}\r\n");
            sdp.Append(track.Status == MediaStreamStatusEnum.SendOnly ? "a=sendonly\r\n" : "a=recvonly\r\n");
            sdp.Append($"a=ssrc:{track.Ssrc} cname:{_sessionId}\r\n");
        }
        return sdp.ToString();
    }
}
