/*
 * Subscribes this session to one remote participant's audio, camera or screen stream. Under a gate
 * it asks the server for a paused consumer, maps the stream's RTP sources to an entry for routing,
 * creates the shared receive peer connection if needed, wires video decoding and loss recovery,
 * then renegotiates one SDP offer covering every entry. All subscriptions share one receive
 * transport and peer; only the first connects the transport and waits for the connection. On
 * failure the entry is unmapped and torn down, a reconnect may be requested, and the exception is
 * rethrown.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using System.Threading.Tasks;
using NAudio.Wave;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;

namespace Cydario.Core.Media {
		public sealed partial class VoiceSession : IAsyncDisposable {
			public async Task AddReceiveAsync(int remoteId,string kind) {
				ReceiveEntry? placeholder=null;
				// Serialises subscriptions so entry numbering, the SDP revision and the shared
				// peer are changed by one call at a time; the finally block always releases it.
				await _receiveGate.WaitAsync(_stop.Token);
				try {
					// An already active subscription for the same remote and kind returns before
					// any server call.
					if(_entries.Any(e=>e.Active&&e.RemoteId==remoteId&&e.Kind==kind))return;
					_receiveTransport??=await _server.MutateAsync("voice.createConsumerTransport",null,_stop.Token);
					var response=await _server.MutateAsync("voice.consume",new{remoteId,kind,rtpCapabilities=_capabilities,paused=true},_stop.Token);
					var parameters=response["consumerRtpParameters"]!;
					var audio=kind=="audio"||kind=="screen_audio";
					var signature=parameters["codecs"]?.ToJsonString();
					// An inactive entry for the same remote and kind is reused and keeps its Mid
					// and Index. With entries audio, video, audio, a new audio entry gets Mid "3"
					// and Index 2.
					var entry=_entries.FirstOrDefault(e=>e.RemoteId==remoteId&&e.Kind==kind);
					var created=entry==null;
					entry??=new ReceiveEntry{Mid=_entries.Count.ToString(),Index=_entries.Count(e=>e.Audio==audio),RemoteId=remoteId,Kind=kind};
					// Zero or missing SSRCs are dropped and duplicates collapse to one.
					var sources=Json.Arr(parameters["encodings"]).Select(x=>(uint)Json.Long(x["ssrc"],0)).Where(s=>s!=0).Distinct().ToArray();
					if(sources.Length==0)throw new IOException("Receiver has no negotiated RTP source.");
					lock(_audioReceiveGate){
						// An SSRC already mapped to a different entry would make packet routing
						// ambiguous, so the call fails instead.
						if(sources.Any(s=>_bySsrc.TryGetValue(s,out var other)&&!ReferenceEquals(other,entry)))
							throw new IOException("Receiver has an ambiguous RTP source.");
						RemoveSources(entry);entry.Parameters=parameters.DeepClone();entry.ConsumerId=Json.Str(response["consumerId"],"");entry.ProducerId=Json.Str(response["producerId"],"");entry.ReceivePolicy=MediaReceivePolicy.FromServer(response["mediaProtection"]);entry.Sources=sources;entry.Active=true;
						foreach(var s in sources)_bySsrc[s]=entry;
					}
					// Set only after the sources are mapped, so the catch block undoes only a
					// registered entry.
					placeholder=entry;
					if(created)_entries.Add(entry);_byIndex[$"{(audio?"audio":"video")}:{entry.Index}"]=entry;
					AppLog.Write("receive-binding",$"own={_ownId} remote={remoteId} kind={kind} index={entry.Index} ssrc={parameters["encodings"]?[0]?["ssrc"]} consumer={entry.ConsumerId} protected={entry.ReceivePolicy!=MediaReceivePolicy.Normal}");
					var created2=_receiver==null;
					_receiver??=_createPeer();
					Task? connected=null;
					// Handlers are attached only when the peer is new, so later subscriptions do
					// not add duplicate callbacks.
					if(created2){ObserveStatistics(_receiver,false);connected=ObserveConnection(_receiver,Localization.T("接收"));_receiver.OnRtpPacketReceivedByIndex+=(i,ep,m,p)=>OnRtp(remoteId,m,i,ep,p);_receiver.OnVideoFrameReceivedByIndex+=(i,ep,ts,b,f)=>OnVideoFrame(remoteId,i,ep,ts,b,f);}
					if(!audio){
						var repair=entry.ReceivePolicy!=MediaReceivePolicy.Normal;
						// Protected streams use the policy's recovery delay, unprotected screen
						// streams use the configured playout delay, and camera streams get zero.
						var playout=repair?entry.ReceivePolicy.VideoRecoveryMilliseconds:kind=="screen"?_settings.ScreenPlayoutMilliseconds:0;
						var decoder=new VideoDecoder(64,playout);entry.Decoder=decoder;
						if(kind=="screen"&&!repair)decoder.SynchronizedPlayoutBudget=()=>SynchronizedReceiveMilliseconds;
						if(kind=="screen"&&playout>0)decoder.PlayoutScheduled+=(t,e)=>{SharedClock(entry).ScheduleVideo(t,e,MediaNow);AppLog.Write("av-playout","source=video-decoder remote="+remoteId+" rtp="+t+" expected="+e.ToString(System.Globalization.CultureInfo.InvariantCulture));};
						// A reused entry's previous recovery is disposed so it stops feeding
						// frames and loss reports.
						entry.Recovery?.Dispose();
						entry.Recovery=new RtpVideoRecovery();
						if(repair){entry.Recovery.RepairWindowMs=900;entry.Recovery.KeyframeAdvanceGraceMs=320;decoder.PacketArrivalMilliseconds=entry.Recovery.PacketArrivalMilliseconds;}
						entry.Recovery.FrameLost+=decoder.RequireKeyframe;
						entry.Recovery.Frame+=(t,b)=>decoder.EnqueueTimed(t,b);
						entry.Recovery.MissingBatch+=(first,count)=>_=_server.MutateAsync("report.lost",new{remoteId,kind,ssrc=entry.Sources.FirstOrDefault(),first,count});
						decoder.KeyframeRequired+=()=>RequestKeyframe(entry);
						entry.PayloadBytes=0;entry.Width=0;entry.Height=0;
						_reports.TryRemove((false,(uint)(Json.Long(parameters["encodings"]?[0]?["ssrc"],0))),out _);
						decoder.Frame+=f=>{
							// Frames that arrive after closing or cancellation are ignored.
							if (_disposed || _stop.IsCancellationRequested) return;
							entry.PayloadBytes += (long)f.PayloadBytes;
							entry.Width=f.Width;entry.Height=f.Height;
							RenderVideo(remoteId,kind,decoder,f);
						};
					}
					// Only new entries add a track; a reused entry keeps its existing track. The
					// format name is the part after the slash, so "video/VP8" gives "VP8".
					if(created){var c=parameters["codecs"]![0]!;var pt=Json.Int(c["payloadType"],0);var clock=Json.Str(c["mimeType"],"").Split('/').Last();var fmtp=string.Join(';',Json.Obj(c["parameters"]).Select(p=>p.Key+"="+p.Value));if(audio)_receiver!.addTrack(new MediaStreamTrack(new List<AudioFormat>{new AudioFormat(pt,clock,48000,2,fmtp)},MediaStreamStatusEnum.RecvOnly));else _receiver!.addTrack(new MediaStreamTrack(new List<VideoFormat>{new VideoFormat(pt,clock,90000,fmtp)},MediaStreamStatusEnum.RecvOnly));}
					// The offer lists every entry, including inactive ones, and each negotiation
					// increments the revision.
					var description=MediasoupSdp.Offer(_receiveTransport,_entries.Select(e=>new MediasoupSdp.ReceiveMedia(e.Mid,e.Kind=="audio"||e.Kind=="screen_audio"?"audio":"video",e.Parameters)).ToList(),++_revision);
					var result=_receiver.setRemoteDescription(new RTCSessionDescriptionInit{type=RTCSdpType.offer,sdp=description});
					if(result!=SetDescriptionResultEnum.OK)throw new IOException(Localization.T("接收连接协商失败：")+result);
					var answer=_receiver.createAnswer(null);
					await _receiver.setLocalDescription(answer);
					// Only the first subscription sends the answer's DTLS parameters and waits up
					// to 20 seconds for the connection.
					if(created2){await _server.MutateAsync("voice.connectConsumerTransport",new{dtlsParameters=MediasoupSdp.Dtls(answer.sdp)},_stop.Token);await connected!.WaitAsync(TimeSpan.FromSeconds(20),_stop.Token);}
					// The consumer is resumed only when the server reports that it started paused.
					if(Json.Bool(response["startPaused"],false))await _server.MutateAsync("voice.resumeConsumer",new{remoteId,kind,consumerId=entry.ConsumerId},_stop.Token);
					// A keyframe request lets video decoding start without waiting for the next
					// keyframe.
					if(!audio)RequestKeyframe(entry);
				} catch(Exception ex) {
					if(placeholder!=null){
						// Runs under the same lock as registration so routing never sees a
						// half-removed entry.
						lock(_audioReceiveGate){placeholder.Active=false;RemoveSources(placeholder);_audio?.Remove(placeholder.Key);}
						placeholder.Recovery?.Dispose();placeholder.Recovery=null;
						if(placeholder.Decoder!=null){await placeholder.Decoder.DisposeAsync();placeholder.Decoder=null;}
					}
					// Reconnects when a registered entry's peer is not connected, or when creating
					// the transport timed out.
					if(!_disposed&&!_stop.IsCancellationRequested&&((placeholder!=null&&_receiver?.connectionState is not RTCPeerConnectionState.connected)||(_receiveTransport==null&&(ex is TimeoutException||ex is RpcException{Code:"TIMEOUT"or"GATEWAY_TIMEOUT"}))))
						RequestReconnect(Localization.T("语音接收通道未能建立，正在重新连接…"));
					// Rethrows with the original stack trace.
					ExceptionDispatchInfo.Capture(ex).Throw();
				} finally { _receiveGate.Release(); }
			}
			/// <summary>
			/// Routes a received RTP packet to the active entry that owns its SSRC. Audio goes to the
			/// mixer under the entry's key, with the member's shared clock for screen audio and the member's saved volume; video
			/// goes to the entry's loss recovery, which feeds the decoder. A packet whose media type
			/// does not match its entry is only counted.
			/// </summary>
			private void OnRtp(int remoteId,SDPMediaTypesEnum media,int index,IPEndPoint endpoint,RTPPacket packet) {
				ReceiveEntry? entry;
				lock(_audioReceiveGate)
					if(!_bySsrc.TryGetValue(packet.Header.SyncSource,out entry)||!entry.Active)return;
				if(entry.Audio!=(media==SDPMediaTypesEnum.audio)){Interlocked.Increment(ref entry.MisroutedPackets);return;}
				ObserveCaptureTime(entry,packet);
				if(!entry.Audio){entry.Recovery?.Push(packet.GetBytes());return;}
				Interlocked.Increment(ref entry.AudioPackets);
				if(entry.Kind=="screen_audio"&&!ShouldReceiveSharedAudio(entry.RemoteId))return;
				_audio?.Receive(entry.Key,packet.Header.SequenceNumber,packet.Payload,packet.Header.Timestamp,entry.Kind=="screen_audio"?SharedClock(entry):null,entry.ReceivePolicy.VoiceRecoveryMilliseconds,_settings.GetUserVolumeForOrigin(_volumeOrigin,entry.RemoteId,entry.Kind));
				AudioPacketReceived?.Invoke(entry.RemoteId,entry.Kind,packet.Payload);
			}
			/// <summary>
			/// A frame the stack assembled itself is decoded only for a video entry without loss
			/// recovery; entries with recovery are fed from their RTP packets.
			/// </summary>
			private void OnVideoFrame(int remoteId,int index,IPEndPoint endpoint,uint timestamp,byte[] frame,VideoFormat format) {
				if(_byIndex.TryGetValue($"video:{index}",out var entry)&&entry.Active&&entry.Recovery==null)
					entry.Decoder?.Push(endpoint,timestamp,frame,format);
			}
			/// <summary>
			/// Frames from a decoder that no active entry holds any more are dropped.
			/// </summary>
			private void RenderVideo(int remoteId,string kind,VideoDecoder decoder,VideoFrame frame) {
				if(_byIndex.Values.Any(e=>e.Active&&ReferenceEquals(e.Decoder,decoder)))VideoFrame?.Invoke(remoteId,kind,frame);
			}
			/// <summary>
			/// The playout budget of an unprotected screen stream: the configured screen playout delay.
			/// </summary>
			private int SynchronizedReceiveMilliseconds=>_settings.ScreenPlayoutMilliseconds;
		}
	}
