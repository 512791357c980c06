using FFmpeg.AutoGen;
using SIPSorcery.Net;
using SIPSorcery.SIP;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Concentus.Celt;
using Concentus.Enums;
using Concentus.Structs;
using static FFmpeg.AutoGen.ffmpeg;

namespace Cydario.Core.Media;

public sealed partial class VoiceSession : IAsyncDisposable
{
    /// <summary>
    /// Builds a new share encoder at the target bitrate and swaps it in only once it has produced a
    /// complete keyframe chain. Any failure keeps the old encoder running and restores the
    /// controller to the bitrate actually in use.
    /// </summary>
    async Task RunShareReconfigurationAsync(int bitrate, AdaptiveShareBitrate controller, CaptureSource source, bool testPattern, string feedback, CancellationToken stop)
    {
        // Keeps the bitrate between 4000 and the controller's maximum, so a request of 2500
        // becomes 4000.
        bitrate = Math.Clamp(bitrate, 4000, controller.MaximumKbps);
        // Reconfigurations are serialised, so two swaps can never race on _capture.
        await _shareGate.WaitAsync(stop);
        try
        {
            // If sharing stopped while this call waited at the gate, there is no encoder to
            // replace.
            if (stop.IsCancellationRequested || _capture is not { } old)
                return;
            var replacement = CreateShareCapture();
            var warmup = new EncoderWarmupFrames();
            var forwarder = (uint _, byte[] payload) => warmup.Collect(payload);
            replacement.EncodedFrame += forwarder;
            try
            {
                var settings = CaptureSettings(bitrate);
                await replacement.StartAsync(source, settings, testPattern, cancellationToken: stop);
                stop.ThrowIfCancellationRequested();

                // Held across the swap and the replay of the chain, so live frames from either
                // encoder cannot interleave with the priming chain.
                lock (_shareFrameGate)
                {
                    // Open behind the existing encoder first. Only publish this wrapper after its
                    // complete decoder-priming chain is available; the old keyframe cache remains
                    // active until the swap succeeds.
                    (uint RealtimeTimestamp, byte[] Payload)[] chain = warmup.Take();
                    if (chain.Length == 0)
                        throw new IOException("New encoder has no complete bounded keyframe chain.");
                    _capture = replacement;
                    _actualShareBitrate = bitrate;
                    CurrentShareHeight = settings.ShareHeight;
                    CurrentShareFps = settings.ShareFps;
                    // Sender 0 is told a new encoder starts before any of its frames are
                    // forwarded.
                    if (_videoSenders.TryGetValue(0, out RtpVideoSender? sender))
                        sender.BeginEncoder();
                    _preview?.RequireKeyframe();
                    foreach (var frame in chain)
                        ForwardShareFrame(frame.RealtimeTimestamp, frame.Payload);
                }
                // The old encoder is disposed only after the swap, so the share never goes without
                // an encoder.
                await old.DisposeAsync();
                controller.Applied(Environment.TickCount64, ShareSendStatistics);
                AppLog.Write("share-adaptation", $"target={bitrate} kbps, profile={CurrentShareHeight}p/{CurrentShareFps}, {feedback}, sender={ShareSendStatistics}");
            }
            catch (Exception ex)
            {
                // After the swap the replacement is the live capture and must not be disposed
                // here.
                if (!ReferenceEquals(_capture, replacement))
                    await replacement.DisposeAsync();
                controller.Restore(_actualShareBitrate, Environment.TickCount64);
                // Rethrows with the original stack, so the outer handlers either ignore it or log
                // it.
                ExceptionDispatchInfo.Capture(ex).Throw();
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        catch (Exception ex) { AppLog.Write("share-adaptation", ex.Message); }
        finally { _shareGate.Release(); }
    }

    async Task RunMonitorAsync()
    {
        // Tick count when a failed or disconnected peer state was first seen, or null while
        // connected.
        long? disconnectedSince = null;
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(5), _stop.Token);
                if (IsConnected)
                {
                    disconnectedSince = null;
                }
                else if (_sender?.connectionState is RTCPeerConnectionState.failed or RTCPeerConnectionState.disconnected
                         || _receiver?.connectionState is RTCPeerConnectionState.failed or RTCPeerConnectionState.disconnected)
                {
                    // The first failing check starts the timer, and later ones keep that start
                    // time.
                    disconnectedSince ??= Environment.TickCount64;
                    // A reconnect is requested only after 10 seconds of failure without recovery.
                    // With 5-second polling that takes two or three checks.
                    if (Environment.TickCount64 - disconnectedSince >= 10_000)
                    {
                        RequestReconnect();
                        return;
                    }
                }
                if (_nodeProtocol && IsRemoteMediaNode)
                {
                    try
                    {
                        // The query is bounded at 10 seconds, so a stalled reply cannot freeze
                        // monitoring. A timeout is logged and the loop continues.
                        var connection = await ny.QueryAsync("voice.connection", null!, default).WaitAsync(TimeSpan.FromSeconds(10), _stop.Token);
                        if (connection?["reconnect"]?.GetValue<bool>() == true)
                        {
                            RequestReconnect();
                            return;
                        }
                        // A missing reply or a media node other than ours triggers fallback.
                        if ((connection is null ? null : Json.Str(connection["mediaNode"], "")) != MediaNodeId)
                        {
                            RequestNodeFallback();
                            return;
                        }
                    }
                    catch (OperationCanceledException) when (_stop.IsCancellationRequested) { break; }
                    catch (Exception ex) { AppLog.Write("media-node", ex.Message); }
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    async Task RemoveReceiveAsync(int remoteId, string kind, bool closeRemote)
    {
        await _receiveGate.WaitAsync(_stop.Token);
        try
        {
            var entry = _entries.FirstOrDefault(e => e.RemoteId == remoteId && e.Kind == kind);
            if (entry is null)
                return;
            // Deactivating under the audio lock stops the mixer from using this entry while its
            // sources are removed.
            lock (_audioReceiveGate)
            {
                entry.Active = false;
                RemoveSources(entry);
                _audio?.Remove(entry.Key);
            }
            if (kind == "screen")
                SharedClock(remoteId).Reset();
            if (kind == "screen_audio")
                SharedClock(remoteId).ClearAudio();
            entry.Recovery?.Dispose();
            entry.Recovery = null;
            if (closeRemote && ny.Connected)
            {
                // A failed remote close is only logged, so local teardown still finishes.
                try { await ny.MutateAsync("voice.closeConsumer", new { remoteId, kind, consumerId = entry.ConsumerId }, _stop.Token); }
                catch (Exception ex) { AppLog.Write("close-consumer", ex.Message); }
            }
            // The decoder is disposed last, after the entry is inactive and its sources are gone.
            if (entry.Decoder is not null)
            {
                await entry.Decoder.DisposeAsync();
                entry.Decoder = null;
            }
        }
        finally { _receiveGate.Release(); }
    }

    public async Task ShareApplicationAsync(AudioApplication app, bool exclude)
    {
        if (_audio is null) throw new InvalidOperationException(Localization.T("尚未启动音频设备。"));
        // Any earlier application share is stopped first, so only one runs at a time.
        await StopApplicationAsync();
        await ProduceAsync("screen_audio", 1, MediasoupSdp.OpusCodec);
        lock (_audioSendGate) _hasApplicationProducer = true;
        try
        {
            await _audio.StartApplicationAsync(app, exclude);
            ApplicationSharingChanged?.Invoke(true);
        }
        catch (Exception ex)
        {
            // Undoes the producer registered above before rethrowing.
            await StopApplicationAsync();
            ExceptionDispatchInfo.Capture(ex).Throw();
        }
    }
}
