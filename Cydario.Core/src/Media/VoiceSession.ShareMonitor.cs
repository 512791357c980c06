/*
 * Removes a remote user's media when events announce their departure, and runs the loop that logs
 * screen-share health and adapts the share bitrate. The removal handlers drop consumers, raise
 * ProducerChanged with false, and clear per-user share bookkeeping. The monitor wakes every 250 ms
 * to check repair pressure and writes a health log every 2 seconds. After each log it passes
 * receiver loss and RTT to the controller, and reconfigures the share whenever the controller
 * returns a bitrate.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using SIPSorcery.Net;

namespace Cydario.Core.Media;

public sealed partial class VoiceSession : IAsyncDisposable
{
    async Task RemoveRemoteMediaAsync(JsonNode? e)
    {
        int id = Json.Int(e?["userId"], 0);
        // A missing userId or channelId reads as 0. The handler returns early when the id equals
        // oa, the event is null, or the channel differs from ChannelId.
        if (id == oa || e is null || Json.Int(e["channelId"], 0) != ChannelId) return;
        // ProducerChanged fires with false for every one of the four kinds, whether or not a
        // consumer of that kind existed.
        foreach (string kind in new[] { "screen", "screen_audio", "video", "audio" })
        {
            await RemoveConsumerAsync(id, kind);
            ProducerChanged?.Invoke(id, kind, false);
        }
        _mutedSharedAudio.TryRemove(id, out _);
        _watchedScreens.TryRemove(id, out _);
        _availableScreens.TryRemove(id, out _);
    }

    async Task RemoveConsumerAsync(JsonNode? e)
    {
        int id = Json.Int(e?["remoteId"], 0);
        string kind = Json.Str(e?["kind"], "");
        await RemoveConsumerAsync(id, kind);
        // Only a screen removal drops the user from _availableScreens; other kinds leave that
        // entry in place.
        if (kind == "screen") _availableScreens.TryRemove(id, out _);
        ProducerChanged?.Invoke(id, kind, false);
    }

    /// <summary>Reports share health periodically and adapts the share bitrate to feedback.</summary>
    async Task MonitorShareAsync(CaptureSource source, bool testPattern,
        AdaptiveShareBitrate controller, CancellationToken stop)
    {
        // This sampler is replaced whenever _capture points to a different instance, so the new
        // capture's counters are never sampled against the old capture's.
        StreamRateSampler encodedRate = new();
        NativeCapture? sampledCapture = null;
        StreamRateSampler sentRate = new(), originalRate = new(), repairRate = new();
        long lastReport = Environment.TickCount64;
        try
        {
            while (!stop.IsCancellationRequested)
            {
                // Cancelling stop makes this delay throw, which ends the loop through the filtered
                // catch below.
                await Task.Delay(250, stop);
                long now = Environment.TickCount64;
                VideoSendStatistics? statistics = ShareSendStatistics;
                // Repair pressure is checked on every 250 ms tick, not only on the 2-second
                // report. Afterwards now is re-read, so the time spent reconfiguring counts toward
                // the report interval.
                if (nz.AdaptiveShareBitrate && IsConnected
                    && controller.ObserveRepairPressure(now, statistics) is int repairBitrate)
                {
                    await ReconfigureShareAsync(source, testPattern, controller, repairBitrate, stop,
                        $"sustained uplink repair pressure={controller.RepairPressurePercent:F1}%, pending={statistics?.PendingRepairs}");
                    now = Environment.TickCount64;
                }
                // For example, with 1750 ms since the last report the tick skips; at 2000 ms or
                // more it logs.
                if (now - lastReport < 2000) continue;
                lastReport = now;

                NativeCapture? capture = _capture;
                if (!ReferenceEquals(capture, sampledCapture))
                {
                    sampledCapture = capture;
                    encodedRate = new StreamRateSampler();
                }
                CaptureStatistics? captureStatistics = capture?.Statistics;
                StreamRates? encoded = captureStatistics is null
                    ? null : encodedRate.Sample(now, captureStatistics.Bytes, captureStatistics.Frames);
                statistics = ShareSendStatistics;
                StreamRates? sent = statistics is null
                    ? null : sentRate.Sample(now, statistics.PayloadBytes, statistics.SentFrames);
                StreamRates? original = statistics is null
                    ? null : originalRate.Sample(now, statistics.PayloadBytes - statistics.RepairPayloadBytes, statistics.SentFrames);
                StreamRates? repair = statistics is null
                    ? null : repairRate.Sample(now, statistics.RepairPayloadBytes, statistics.RetransmittedPackets);
                AppLog.Write("share-health",
                    $"target={CurrentShareBitrateKbps}, fpsTarget={CurrentShareFps}, encoded={encoded}, sent={sent}" +
                    $", originalMbps={original?.MegabitsPerSecond:F3}, repairMbps={repair?.MegabitsPerSecond:F3}" +
                    $", localIncomplete={capture?.IncompleteFrames}, localWaitDrops={capture?.KeyframeWaitDrops}" +
                    $", connected={IsConnected}, sender={statistics}");

                if (!nz.AdaptiveShareBitrate || !IsConnected) continue;
                VideoStream? stream = _sender?.VideoStreamList.FirstOrDefault();
                // Feedback counts as absent without a stream, without a report keyed by (true,
                // SSRC), or when the report is older than 15 seconds.
                if (stream is null
                    || !_reports.TryGetValue((true, stream.LocalTrack.Ssrc), out var report)
                    || Stopwatch.GetElapsedTime(report.At).TotalSeconds > 15)
                {
                    controller.NoFeedback();
                    continue;
                }
                VideoSendStatistics? current = ShareSendStatistics;
                // Encoding counts as active only at 5 fps or more, so 4 fps or an absent rate both
                // pass false.
                bool encoding = encoded is not null && encoded.FramesPerSecond >= 5;
                // A null result from Observe means no bitrate change on this tick.
                if (controller.Observe(Environment.TickCount64, report.At, report.Loss, report.Rtt,
                    current, encoding) is not int bitrate) continue;
                await ReconfigureShareAsync(source, testPattern, controller, bitrate, stop,
                    $"loss={report.Loss:F1}%, RTT={report.Rtt:F0} ms");
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
    }
}
