/*
 * One sample of a voice session's connection figures, as VoiceSession.GetStatistics takes it: the
 * send and receive connection states, time connected, round trips, jitter, loss and the byte and
 * packet totals with the rates since the previous sample.
 */
namespace Cydario.Core.Media;

public sealed record VoiceStatistics(
    string SendState,
    string ReceiveState,
    TimeSpan Duration,
    double? IceRtt,
    double? RoundTripMilliseconds,
    double? JitterMilliseconds,
    long ReceivePacketsLost,
    long BytesSent,
    long BytesReceived,
    long PacketsSent,
    long PacketsReceived,
    double SendKbps,
    double ReceiveKbps,
    double? SendLossPercent = null);
