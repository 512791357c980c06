/*
 * Reconciles this session's receive consumers with the server's producer list.
 * ConsumerHealthLoopAsync makes one query per call, syncs the available-screen set, logs
 * per-consumer audio packet counts, and then, for each of audio, screen audio and screen, adds
 * missing consumers, recreates mismatched ones and removes those whose producer is gone.
 * DispatchProducerAvailableAsync handles a single producer-available event through the same
 * RemoveConsumerAsync and AddReceiveAsync calls.
 */
using System.Text.Json.Nodes;

namespace Cydario.Core.Media;

public sealed partial class VoiceSession : IAsyncDisposable
{
    private async Task ConsumerHealthLoopAsync()
    {
        if (_disposed || !_joined || !_server.Connected) return;
        var response = await _server.QueryAsync("voice.getProducers", cancellationToken: _stop.Token);
        // Disposal is checked again because it can happen while the query is awaited.
        if (_disposed || response is null) return;
        if (response["remoteScreenIds"] is JsonArray authoredScreens)
        {
            var expectedScreens = authoredScreens.Select(id => Json.Int(id)).ToHashSet();
            foreach (var expected in expectedScreens) _availableScreens.TryAdd(expected, "");
            // Screens the server no longer lists are dropped from the available set.
            foreach (var stale in _availableScreens.Keys.Where(id => !expectedScreens.Contains(id))) _availableScreens.TryRemove(stale, out _);
            // The matching screen and screen-audio consumers are then torn down, iterating over a
            // snapshot taken with ToArray.
            foreach (var stale in _byIndex.Values.Where(e => e.Kind is "screen" or "screen_audio" && !_availableScreens.ContainsKey(e.RemoteId)).ToArray())
                await RemoveConsumerAsync(stale.RemoteId, stale.Kind, true);
        }
        foreach (var e in _byIndex.Values.Where(e => e.Active && e.Kind == "audio").Take(32))
            AppLog.Write("audio-receive-health", $"own={_ownId}, remote={e.RemoteId}, consumer={e.ConsumerId}, packetsSinceCheck={Interlocked.Exchange(ref e.AudioPackets, 0)}, deafened={_deafened}");
        var producerVersions = new[] { ("remoteAudioIds", "audio"), ("remoteScreenAudioIds", "screen_audio"), ("remoteScreenIds", "screen") };
        foreach (var (field, kind) in producerVersions)
        {
            if (response[field] is not JsonArray remote) continue;
            // Our own id (_ownId) is excluded, so we never subscribe to ourselves and any such entry
            // is removed below.
            var expected = remote.Select(id => Json.Int(id)).Where(id => id != _ownId).ToHashSet();
            foreach (var id in expected)
            {
                // Because && binds tighter than ||, this skips screen audio that
                // ShouldReceiveSharedAudio rejects and screens not in _watchedScreens.
                if (kind == "screen_audio" && !ShouldReceiveSharedAudio(id) || kind == "screen" && !_watchedScreens.ContainsKey(id)) continue;
                try
                {
                    var entry = _byIndex.Values.FirstOrDefault(e => e.Kind == kind && e.RemoteId == id);
                    var versions = Json.Arr(response[kind == "screen" ? "videoProducerVersions" : "audioProducerVersions"])
                        .Where(v => Json.Int(Json.Obj(v)?["userId"]) == id).ToList();
                    // The version record matching the entry's current producer is preferred,
                    // otherwise the user's first record is used.
                    var evidence = versions.FirstOrDefault(v => entry is not null && Json.Str(Json.Obj(v)?["producerId"], "") == entry.ProducerId)
                        ?? versions.FirstOrDefault();
                    var producerId = evidence is null ? null : Json.Str(evidence["producerId"], "");
                    if (entry is not null)
                    {
                        // The entry is kept unless the server reports a different consumer id or a
                        // non-empty, different producer id; for example, entry producer "p1"
                        // against server "p2" leads to remove and re-add.
                        if (!((evidence is JsonObject obj && obj.ContainsKey("consumerId") && Json.Str(obj["consumerId"], "") != entry.ConsumerId) ||
                            (!string.IsNullOrEmpty(producerId) && producerId != entry.ProducerId)))
                            continue;
                        await RemoveConsumerAsync(id, kind, true);
                    }
                    await AddReceiveAsync(id, kind);
                    AppLog.Write("audio-subscription", $"restored remote={id}, kind={kind}");
                }
                catch (OperationCanceledException) when (_stop.IsCancellationRequested) { return; }
                catch (Exception ex) { AppLog.Write("audio-subscription", $"retry remote={id}, kind={kind}: {ex.Message}"); }
            }
            // Consumers of this kind whose remote is not expected, including our own id, are
            // removed.
            foreach (var e in _byIndex.Values.Where(e => e.Kind == kind && !expected.Contains(e.RemoteId)).ToArray())
                await RemoveConsumerAsync(e.RemoteId, kind, true);
        }
    }

    private Task DispatchProducerAvailableAsync(JsonNode? e)
    {
        // The event is handled on a pool thread, and the returned task completes once handling
        // ends.
        return Task.Run(async () =>
        {
            var id = Json.Int(e?["remoteId"]); var kind = Json.Str(e?["kind"], "") ?? "";
            if (id != _ownId)
            {
                if (kind == "screen")
                {
                    _availableScreens[id] = "";
                    // An unwatched screen loses any screen-audio consumer it had.
                    if (!_watchedScreens.ContainsKey(id)) await RemoveConsumerAsync(id, "screen_audio", true);
                }
                ProducerChanged?.Invoke(id, kind, true);
                // Audio is always subscribed; screen audio only when ShouldReceiveSharedAudio
                // allows it.
                if (kind == "audio" || kind == "screen_audio" && ShouldReceiveSharedAudio(id)) await AddReceiveAsync(id, kind);
            }
        });
    }
}
