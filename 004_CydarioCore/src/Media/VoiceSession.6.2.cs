using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json.Nodes;
using Cydario.Core.Media.Audio;
using Cydario.Core.Media.Native;
using Cydario.Core.Network;
using SIPSorcery.Net;

namespace Cydario.Core.Media;

public sealed partial class VoiceSession : IAsyncDisposable
{
    private bool _resumeOnly;

    public async ValueTask DisposeAsync()
    {
        if (this._disposed) return;
        // Setting muted under the send gate means no audio frame that checks the gate can go out
        // once disposal has begun.
        lock (this._audioSendGate)
        {
            this._disposed = true;
            this._muted = true;
        }
        try
        {
            await this.DisposeMediaAsync();
        }
        finally
        {
            try
            {
                // Taking the mute gate keeps the leave from interleaving with a mute or deafen
                // update still in flight.
                await this._muteUpdateGate.WaitAsync();
                try
                {
                    if (this._joined && this._connection.Connected)
                        await this._connection.MutateAsync("voice.leave", null);
                }
                finally
                {
                    this._muteUpdateGate.Release();
                }
            }
            catch (Exception ex)
            {
                AppLog.Write("voice-leave", ex.ToString());
            }
            finally
            {
                // These run even when the leave fails or the connection is down, so the session
                // always ends in a left state and Ended is raised once disposal gets this far.
                this._joined = false;
                this.ChannelId = 0;
                AudioCleanup.Run("voice ended notification", () => this.Ended?.Invoke());
            }
        }
    }

    public async Task<IReadOnlyDictionary<int, AudioListener[]>?> GetAudioListenersAsync()
    {
        if (!this.IsConnected) return null;
        try
        {
            var result = await this._connection.QueryAsync("voice.audioListeners");
            // The session may have stopped while the query was awaited; null is returned rather
            // than a stale listener map.
            if (!this.IsConnected || this._stop.IsCancellationRequested) return null;
            // Rows with the same remoteId make ToDictionary throw, and the catch below turns that
            // into null.
            return result is null ? null : Json.Arr(result["sessions"])
                .Where(row => row != null)
                .ToDictionary(
                    row => Json.Int(row!["remoteId"], 0),
                    row => Json.Arr(row!["listeners"])
                        .Where(listener => listener != null)
                        .Select(listener => new AudioListener(Json.Int(listener!["userId"], 0), Json.Bool(listener["soundMuted"], false)))
                        .ToArray());
        }
        catch (Exception)
        {
            return null;
        }
    }

    public async Task<JsonNode?> JoinAsyncCore(int channelId, bool forceTokyo)
    {
        var initial = await this._connection.MutateAsync("voice.join", new { channelId, resume = this._resumeOnly, transport = "native", protocolVersion = 2, mediaNodePolicy = forceTokyo ? "tokyo" : "auto", state = new { muted = this._muted || this._deafened, deafened = this._deafened } });
        this._joined = true;
        this.ChannelId = channelId;
        this._nodeProtocol = initial?["mediaNode"] != null;
        // With no media node in the reply, or a node with no id, this becomes "unknown".
        this.MediaNodeId = (initial?["mediaNode"] is { } node ? Json.Str(node["id"], "") : null) ?? "unknown";
        // Forcing Tokyo always counts as a fallback, whatever selection the server reports.
        this.UsedNodeFallback = forceTokyo || (initial?["mediaNode"] is { } selectedNode ? Json.Str(selectedNode["selection"], "") : null) == "fallback";
        return initial;
    }

    private async Task ScreenReceivePolicyLoopAsync()
    {
        try
        {
            while (!this._stop.IsCancellationRequested)
            {
                try
                {
                    if (this.IsConnected)
                    {
                        var entries = this._byIndex.Values
                            .Where(e => e.Active && e.Kind == "screen" && this._watchedScreens.ContainsKey(e.RemoteId))
                            .ToArray();
                        foreach (var entry in entries)
                        {
                            // With no first encoding or ssrc this is 0, which matches no report,
                            // so loss and jitter are sent as null.
                            var ssrc = (uint)(entry.Parameters["encodings"]?[0] is { } encoding ? Json.Long(encoding["ssrc"], 0) : 0);
                            ReportMetrics metrics;
                            // Reports older than 10 seconds count as missing, so the server gets
                            // null rather than old loss and jitter.
                            var hasFreshMetrics = this._reports.TryGetValue((false, ssrc), out metrics) && Stopwatch.GetElapsedTime(metrics.At).TotalSeconds < 10;
                            await this._connection.MutateAsync("voice.reportScreenReception", new
                            {
                                remoteId = entry.RemoteId,
                                consumerId = entry.ConsumerId,
                                lossRatio = hasFreshMetrics ? metrics!.Loss : (double?)null,
                                jitterMs = hasFreshMetrics ? metrics!.Jitter : (double?)null,
                            });
                            var viewerState = await this._connection.QueryAsync("voice.screenViewers", new { owner = entry.RemoteId });
                            // The awaits above can outlast the screen share or the watch, so this
                            // is checked again before storing, and no viewer list is kept for a
                            // screen that has stopped or is no longer watched.
                            if (entry.Active && this._watchedScreens.ContainsKey(entry.RemoteId) && this._byIndex.Values.Any(e => e.Active && e.Kind == "screen" && e.RemoteId == entry.RemoteId))
                                this._remoteViewers[entry.RemoteId] = (viewerState is null ? [] : Json.Arr(viewerState["viewers"]).Select(v => Json.Int(v)).Where(id => id > 0).Distinct().ToArray(), Environment.TickCount64);
                        }
                        if (!this.IsEnhancedSharing)
                        {
                            if (this.IsSharing)
                            {
                                var capture = this._capture;
                                var viewerState = await this._connection.QueryAsync("voice.screenViewers");
                                // The capture can be replaced or cleared while the query is
                                // awaited; skipping this round keeps a stale viewer list from
                                // being stored against the new capture.
                                if (!ReferenceEquals(this._capture, capture)) continue;
                                var viewers = (viewerState is null ? [] : Json.Arr(viewerState["viewers"]).ToArray()) ?? [];
                                this._screenViewers = viewers.Select(v => Json.Int(v)).Where(id => id > 0 && id != this.Uid).Distinct().ToArray();
                                Interlocked.Exchange(ref this._viewersAt, Environment.TickCount64);
                            }
                            else
                            {
                                this._screenViewers = [];
                                Interlocked.Exchange(ref this._viewersAt, 0);
                            }
                        }
                        var localSsrc = ((RTPSession?)this._sender)?.AudioStreamList.FirstOrDefault()?.LocalTrack.Ssrc;
                        // Expected loss is only fed to the encoder from a report on our own first
                        // audio stream that is under 15 seconds old.
                        if (localSsrc.HasValue && this._reports.TryGetValue((true, localSsrc.Value), out var ownAudioReport) && Stopwatch.GetElapsedTime(ownAudioReport.At).TotalSeconds < 15)
                            this._audio?.SetExpectedLoss(ownAudioReport.Loss);
                    }
                }
                catch (Exception ex) when (!this._stop.IsCancellationRequested)
                {
                    AppLog.Write("screen-reception", ex.Message);
                }
                // A cancelled delay ends the loop through the OperationCanceledException catch
                // below.
                await Task.Delay(5000, this._stop.Token);
            }
        }
        catch (OperationCanceledException) { }
    }
}
