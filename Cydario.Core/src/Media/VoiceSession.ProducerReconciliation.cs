/*
 * Keeps this client's remote media subscriptions in step with the server's producer lists and runs
 * a periodic share-health loop. ReconcileAudioAvailabilityAsync queries voice.getProducers and
 * refreshes the shared _availableScreens map. It then announces each list's ids once through
 * ProducerChanged, logs per-consumer packet counts, and consumes, rebuilds or removes consumers in
 * _byIndex to match the lists. HealthMonitorAsync wakes every 250 ms and reacts to repair pressure
 * at once. Every two seconds it also logs capture and sender rates and feeds uplink loss and RTT
 * to the adaptive bitrate controller. Both return quietly when their cancellation fires.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Nodes;
using SIPSorcery.Net;

namespace Cydario.Core.Media;

public sealed partial class VoiceSession : IAsyncDisposable
{
    private async Task ReconcileAudioAvailabilityAsync()
    {
        // Reconciliation runs only for a joined, ready, connected session. A failed query only
        // logs and returns, so the next call simply retries.
        if (_disposed || !_joined || !_nodeReady || !_server.Connected) return;

        JsonNode? producersNode;
        try
        {
            producersNode = await _server.QueryAsync("voice.getProducers", cancellationToken: _stop.Token);
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            AppLog.Write("audio-reconciliation", $"voice.getProducers failed; will retry: {ex.GetType().Name}");
            return;
        }
        // State is checked again after the await because disposal or node loss may have happened
        // while the query was in flight.
        if (_disposed || !_nodeReady || producersNode is null) return;

        // v3: 先更新远端屏幕清单，再判断是否重订阅——此时新屏幕 id 已经可见。
        if (producersNode["remoteScreenIds"] is JsonArray screenIds)
        {
            var expectedScreens = screenIds.Select(static item => Json.Int(item)).ToHashSet();
            foreach (var id in expectedScreens)
            {
                var screenProducerId = ScreenProducerId(producersNode, id);
                // TryAdd only inserts when the id is absent, so a producer id recorded earlier is
                // not overwritten with an empty string when this reply omits it.
                if (screenProducerId.Length == 0) _availableScreens.TryAdd(id, "");
                else _availableScreens[id] = screenProducerId;
            }
            foreach (var stale in _availableScreens.Keys.Where(id => !expectedScreens.Contains(id)))
                _availableScreens.TryRemove(stale, out _);
            // The list is materialized with ToArray so that removing consumers does not change the
            // sequence being enumerated.
            var staleEntries = _byIndex.Values.Where(e => e.Active && e.Kind == "screen" && !expectedScreens.Contains(e.RemoteId)).ToArray();
            foreach (var stale in staleEntries)
                await RemoveConsumerAsync(stale.RemoteId, stale.Kind);
        }

        foreach (var (key, kind) in new[]
                 {
                     ("remoteAudioIds", "audio"),
                     ("remoteScreenAudioIds", "screen_audio"),
                     ("remoteVideoIds", "video"),
                     ("remoteScreenIds", "screen")
                 })
        {
            if (producersNode[key] is not JsonArray remoteIds) continue;
            // announced.Add returns true only the first time a key is seen. For example, a first
            // reply with remoteAudioIds [4,0,7] raises (4,"audio",true) and (7,"audio",true),
            // skipping 0; later replies raise nothing for that key.
            if (_announced.Add(key))
            {
                foreach (var remoteId in remoteIds.Select(static item => Json.Int(item)).Where(static id => id > 0))
                    ProducerChanged?.Invoke(remoteId, kind, true);
            }
        }
        // At most 32 active consumers are logged. Interlocked.Exchange reads and zeroes
        // AudioPackets, so each line counts packets since the previous reconciliation.
        foreach (var entry in _byIndex.Values.Where(e => e.Active).Take(32))
            AppLog.Write("audio-receive-health", $"own={_ownId}, remote={entry.RemoteId}, consumer={entry.ConsumerId}, packetsSinceCheck={Interlocked.Exchange(ref entry.AudioPackets, 0)}, deafened={_deafened}");

        // voice.getProducers 返回音频、屏幕音频和屏幕 producer 的明确清单。
        foreach (var (key, kind) in new[]
                 {
                     ("remoteAudioIds", "audio"),
                     ("remoteScreenAudioIds", "screen_audio"),
                     ("remoteScreenIds", "screen")
                 })
        {
            if (producersNode[key] is not JsonArray remoteIds) continue;
            // Only positive ids count as expected, both for consuming and for the stale sweep
            // below.
            var expected = remoteIds.Select(static item => Json.Int(item)).Where(static id => id > 0).ToHashSet();

            foreach (var id in expected)
            {
                // The whole pass stops between consumes if the node is lost or shutdown begins.
                if (!_nodeReady || _stop.IsCancellationRequested) return;
                if (kind == "screen_audio" && !ShouldReceiveSharedAudio(id)) continue;
                // Screen audio is consumed only when ShouldReceiveSharedAudio allows it, and
                // screen video only for screens in _watchedScreens.
                if (kind == "screen" && !_watchedScreens.ContainsKey(id)) continue;
                try
                {
                    var existing = _byIndex.Values.FirstOrDefault(e => e.Active && e.RemoteId == id && e.Kind == kind);
                    // Screen entries are matched in videoProducerVersions, all other kinds in
                    // audioProducerVersions. An existing consumer is kept unless that entry names
                    // a different consumerId or a different non-empty producerId. For example, if
                    // the existing ProducerId is "p1" and the reply says "p2", the consumer is
                    // rebuilt.
                    var announcedConsumer = Json.Arr(producersNode[kind == "screen" ? "videoProducerVersions" : "audioProducerVersions"])
                        .FirstOrDefault(p => p is not null && Json.Int(p["remoteId"]) == id && Json.Str(p["kind"]) == kind);
                    var announcedProducerId = announcedConsumer is null ? null : Json.Str(announcedConsumer["producerId"]);
                    // v7：服务器为屏幕版本对应的每个原始视频 producer
                    // 报告视频+配对屏幕音频的汇总 producer id；长期音频则继续使用
                    // 既有接口观察自身 producer.trackId。音频 transport 在重启后可
                    // 保留，而 producer/consumer 会被重建；对应的任一侧出现不同 id
                    // 都表示必须以最新 producer 重建音频 consumer。
                    if (existing is not null &&
                        (announcedConsumer is not JsonObject announcedObject || !announcedObject.ContainsKey("consumerId") || Json.Str(announcedObject["consumerId"]) == existing.ConsumerId) &&
                        (string.IsNullOrEmpty(announcedProducerId) || announcedProducerId == existing.ProducerId)) continue;
                    // The old consumer is removed before its replacement is created, so only one
                    // active entry per id and kind remains.
                    if (existing is not null) await RemoveConsumerAsync(id, kind);
                    await AddReceiveAsync(id, kind);
                    AppLog.Write("audio-subscription", $"restored remote={id}, kind={kind}");
                }
                catch (OperationCanceledException) when (_stop.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    // A failure for one id is logged and left for the next pass; the remaining ids
                    // still get processed.
                    AppLog.Write("audio-subscription", $"retry remote={id}, kind={kind}: {ex.Message}");
                }
            }

            // Active consumers of this kind whose remote id is missing from the list are dropped.
            var stale = _byIndex.Values.Where(e => e.Active && e.Kind == kind && !expected.Contains(e.RemoteId)).ToArray();
            foreach (var entry in stale)
                await RemoveConsumerAsync(entry.RemoteId, kind);
        }
    }

    /// <summary>部署诊断：定期对 share health 指标采样，并驱动自适应码率。</summary>
    private async Task HealthMonitorAsync(CaptureSource source, bool testPattern, AdaptiveShareBitrate controller, CancellationToken stop)
    {
        try
        {
        // The samplers turn cumulative byte and frame counters into rates between samples.
        // capturer is replaced whenever _capture changes, so a new capture's counters are never
        // compared against an old one's.
        var capturer = new StreamRateSampler();
        NativeCapture? observedCapture = null;
        var senderStats = new StreamRateSampler();
        var originalBitrate = new StreamRateSampler();
        var repairBitrate = new StreamRateSampler();
        long lastLog = Environment.TickCount64;
        while (!stop.IsCancellationRequested)
        {
            // Cancellation makes Task.Delay throw, and the catch at the end swallows it.
            await Task.Delay(250, stop);
            var now = Environment.TickCount64;
            var sendStats = ShareSendStatistics;
            // Repair pressure is checked on every 250 ms tick. now is refreshed after
            // reconfiguring so the log throttle measures from after that call.
            if (_settings.AdaptiveShareBitrate && IsConnected &&
                controller.ObserveRepairPressure(now, sendStats) is { } pressureCapKbps)
            {
                await ReconfigureShareAsync(source, testPattern, controller, pressureCapKbps, stop,
                    $"sustained uplink repair pressure={controller.RepairPressurePercent:F1}%, pending={sendStats?.PendingRepairs}");
                now = Environment.TickCount64;
            }
            // Logging and loss feedback run at most every 2000 ms. With lastLog 10000, a tick at
            // 11750 is skipped and a tick at 12000 proceeds.
            if (now - lastLog < 2000) continue;
            lastLog = now;
            var capture = _capture;
            if (!ReferenceEquals(capture, observedCapture))
            {
                observedCapture = capture;
                capturer = new StreamRateSampler();
            }
            var captureStats = capture?.Statistics;
            var encodeRate = captureStats is null ? null : capturer.Sample(now, captureStats.Bytes, captureStats.Frames);
            // The statistics are read again so the log reflects any reconfiguration made on this
            // tick.
            sendStats = ShareSendStatistics;
            var sentRate = sendStats is null ? null : senderStats.Sample(now, sendStats.PayloadBytes, sendStats.SentFrames);
            // The original stream rate is the payload minus the repair payload.
            var originalRate = sendStats is null ? null : originalBitrate.Sample(now, sendStats.PayloadBytes - sendStats.RepairPayloadBytes, sendStats.SentFrames);
            var repairRate = sendStats is null ? null : repairBitrate.Sample(now, sendStats.RepairPayloadBytes, sendStats.RetransmittedPackets);
            AppLog.Write("share-health",
                $"target={CurrentShareBitrateKbps}, fpsTarget={CurrentShareFps}, encoded={encodeRate}, " +
                $"sent={sentRate}, originalMbps={originalRate?.MegabitsPerSecond:F3}, repairMbps={repairRate?.MegabitsPerSecond:F3}, localIncomplete={capture?.IncompleteFrames}, localWaitDrops={capture?.KeyframeWaitDrops}, connected={IsConnected}, sender={sendStats}");
            // health 不走 RequestKeyframe，只被动观测并驱动自适应码率，而不触发关键帧。
            if (!_settings.AdaptiveShareBitrate) continue;
            if (!IsConnected) continue;
            var video = _sender?.VideoStreamList.FirstOrDefault();
            var uplink = video is null ? null : GetUplinkReport(video.LocalTrack!.Ssrc);
            // When no uplink report exists, the controller is told via NoFeedback and this round
            // is skipped.
            if (uplink is null) { controller.NoFeedback(); continue; }
            sendStats = ShareSendStatistics;
            // Frames count as flowing only at 5 fps or more; a missing encode rate counts as not
            // flowing.
            var framesFlowing = encodeRate is { FramesPerSecond: >= 5 };
            // Observe returns null when no change is needed, and the loop continues without
            // reconfiguring.
            if (controller.Observe(Environment.TickCount64, uplink.Value.At, uplink.Value.Loss,
                                      uplink.Value.Rtt, sendStats, framesFlowing) is not { } nextKbps) continue;
            await ReconfigureShareAsync(source, testPattern, controller, nextKbps, stop,
                $"loss={uplink.Value.Loss:F1}%, RTT={uplink.Value.Rtt:F0} ms");
        }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
    }
}
