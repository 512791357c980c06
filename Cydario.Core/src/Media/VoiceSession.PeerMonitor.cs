/*
 * Watches peer connection health and, for remote media nodes, the server's view of the connection,
 * then hands off to a reconnect or a node fallback. It also starts sharing an application's audio.
 * RunMonitorAsync returns right after requesting either action, so one monitor run makes at most
 * one request.
 */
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
    /// Polls every five seconds until _stop is cancelled, and the outer catch absorbs the
    /// cancellation thrown by Task.Delay.
    /// </summary>
    async Task RunMonitorAsync()
    {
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
                    // The first failed or disconnected poll stamps the time, and later unhealthy
                    // polls keep that stamp. A state that is neither connected nor failed or
                    // disconnected also leaves it unchanged.
                    disconnectedSince ??= Environment.TickCount64;
                    // With five-second polls, failures seen at 0, 5 and 10 s trigger the reconnect
                    // on the third poll.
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
                        // The query is bounded to 10 seconds. A timeout falls into the general
                        // catch, is logged, and polling continues.
                        var connection = await ny.QueryAsync("voice.connection", null!, default).WaitAsync(TimeSpan.FromSeconds(10), _stop.Token);
                        if (connection?["reconnect"]?.GetValue<bool>() == true)
                        {
                            RequestReconnect();
                            return;
                        }
                        // A missing reply compares as null, so it triggers the fallback whenever
                        // MediaNodeId is set, just as a different node id does.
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

    public async Task ShareApplicationAsync(AudioApplication app, bool exclude)
    {
        if (_audio is null) throw new InvalidOperationException(Localization.T("尚未启动音频设备。"));
        // Any earlier share is stopped before the new producer is created.
        await StopApplicationAsync();
        await ProduceAsync("screen_audio", 1, MediasoupSdp.OpusCodec);
        // Set under _audioSendGate only after ProduceAsync has succeeded.
        lock (_audioSendGate) _hasApplicationProducer = true;
        try
        {
            await _audio.StartApplicationAsync(app, exclude);
            ApplicationSharingChanged?.Invoke(true);
        }
        catch (Exception ex)
        {
            // A failed start rolls the share back, then rethrows the original exception with its
            // stack trace kept. ApplicationSharingChanged is raised only on success.
            await StopApplicationAsync();
            ExceptionDispatchInfo.Capture(ex).Throw();
        }
    }
}
