/*
 * Tears down, queries and joins a voice session. DisposeAsync marks the session disposed and
 * muted, releases media, sends a leave request while holding the mute gate, and then always resets
 * the joined state and raises Ended. GetAudioListenersAsync maps the server's listener rows by
 * remote id. JoinAsyncCore sends the join request and records the channel and media node details
 * from the reply.
 */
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
    /// <summary>
    /// Sent as the resume flag in every voice.join request.
    /// </summary>
    private bool _resumeOnly;

    public async ValueTask DisposeAsync()
    {
        if (this._disposed) return;
        // Both flags change together under the audio send gate, so code holding that gate sees a
        // consistent state.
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
                // The leave call is serialized against other holders of the mute gate.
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
                // Errors are logged and swallowed, so the reset below still runs and disposal does
                // not throw.
                AppLog.Write("voice-leave", ex.ToString());
            }
            finally
            {
                // Runs whether or not the leave succeeded.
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
            // Checked again after the await, because the connection may have dropped or the
            // session stopped meanwhile.
            if (!this.IsConnected || this._stop.IsCancellationRequested) return null;
            // Example: sessions [{remoteId:5, listeners:[{userId:7, soundMuted:true}]}] gives {5:
            // [AudioListener(7, true)]}. Duplicate remoteIds make ToDictionary throw, and the
            // catch turns that into null.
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
        // When deafened, muted is sent as true even if the session is not muted.
        var initial = await this._connection.MutateAsync("voice.join", new { channelId, resume = this._resumeOnly, transport = "native", protocolVersion = 2, mediaNodePolicy = forceTokyo ? "tokyo" : "auto", state = new { muted = this._muted || this._deafened, deafened = this._deafened } });
        this._joined = true;
        this.ChannelId = channelId;
        this._nodeProtocol = initial?["mediaNode"] != null;
        // Falls back to "unknown" when the reply has no mediaNode.
        this.MediaNodeId = (initial?["mediaNode"] is { } node ? Json.Str(node["id"], "") : null) ?? "unknown";
        this.UsedNodeFallback = forceTokyo || (initial?["mediaNode"] is { } selectedNode ? Json.Str(selectedNode["selection"], "") : null) == "fallback";
        return initial;
    }
}
