/*
 * Subscribes to remote peers' media and publishes local media through a server-side
 * mediasoup-style API, using SIPSorcery peer connections. ConsumeAsync runs one call at a time. It
 * asks the server for a paused consumer, binds that consumer's RTP SSRCs to a receive entry and,
 * for video kinds, wires up a decoder and loss recovery. It then renegotiates the single receive
 * peer by building an offer from all entries and answering it locally. If any step fails, the
 * entry is unbound, its decoder state is released and a reconnect may be requested before the
 * exception is rethrown. PublishAsync builds the send peer, offers locally and applies an answer
 * derived from the producer transport.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using MediasoupProtocol;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;

namespace Cydario.Core.Media;

public sealed partial class VoiceSession : IAsyncDisposable {
    public async Task ConsumeAsync(int remoteId, string kind) {
        // The gate makes ConsumeAsync calls run one at a time, so _entries, _revision and receiver
        // negotiation never interleave between them.
        await _receiveGate.WaitAsync(_stop.Token);
        ReceiveEntry? created = null;
        try {
            // An already active entry for this remote and kind makes the call a no-op; an inactive
            // one is reused below.
            if (_entries.Any(item => item.RemoteId == remoteId && item.Kind == kind && item.Active)) return;
            _receiveTransport ??= await _api.MutateAsync("voice.createConsumerTransport", null, _stop.Token);
            JsonNode consumed = await _api.MutateAsync("voice.consume", new { peerId=remoteId, kind, rtpCapabilities=_capabilities, paused=true }, _stop.Token);
            JsonNode rtp = consumed["consumerRtpParameters"]!;
            bool audio=kind is "audio" or "screen_audio";
            string? codecSignature=rtp["codecs"]?.ToJsonString();
            ReceiveEntry? entry=_entries.FirstOrDefault(item=>item.RemoteId==remoteId&&item.Kind==kind);
            // A new entry takes the next sequential mid, and its Index counts the existing entries
            // of the same audio or video class. For example, with audio, screen and video entries
            // present, a new screen_audio entry gets Mid "3" and Index 1.
            bool createdNow=entry==null; entry ??= new ReceiveEntry { Mid=_entries.Count.ToString(), Index=_entries.Count(item=>(item.Kind is "audio" or "screen_audio")==audio), RemoteId=remoteId, Kind=kind };
            // Zero SSRCs are dropped and duplicates collapse, so an encoding list without usable
            // SSRCs throws.
            uint[] sources=Json.Arr(rtp["encodings"]).Select(item=>(uint)Json.Int(item?["ssrc"])).Where(s=>s!=0).Distinct().ToArray();
            if (sources.Length==0) throw new IOException("Receiver has no negotiated RTP source.");
            lock(_audioReceiveGate) {
                // An SSRC already routed to an entry would make incoming packets ambiguous, so the
                // call aborts before the map changes.
                if (sources.Any(ssrc=>_bySsrc.ContainsKey(ssrc))) throw new IOException("Receiver has an ambiguous RTP source.");
                RemoveSources(entry);
                entry.Parameters=rtp.DeepClone(); entry.ConsumerId=Json.Str(consumed["consumerId"]); entry.ProducerId=Json.Str(consumed["producerId"]); entry.Sources=sources; entry.Active=true;
                foreach(uint source in sources) _bySsrc[source]=entry;
            }
            // Recording created lets the catch undo this binding if a later step fails.
            created=entry; if(createdNow) _entries.Add(entry);
            _byIndex[(audio?"audio":"video")+":"+entry.Index]=entry; AppLog.Write("receive-binding","own="+_own+" remote="+remoteId+" kind="+kind+" index="+entry.Index+" ssrc="+rtp["encodings"]?[0]?["ssrc"]+" consumer="+entry.ConsumerId);
            bool createReceiver=_receiver==null; _receiver??=_createPeer(); Task? receiveDone=null;
            // Statistics and connection observation are attached only when the receive peer is
            // first created.
            if(createReceiver) { ObserveStatistics(_receiver,false); receiveDone=ObserveConnection(_receiver,Localization.T("接收")); _receiver.OnRtpPacketReceivedByIndex+=(_,_,_,_)=>{}; }
            if(!audio) {
                // Only screen video gets a playout delay; camera video plays immediately.
                int playout=kind=="screen" ? _settings.ScreenPlayoutMilliseconds : 0;
                entry.Decoder=new(64,playout);
                if(kind=="screen") entry.Decoder.SynchronizedPlayoutBudget=()=>(int)Math.Round(_playoutPeer.Delay);
                if(kind=="screen"&&playout>0) entry.Decoder.PlayoutScheduled+=(ts,ms)=>_playoutPeer.Schedule(ts,ms,"remote 0x"+ts.ToString("X8"));
                // Recovery is rebuilt on each consume; a lost frame makes the decoder require a
                // keyframe.
                entry.Recovery?.Dispose(); entry.Recovery=new(null); entry.Recovery.FrameLost+=entry.Decoder.RequireKeyframe;
                entry.Recovery.Frame+=(_,b)=>entry.Decoder.ReceiveFrame(b);
                // Missing packet ranges are reported as a raw RTCP NACK for the entry's first
                // SSRC.
                entry.Recovery.MissingBatch+=(start,count)=>{ var nack=new NackControl(1014+(int)(entry.Index*2), entry.Sources[0],start,count); _receiver.SendRtcpRaw(SDPMediaTypesEnum.video, nack.RawPacket()); };
                entry.Decoder.KeyframeRequired+=()=>RequestKeyframe(entry);
                entry.PayloadBytes=0; entry.Width=0; entry.Height=0;
                        entry.Decoder.Frame+=frame=>{ entry.PayloadBytes=frame.PayloadBytes;entry.Width=frame.Width;entry.Height=frame.Height;AppLog.Write("receive-frame","own="+_own+" kind="+kind+" payload="+frame.PayloadBytes+" size="+frame.Width+"x"+frame.Height);};
            }
            // Tracks are added only for new entries, because a reused entry already has one.
            if(createdNow) {
                // Only the first codec is used, and its name is taken after the slash, so
                // "video/H264" becomes "H264".
                JsonNode codec=rtp["codecs"]![0]!; int payload=Json.Int(codec["payloadType"]); string name=Json.Str(codec["mimeType"]).Split('/').Last();
                string fmtp=string.Join(';',Json.Obj(codec["parameters"]).Select(p=>p.Key+"="+p.Value));
                if(audio) _receiver.addTrack(new(new() { new AudioFormat(payload,name,48000,2,fmtp) }, MediaStreamStatusEnum.RecvOnly));
                else _receiver.addTrack(new(new() { new VideoFormat(payload,name,90000,fmtp) }, MediaStreamStatusEnum.RecvOnly));
            }
            // The offer lists every entry, inactive ones included, and each renegotiation
            // increments _revision.
            JsonNode transport=_receiveTransport!; var receiveList=_entries.Select(e=>new MediasoupSdp.ReceiveMedia(e.Mid,e.Kind is "audio"or"screen_audio"?"audio":"video",e.Parameters!)).ToList();
            string offer=MediasoupSdp.Offer(transport,receiveList,++_revision); SetDescriptionResultEnum result=_receiver.setRemoteDescription(new(){ type=RTCSdpType.offer, sdp=offer });
            if(result!=SetDescriptionResultEnum.OK) throw new IOException(Localization.T("接收连接协商失败：")+result);
            RTCSessionDescriptionInit answer=_receiver.createAnswer(null); await _receiver.setLocalDescription(answer);
            // Only on first creation are the answer's DTLS parameters sent to the server, followed
            // by a wait of up to 20 seconds for the connection.
            if(createReceiver) { await _api.MutateAsync("voice.connectConsumerTransport",new{dtlsParameters=MediasoupSdp.Dtls(answer.sdp)},_stop.Token); await receiveDone!.WaitAsync(TimeSpan.FromSeconds(20),_stop.Token); }
            // The consumer is resumed only when the server reports that it started paused.
            if(Json.Bool(consumed["startPaused"])) await _api.MutateAsync("voice.resumeConsumer",new{peerId=remoteId,kind,consumerId=entry.ConsumerId},_stop.Token);
            // A keyframe is requested so decoding can begin without waiting for the next one.
            if(!audio) RequestKeyframe(entry);
        } catch(Exception ex) {
            if(created!=null) {
                // The binding is undone under the same lock that created it.
                lock(_audioReceiveGate) { created.Active=false; RemoveSources(created); _audio?.Remove(created.Key); }
                created.Recovery?.Dispose(); created.Recovery=null;
                if(created.Decoder!=null) { await created.Decoder.DisposeAsync(); created.Decoder=null; }
                // A reconnect is requested only while the session is live and the receiver is not
                // connected.
                if(!_disposed&&!_stop.IsCancellationRequested&&_receiver?.connectionState!=RTCPeerConnectionState.connected) RequestReconnect();
            }
            // Rethrowing this way keeps the original stack trace.
            ExceptionDispatchInfo.Capture(ex).Throw();
        } finally { _receiveGate.Release(); }
    }

    public async Task PublishAsync() {
        Status?.Invoke(Localization.T("正在建立安全语音连接…"));
        _sendTransport=await _api.MutateAsync("voice.createProducerTransport");
        _sender=_createPeer();
        // The same Opus format backs both audio tracks; the two H264 video tracks share payload
        // type 102.
        var audio=new AudioFormat(111,"opus",48000,2,"minptime=10;useinbandfec=1;stereo=1");
        _sender.addTrack(new(new(){audio},MediaStreamStatusEnum.SendOnly));
        _sender.addTrack(new(new(){audio},MediaStreamStatusEnum.SendOnly));
        _sender.addTrack(new(new(){new VideoFormat(102,"H264",90000,"packetization-mode=1;level-asymmetry-allowed=1;profile-level-id=42e01f")},MediaStreamStatusEnum.SendOnly));
        _sender.addTrack(new(new(){new VideoFormat(102,"H264",90000,"packetization-mode=1;level-asymmetry-allowed=1;profile-level-id=42e01f")},MediaStreamStatusEnum.SendOnly));
        ObserveStatistics(_sender,true);
        // Capture timestamps are sent only when the server's capabilities list this header
        // extension URI.
        bool timed=_capabilities!=null&&Json.Arr(_capabilities["headerExtensions"]).Any(item=>
            string.Equals(Json.Str(item?["uri"]),CaptureTimeExtension.Uri,StringComparison.Ordinal));
        if(timed) foreach(var stream in _sender.AudioStreamList.Cast<MediaStream>().Concat(_sender.VideoStreamList))
            stream.LocalTrack.HeaderExtensions[12]=new CaptureTimeExtension(12);
        // Connection observation starts before negotiation begins.
        Task sendDone=ObserveConnection(_sender,Localization.T("发送")); var offer=_sender.createOffer(null); await _sender.setLocalDescription(offer);
        _sendOffer=offer.sdp;
        // DTLS parameters from the local offer reach the server before the answer is applied.
        await _api.MutateAsync("voice.connectProducerTransport",new{dtlsParameters=MediasoupSdp.Dtls(offer.sdp)});
        var result=_sender.setRemoteDescription(new(){ type=SIPSorcery.Net.RTCSdpType.answer, sdp=MediasoupSdp.Answer(offer.sdp,_sendTransport) });
        if(result!=SetDescriptionResultEnum.OK) throw new IOException(Localization.T("发送连接协商失败：")+result);
        // The extension is assigned again after the remote answer, matching the assignment before
        // the offer.
        if(timed) foreach(var stream in _sender.AudioStreamList.Cast<MediaStream>().Concat(_sender.VideoStreamList))
            stream.LocalTrack.HeaderExtensions[12]=new CaptureTimeExtension(12);
        // The wait ends after 20 seconds or when the session stops.
        await sendDone.WaitAsync(TimeSpan.FromSeconds(20),_stop.Token);
    }
}
