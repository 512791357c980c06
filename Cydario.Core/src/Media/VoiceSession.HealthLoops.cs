/*
 * Keeps a voice session healthy and starts sharing an application's audio. A reconcile loop runs
 * its callback at once and then on every timer tick, and a health loop checks the peer connections
 * every five seconds. The health loop asks for a reconnect after a failed or disconnected state
 * has lasted ten seconds, or when the runtime reports a reconnect flag or a media node other than
 * MediaNodeId. Starting application audio replaces any running share, creates the Opus producer
 * before capture begins, and undoes both if capture fails. _stop ends the health loop, and
 * _audioSendGate guards _hasApplicationProducer.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using NAudio.Wasapi.CoreAudioApi;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;

namespace Cydario.Core.Media;

public sealed partial class VoiceSession : IAsyncDisposable
{
    /// <summary>
    /// Calls reconcile once straight away and then once per tick; failures go to failed and the
    /// loop keeps going, while cancellation through stop ends it without an error.
    /// </summary>
    async Task AutoDisconnectLoopAsync(TimeSpan interval, CancellationToken stop,
        Func<Task> reconcile, Action<Exception> failed)
    {
        try
        {
            using var timer = new PeriodicTimer(interval);
            // Returns before the first reconcile call when stop was already requested.
            if (stop.IsCancellationRequested) return;
            do
            {
                try
                {
                    await reconcile();
                }
                catch (OperationCanceledException) when (stop.IsCancellationRequested)
                {
                    // Cancellation from reconcile ends the loop only when stop caused it; any
                    // other cancellation falls through to failed.
                    break;
                }
                catch (Exception ex)
                {
                    failed(ex);
                }
            } while (await timer.WaitForNextTickAsync(stop));
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
        }
    }

    public Task StartApplicationAsync(AudioApplication app, bool excludeTree = false) =>
        StartAudioCaptureCoreAsync(app, excludeTree);

    /// <summary>
    /// Requires _audio to be set. Any earlier application share is stopped before a new producer is
    /// made.
    /// </summary>
    async Task StartAudioCaptureCoreAsync(AudioApplication app, bool exclude)
    {
        if (_audio == null) throw new InvalidOperationException(Localization.T("尚未启动音频设备。"));
        await StopApplicationAsync();
        await ProduceAsync("screen_audio", 1, MediasoupSdp.OpusCodec);
        // The producer flag is set before capture starts, so the cleanup below also covers the new
        // producer.
        lock (_audioSendGate) _hasApplicationProducer = true;
        try
        {
            // 媒体栈已经准备好之后才进入游戏环回捕获，避免只录到本进程静音。
            await _audio.StartApplicationAsync(app, exclude);
            // Listeners are told sharing is on only after capture has started.
            ApplicationSharingChanged?.Invoke(true);
        }
        catch (Exception ex)
        {
            // Tears down the producer and capture, then rethrows the original exception with its
            // stack trace.
            await StopApplicationAsync();
            ExceptionDispatchInfo.Capture(ex).Throw();
        }
    }

    // 周期探测连接真实状态，媒体节点协议受支持时再查询重连指令。
    async Task HealthLoopAsync()
    {
        // Holds the tick count when a failed or disconnected peer was first seen. A connected
        // check clears it, while other states leave it unchanged.
        long? disconnectedSince = null;
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(5), _stop.Token);
                if (IsConnected)
                    disconnectedSince = null;
                else if (_sender?.connectionState is RTCPeerConnectionState.failed
                             or RTCPeerConnectionState.disconnected ||
                         _receiver?.connectionState is RTCPeerConnectionState.failed
                             or RTCPeerConnectionState.disconnected)
                {
                    disconnectedSince ??= Environment.TickCount64;
                    // With polls every five seconds, a failure first seen at T triggers the
                    // reconnect on the poll near T+10s.
                    if (Environment.TickCount64 - disconnectedSince.Value >= 10000)
                    {
                        RequestReconnect();
                        break;
                    }
                }

                // The node query runs on every poll that did not end the loop, even while the
                // peers are down.
                if (!_nodeProtocol || !IsRemoteMediaNode) continue;
                try
                {
                    // A reply slower than ten seconds throws and is logged below, and the loop
                    // keeps polling.
                    var health = await _server.QueryAsync("voice.connection").WaitAsync(TimeSpan.FromSeconds(10), _stop.Token);
                    if (health?["reconnect"]?.GetValue<bool>() == true)
                    {
                        RequestReconnect();
                        break;
                    }

                    // A null reply is compared as null against MediaNodeId, so it also counts as a
                    // node change.
                    if ((health != null ? Json.Str(health["mediaNode"]) : null) != MediaNodeId)
                    {
                        RequestNodeFallback();
                        break;
                    }
                }
                catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
                catch (Exception ex)
                {
                    // Other query errors are only logged; polling goes on.
                    AppLog.Write("media-node", ex.Message);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }
}
