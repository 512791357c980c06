/*
 * Immutable snapshot of video send counters, queue delays, pacing and repair figures; fields after
 * RequestedRepairs default to zero.
 */
namespace Cydario.Core.Media;

public sealed record VideoSendStatistics(long SentFrames, long WireBytes, long DroppedFrames, long RetransmittedPackets, int QueueBytes, long QueueDelayMs, long MaxQueueDelayMs, int FramesPerSecond, long RequestedRepairs, long OriginalPackets = 0, long QueueFloorMs = 0, long QueueOverruns = 0, long PayloadBytes = 0, long MaxBurstBytes = 0, long MaxPacingGapMs = 0, long KeyframeRequests = 0, int PendingRepairs = 0, long ExpiredRepairs = 0, long MaxRepairQueueDelayMs = 0, long RepairPayloadBytes = 0);
