/*
 * Holds the per-stream receive state of a voice session, plus two immutable records for connection
 * timing samples and quality-report figures.
 */
using System.Text.Json.Nodes;

namespace Cydario.Core.Media;

public sealed partial class VoiceSession : IAsyncDisposable
{
    private sealed class ReceiveEntry
    {
        public required string Mid { get; init; }
        public required string Kind { get; init; }
        public required int RemoteId { get; init; }
        public required int Index { get; init; }
        public bool Active { get; set; }
        /// <summary>
        /// Joins RemoteId and Kind, so remote 7 with kind "audio" gives "7:audio", and two entries
        /// with the same remote and kind share one key.
        /// </summary>
        public string Key => $"{RemoteId}:{Kind}";
        public JsonNode Parameters { get; set; } = new JsonObject();
        public string ConsumerId { get; set; } = "";
        public string ProducerId { get; set; } = "";
        public MediaReceivePolicy ReceivePolicy { get; set; } = MediaReceivePolicy.Normal;
        public VideoDecoder? Decoder { get; set; }
        public RtpVideoRecovery? Recovery { get; set; }
        public long AudioPackets;
        public long MisroutedPackets;
        public long LastKeyframeRequest;
        public long PayloadBytes;
        public int Width;
        public int Height;
        public uint[] Sources { get; set; } = [];
        public bool Audio => Kind is "audio" or "screen_audio";
        /// <summary>
        /// The first negotiated source; AudioSsrc is the same source for audio entries and 0 for
        /// video.
        /// </summary>
        public uint Ssrc => Sources.Length > 0 ? Sources[0] : 0;
        public uint AudioSsrc => Audio ? Ssrc : 0;
    }

    private record IceMeasurement(double Milliseconds, long At);

    /// <summary>
    /// Rtt is nullable, so a report without a round-trip value can still carry jitter and loss.
    /// </summary>
    private record ReportMetrics(double? Rtt, double Jitter, double Loss, long Lost, long At);
}
