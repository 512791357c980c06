/*
 * Snapshot of video send-path counters. It is built positionally: the first nine values are
 * required and the rest are optional. It can then be copied or changed with with-expressions.
 */
namespace Cydario.Core.Media
{
    /// <summary>
    /// Counters of the video send path.
    /// </summary>
    public sealed record VideoSendStatistics(long SentFrames, long WireBytes,
        long DroppedFrames, long RetransmittedPackets, int QueueBytes,
        long QueueDelayMs, long MaxQueueDelayMs, int FramesPerSecond,
        long RequestedRepairs, long OriginalPackets = 0, long QueueFloorMs = 0,
        long QueueOverruns = 0, long PayloadBytes = 0, long MaxBurstBytes = 0,
        long MaxPacingGapMs = 0, long KeyframeRequests = 0,
        int PendingRepairs = 0, long ExpiredRepairs = 0,
        long MaxRepairQueueDelayMs = 0, long RepairPayloadBytes = 0)
    {
        /// <summary>
        /// Each property replaces the one its positional parameter would generate and is
        /// initialised from that parameter, so deconstruction and with-copies see the same value.
        /// </summary>
        public long SentFrames { get; init; } = SentFrames;

        public long WireBytes { get; init; } = WireBytes;

        public long DroppedFrames { get; init; } = DroppedFrames;

        public long RetransmittedPackets { get; init; } = RetransmittedPackets;

        public int QueueBytes { get; init; } = QueueBytes;

        public long QueueDelayMs { get; init; } = QueueDelayMs;

        public long MaxQueueDelayMs { get; init; } = MaxQueueDelayMs;

        public int FramesPerSecond { get; init; } = FramesPerSecond;

        public long RequestedRepairs { get; init; } = RequestedRepairs;

        /// <summary>
        /// From this parameter on, a constructor argument that is left out leaves its counter at 0.
        /// </summary>
        public long OriginalPackets { get; init; } = OriginalPackets;

        public long QueueFloorMs { get; init; } = QueueFloorMs;

        public long QueueOverruns { get; init; } = QueueOverruns;

        public long PayloadBytes { get; init; } = PayloadBytes;

        public long MaxBurstBytes { get; init; } = MaxBurstBytes;

        public long MaxPacingGapMs { get; init; } = MaxPacingGapMs;

        public long KeyframeRequests { get; init; } = KeyframeRequests;

        public int PendingRepairs { get; init; } = PendingRepairs;

        public long ExpiredRepairs { get; init; } = ExpiredRepairs;

        public long MaxRepairQueueDelayMs { get; init; } = MaxRepairQueueDelayMs;

        public long RepairPayloadBytes { get; init; } = RepairPayloadBytes;

        /// <summary>
        /// Width and Height are not constructor parameters. They stay 0 unless set by an object
        /// initializer or a with-expression, and deconstruction does not return them.
        /// </summary>
        public int Width { get; init; }

        public int Height { get; init; }
    }
}
