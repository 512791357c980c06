/*
 * Drives this voice session's calls to the server through _server. JoinAsync registers the channel and
 * records which media node was chosen. ConnectSenderAsync builds a send-only peer and negotiates
 * it against the server's producer transport. GetAudioListenersAsync polls listener state while
 * connected, and DisposeAsync tears down media before leaving. The methods share _joined,
 * ChannelId, _muted and the _stop token, and a leave is only sent after JoinAsync has marked the
 * session joined.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Cydario.Core.Media;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;

namespace Cydario.Core.Media;

public sealed partial class VoiceSession : IAsyncDisposable
{
    private async Task ConnectSenderAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Status?.Invoke(Localization.T("正在建立安全语音连接…"));
        // The transport description returned here is kept because the SDP answer built later from
        // the local offer depends on it.
        JsonNode result = await _server.MutateAsync("voice.createProducerTransport", null, cancellationToken);
        _sendTransport = result;
        _sender = _createPeer();
        SIPSorceryMedia.Abstractions.AudioFormat format = new SIPSorceryMedia.Abstractions.AudioFormat(111, "opus", 48000, 2, "minptime=10;useinbandfec=1;stereo=1");
        ((RTPSession)_sender).addTrack(new MediaStreamTrack(new List<SIPSorceryMedia.Abstractions.AudioFormat> { format }, MediaStreamStatusEnum.SendOnly));
        ((RTPSession)_sender).addTrack(new MediaStreamTrack(new List<SIPSorceryMedia.Abstractions.AudioFormat> { format }, MediaStreamStatusEnum.SendOnly));
        ((RTPSession)_sender).addTrack(new MediaStreamTrack(new List<SIPSorceryMedia.Abstractions.VideoFormat>
        {
            new SIPSorceryMedia.Abstractions.VideoFormat(102, "H264", 90000, "packetization-mode=1;level-asymmetry-allowed=1;profile-level-id=42e01f")
        }, MediaStreamStatusEnum.SendOnly));
        ((RTPSession)_sender).addTrack(new MediaStreamTrack(new List<SIPSorceryMedia.Abstractions.VideoFormat>
        {
            new SIPSorceryMedia.Abstractions.VideoFormat(102, "H264", 90000, "packetization-mode=1;level-asymmetry-allowed=1;profile-level-id=42e01f")
        }, MediaStreamStatusEnum.SendOnly));
        ObserveStatistics(_sender, sending: true);
        JsonNode? capabilities = _capabilities;
        // Capture-time extensions are added only when the stored capabilities advertise a matching
        // header extension; with no capabilities recorded they are skipped.
        bool captureTime = capabilities != null && Json.Arr(capabilities["headerExtensions"]).Any(IsCaptureTimeHeaderExtension);

        void ApplyCaptureTime()
        {
            foreach (MediaStreamTrack track in ((RTPSession)_sender).AudioStreamList.Cast<MediaStream>().Concat(((RTPSession)_sender).VideoStreamList).Select((MediaStream s) => s.LocalTrack))
            {
                track.HeaderExtensions[12] = new CaptureTimeExtension(12);
            }
        }

        if (captureTime)
        {
            // The extension is applied before the offer so that the local description includes it.
            ApplyCaptureTime();
        }
        // Observation starts before negotiation so that a state change during the offer and answer
        // is not missed; the task is awaited at the end.
        Task connected = ObserveConnection(_sender, Localization.T("发送"));
        RTCSessionDescriptionInit offer = _sender.createOffer(null);
        await _sender.setLocalDescription(offer);
        _sendOffer = offer.sdp;
        // The server receives the DTLS parameters taken from the local offer, and the answer is
        // then built locally from that offer and the stored transport rather than received.
        await _server.MutateAsync("voice.connectProducerTransport", new { dtlsParameters = MediasoupSdp.Dtls(offer.sdp) }, cancellationToken);
        SetDescriptionResultEnum setDescriptionResultEnum = _sender.setRemoteDescription(new RTCSessionDescriptionInit
        {
            type = RTCSdpType.answer,
            sdp = MediasoupSdp.Answer(offer.sdp, _sendTransport)
        });
        // Any result other than OK stops the connection attempt with an IOException that carries
        // the enum value.
        if (setDescriptionResultEnum != SetDescriptionResultEnum.OK)
        {
            throw new IOException(Localization.T("发送连接协商失败：") + setDescriptionResultEnum);
        }
        if (captureTime)
        {
            // The extension is applied again once the answer is set, so the local tracks carry it
            // after negotiation as well as before.
            ApplyCaptureTime();
        }
        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token, cancellationToken);
        // Either the caller's token or _stop can cancel this wait, and WaitAsync throws
        // TimeoutException if the connection is not made within 20 seconds.
        await connected.WaitAsync(TimeSpan.FromSeconds(20.0), linked.Token);
    }

    private static bool IsCaptureTimeHeaderExtension(JsonNode? extension) =>
        extension is not null && Json.Str(extension["uri"]) == "http://www.webrtc.org/experiments/rtp-hdrext/abs-capture-time";

    /// <summary>True once the session has been disposed, whether by its owner or on its own.</summary>
    public bool Closed => _disposed;

    public async ValueTask DisposeAsync()
    {
        // Repeated disposal returns immediately.
        if (_disposed)
        {
            return;
        }
        // _disposed and _muted are set under _audioSendGate, so code that sends audio under the
        // same lock sees the session as muted once disposal starts.
        lock (_audioSendGate)
        {
            _disposed = true;
            _muted = true;
        }
        try
        {
            await DisposeMediaAsync();
        }
        finally
        {
            try
            {
                try
                {
                    // Holding the gate keeps the leave from overlapping a mute update; any failure
                    // here is only logged, so disposal goes on.
                    await _muteUpdateGate.WaitAsync();
                    try
                    {
                        if (_joined && _server.Connected)
                        {
                            await _server.MutateAsync("voice.leave", null);
                        }
                    }
                    finally
                    {
                        _muteUpdateGate.Release();
                    }
                }
                catch (Exception ex)
                {
                    AppLog.Write("voice-leave", ex.ToString());
                }
            }
            finally
            {
                // This cleanup runs whatever happened above, so ChannelId is reset to 0 and Ended
                // fires even when leaving failed.
                _joined = false;
                ChannelId = 0;
                AudioCleanup.Run("voice ended notification", () => Ended?.Invoke());
            }
        }
    }

    public async Task<IReadOnlyDictionary<int, AudioListener[]>?> GetAudioListenersAsync()
    {
        if (!IsConnected)
        {
            return null;
        }
        try
        {
            JsonNode result = await _server.QueryAsync("voice.audioListeners");
            // This is checked again after the await because the session may have disconnected or
            // stopped while the query ran; a late answer is discarded as null.
            if (!IsConnected || _stop.IsCancellationRequested)
            {
                return null;
            }
            // Each session row maps its remoteId to its non-null listeners. For example, sessions
            // [{remoteId:4, listeners:[{userId:9, soundMuted:true}]}] gives {4: [AudioListener(9,
            // true)]}. A repeated remoteId makes ToDictionary throw, and the catch turns that into
            // null.
            return result != null
                ? ((IEnumerable<JsonNode>)Json.Arr(result["sessions"])).Where((JsonNode row) => row != null).ToDictionary((JsonNode row) => Json.Int(row["remoteId"]), (JsonNode row) => ((IEnumerable<JsonNode>)Json.Arr(row["listeners"])).Where((JsonNode listener) => listener != null).Select((JsonNode listener) => new AudioListener(Json.Int(listener["userId"]), Json.Bool(listener["soundMuted"]))).ToArray())
                : null;
        }
        catch (Exception)
        {
            // Any failure yields null, the same result as not being connected.
            return null;
        }
    }

    private async Task<JsonNode> JoinAsync(int channelId, bool forceTokyo)
    {
        // Being deafened also reports the mic as muted. The media preference is "tokyo" when
        // forced and "auto" otherwise.
        JsonNode result = await _server.MutateAsync("voice.join", new
        {
            channelId,
            resumeOnly = _resumeOnly,
            client = "native",
            mediaNodeProtocol = 2,
            mediaPreference = forceTokyo ? "tokyo" : "auto",
            state = new { micMuted = _muted || _deafened, soundMuted = _deafened }
        });
        _joined = true;
        ChannelId = channelId;
        // A mediaNode object in the reply selects the node protocol; MediaNodeId becomes "unknown"
        // only when no mediaNode is returned.
        _nodeProtocol = result?["mediaNode"] != null;
        MediaNodeId = (result?["mediaNode"] is JsonNode node ? Json.Str(node["id"], "") : null) ?? "unknown";
        // A fallback is reported when one was forced or when the server's selection reads
        // "fallback".
        UsedNodeFallback = forceTokyo || (result?["mediaNode"] is JsonNode selectionNode ? Json.Str(selectionNode["selection"], "") : null) == "fallback";
        return result;
    }

    /// <summary>
    /// Every five seconds while connected: reports the reception of each watched screen and reads
    /// its viewer list, reads the viewers of the own share, and feeds the own audio's reported loss
    /// to the encoder. It ends with the session's _stop.
    /// </summary>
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
                            await this._server.MutateAsync("voice.reportScreenReception", new
                            {
                                remoteId = entry.RemoteId,
                                consumerId = entry.ConsumerId,
                                lossRatio = hasFreshMetrics ? metrics!.Loss : (double?)null,
                                jitterMs = hasFreshMetrics ? metrics!.Jitter : (double?)null,
                            });
                            var viewerState = await this._server.QueryAsync("voice.screenViewers", new { owner = entry.RemoteId });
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
                                var viewerState = await this._server.QueryAsync("voice.screenViewers");
                                // The capture can be replaced or cleared while the query is
                                // awaited; skipping this round keeps a stale viewer list from
                                // being stored against the new capture.
                                if (!ReferenceEquals(this._capture, capture)) continue;
                                var viewers = (viewerState is null ? [] : Json.Arr(viewerState["viewers"]).ToArray()) ?? [];
                                this._screenViewers = viewers.Select(v => Json.Int(v)).Where(id => id > 0 && id != this._ownId).Distinct().ToArray();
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
