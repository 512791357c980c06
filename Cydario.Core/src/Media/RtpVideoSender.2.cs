/*
 * Paces video frames onto an RTP stream and resends lost packets when the receiver reports them.
 * Send splits each frame into NAL payloads, whole or as type-28 fragments, and queues them under
 * _gate. The scheduler calls Drain, which spends a main byte budget on queued originals and a
 * separate repair budget on cached packets that Retry queued. OnReport handles receiver loss
 * reports, keyframe requests (PT 206, FMT 1 or 4) and generic NACKs (PT 205, FMT 1). Dispose marks
 * the sender closed, clears every queue and unregisters from the scheduler.
 */
using System.Buffers.Binary;
using System.Net;
using SIPSorcery.Net;

namespace Cydario.Core.Media;

public sealed class RtpVideoSender:IDisposable
{
    readonly object _gate=new();
    readonly Dictionary<ushort,Cached> _cache=new();
    readonly Queue<ushort> _order=new();
    readonly VideoStream _stream;
    /// <summary>
    /// The RTP timestamp starts at a random value and advances by each frame's duration.
    /// </summary>
    uint _timestamp=(uint)Random.Shared.NextInt64(uint.MaxValue);
    readonly MediaSampleClock _sampleClock=new();
    bool _closed;
    readonly Queue<(byte[] Payload,uint Timestamp,int Marker,long Received,ulong Sample)> _pending=new();
    readonly Queue<(ushort Sequence,int Bytes,long Registered,int OriginalKbps)> _retries=new();
    /// <summary>
    /// Counts queued repairs per original send rate, so Last().Key is the highest rate among them.
    /// </summary>
    readonly SortedDictionary<int,int> _repairRates=new();
    /// <summary>
    /// Stops one sequence number from being queued for repair twice.
    /// </summary>
    readonly HashSet<ushort> _retryQueued=new();
    readonly VideoSendBudget _budget=new(1.06);
    readonly VideoSendBudget _repairBudget=new(.15);
    readonly MediaSendScheduler _scheduler;
    readonly bool _ownsScheduler;
    readonly IDisposable _registration;
    int _targetKbps=8000;int _repairQueuedBytes;
    int _pendingBytes;bool _waitingKeyframe;uint? _inFlightTimestamp;long _lastPacingAt;
    long _maxPacingGap;
    long _maxBurstBytes;
    /// <summary>
    /// Bytes owed after a late scheduler call; they can only be paid from the repair budget in
    /// SpendOriginal.
    /// </summary>
    double _schedulerDebtBytes;
    long _lossBackoffUntil;
    long? _lastKeyframeRequest;long _keyframeRequests;
    long _requestedRepairs;
    long _expiredRepairs;
    long _maxRepairQueueMs;
    public event Action? KeyframeRequested;
    public int RetransmitIntervalMs{get;set;}=100;
    public int RepairWindowMs{get;set;}=900;
    /// <summary>
    /// Writes are clamped, so 30000 is stored as 24000.
    /// </summary>
    public int TargetKbps{get=>Volatile.Read(ref _targetKbps);set=>Volatile.Write(ref _targetKbps,Math.Clamp(value,500,24000));}
    public long DroppedFrames{get;private set;}
    public long RetransmittedPackets{get;private set;}
    long _sentFrames;long _sentBytes;
    readonly Queue<long> _frameTimes=new();
    long _maxQueueMs;
    long _originalPackets;long _payloadBytes;long _repairPayloadBytes;
    readonly Queue<(long Time,long Age)> _queueSamples=new();long _lastQueueSample;
    /// <summary>
    /// Drops frame times older than one second, so the frame count covers only the last second; the
    /// queue age reported is the minimum over the last two seconds of samples.
    /// </summary>
    public VideoSendStatistics Statistics{get{lock(_gate){var now=Environment.TickCount64;while(_frameTimes.TryPeek(out var t)&&now-t>=1000)_frameTimes.Dequeue();return new(_sentFrames,_sentBytes,DroppedFrames,RetransmittedPackets,_pendingBytes,_pending.TryPeek(out var p)?now-p.Received:0,_maxQueueMs,_frameTimes.Count,_requestedRepairs,_originalPackets,_queueSamples.Count>0?_queueSamples.Min(s=>s.Age):0,_queueOverruns,_payloadBytes,_maxBurstBytes,_maxPacingGap,_keyframeRequests,_retries.Count,_expiredRepairs,_maxRepairQueueMs,_repairPayloadBytes);}}}
    long _queueOverruns;
    /// <summary>
    /// Drops queued frames but keeps the rest of the frame already partly sent, then waits for a
    /// keyframe. Example: the tail of T1 is in flight and T2 and T3 are queued, so DroppedFrames
    /// rises by 2 and T1's packets stay.
    /// </summary>
    public void BeginEncoder(){lock(_gate){
        var abandoned=_pending.Where(p=>p.Timestamp==_inFlightTimestamp).ToArray();
        DroppedFrames+=_pending.Where(p=>p.Timestamp!=_inFlightTimestamp).Select(p=>p.Timestamp).Distinct().Count();
        _pending.Clear();_pendingBytes=0;
        // Every queued or sent packet counts 52 bytes of overhead on top of its payload, in every
        // byte total.
        foreach(var p in abandoned){_pending.Enqueue(p);_pendingBytes+=p.Payload.Length+52;}
        _waitingKeyframe=true;}}
    /// <summary>
    /// Creates its own scheduler when none is given; only an owned scheduler is disposed.
    /// </summary>
    public RtpVideoSender(VideoStream stream,int pacingIntervalMilliseconds=1,MediaSendScheduler? scheduler=null){_stream=stream;stream.OnReceiveReportByIndex+=OnReport;_ownsScheduler=scheduler==null;_scheduler=scheduler??new();_registration=_scheduler.Register(Drain);}
    public static IEnumerable<byte[]> Packetize(byte[] frame)
    {
        var starts=new List<(int Offset,int Length)>();
        // Finds 3-byte and 4-byte start codes and moves i past each code, so a 4-byte code is not
        // also matched as a 3-byte one.
        for(int i=0;i+3<frame.Length;i++)if(frame[i]==0&&frame[i+1]==0){if(frame[i+2]==1){starts.Add((i,3));i+=2;}else if(frame[i+2]==0&&frame[i+3]==1){starts.Add((i,4));i+=3;}}
        for(int n=0;n<starts.Count;n++)
        {int start=starts[n].Offset+starts[n].Length,end=n+1<starts.Count?starts[n+1].Offset:frame.Length;if(end<=start)continue;
         if(end-start<=1100){yield return frame[start..end];continue;}
         // The NAL header byte is not copied; its F and NRI bits go into the indicator and its
         // type into each fragment header.
         int ind=frame[start];const int payload=1098;
         // The first fragment sets bit 128 (start) and the last sets bit 64 (end). Example: a
         // 2500-byte NAL leaves 2499 bytes, sent as fragments of 1098, 1098 and 303 bytes, each
         // with a 2-byte header.
         for(int offset=start+1;offset<end;offset+=payload){int length=Math.Min(payload,end-offset),indicator=(ind&0xe0)|28;var rtp=new byte[length+2];rtp[0]=(byte)indicator;rtp[1]=(byte)((ind&31)|(offset==start+1?128:0)|(offset+length==end?64:0));Buffer.BlockCopy(frame,offset,rtp,2,length);yield return rtp;}
        }
    }
    public void Send(uint duration,byte[] frame)
    {
        // Packetizing happens before taking the lock.
        var packets=Packetize(frame).ToArray();
        lock(_gate)
        {
            if(_closed)return;
            // The timestamp advances even when the frame is dropped below.
            _timestamp+=duration;
            var sample=_sampleClock.Next(duration,90000,CaptureTimeExtension.SampleTime);
            bool keyframe=VideoDecoder.IsKeyframe(frame);
            // Overrun means more than half a second of target-rate bytes is queued and the oldest
            // packet waited over 500 ms; at 8000 kbps the limit is 500000 bytes.
            if(_pendingBytes>TargetKbps*1000/8/2&&_pending.TryPeek(out var oldest)&&Environment.TickCount64-oldest.Received>500)
            {
                _queueOverruns++;
                // Keep the frame already in flight; drop only the frames still queued.
                var abandoned=_pending.Where(packet=>packet.Timestamp==_inFlightTimestamp).ToArray();
                DroppedFrames+=_pending.Where(packet=>packet.Timestamp!=_inFlightTimestamp).Select(packet=>packet.Timestamp).Distinct().Count();
                _pending.Clear();_pendingBytes=0;
                foreach(var packet in abandoned){_pending.Enqueue(packet);_pendingBytes+=packet.Payload.Length+52;}
                _waitingKeyframe=true;
            }
            // After a drop, frames are discarded until a keyframe arrives.
            if(_waitingKeyframe&&!keyframe){DroppedFrames++;return;}
            _waitingKeyframe=false;
            // All packets of a frame share its timestamp and capture sample; only the last gets
            // the marker.
            for(int i=0;i<packets.Length;i++){_pending.Enqueue((packets[i],_timestamp,i==packets.Length-1?1:0,Environment.TickCount64,sample));_pendingBytes+=packets[i].Length+52;}
        }
    }
    void OnReport(int index,IPEndPoint source,SDPMediaTypesEnum kind,RTCPCompoundPacket report)
    {
        // A fraction lost of 5 or more (out of 256) clears the stall debt and blocks new debt and
        // its payment for 5000 pacing ticks.
        lock(_gate){if(report.ReceiverReport?.ReceptionReports is {} reports)foreach(var block in reports)if(block.SSRC==_stream.LocalTrack.Ssrc&&block.FractionLost>=5){_schedulerDebtBytes=0;_lossBackoffUntil=VideoPacingTimer.Now+5000;}}
        var feedback=report.Feedback;
        if(feedback==null)return;
        var buffer=feedback.GetBytes();
        if(buffer.Length<12)return;
        // The low five bits hold the FMT field.
        int count=buffer[0]&31;
        bool explicitMedia=feedback.MediaSSRC==_stream.LocalTrack.Ssrc;
        // For FMT 4 the request entries start at byte 12, 8 bytes each, and any entry naming this
        // SSRC counts.
        if(buffer[1]==206&&count==4)
            for(int p=12;p+8<=buffer.Length;p+=8)explicitMedia|=BinaryPrimitives.ReadUInt32BigEndian(buffer.AsSpan(p))==_stream.LocalTrack.Ssrc;
        if(!explicitMedia)return;
        bool keyframeRequest=buffer[1]==206&&(count==1||count==4);
        if(keyframeRequest)
        {
            // Requests within 333 ms of the last accepted one are ignored; the event is raised
            // outside the lock.
            lock(_gate){long now=VideoPacingTimer.Now;if(_closed||(_lastKeyframeRequest is {} last&&now-last<333))return;_lastKeyframeRequest=now;_keyframeRequests++;}
            KeyframeRequested?.Invoke();return;
        }
        if(buffer.Length<16||buffer[1]!=205||count!=1)return;
        lock(_gate)
        {
            if(_closed)return;
            int available=buffer.Length;
            // The last byte counts the padding, itself included.
            if((buffer[0]&32)!=0)
            {
                byte padding=buffer[^1];
                // A padding count of zero or longer than the body after the 12-byte header rejects
                // the packet.
                if(padding==0||padding>available-12)return;
                available-=padding;
            }
            // Each entry is a 16-bit packet ID and a bitmask; bit j marks PID+j+1 as lost too,
            // wrapping as a ushort.
            for(int i=12;i+4<=available;i+=4)
            {
                ushort pid=BinaryPrimitives.ReadUInt16BigEndian(buffer.AsSpan(i));ushort mask=BinaryPrimitives.ReadUInt16BigEndian(buffer.AsSpan(i+2));
                Retry(pid);
                for(int j=0;j<16;j++)
                    if((mask&(1<<j))!=0)Retry((ushort)(pid+j+1));
            }
        }
    }
    void Retry(ushort sequence)
    {
        // Ignores packets no longer cached, older than the repair window (clamped 450–1200 ms),
        // resent too recently (clamped 60–500 ms) or already resent five times.
        long now=Environment.TickCount64;if(!_cache.TryGetValue(sequence,out var cached)||now-cached.Created>Math.Clamp(RepairWindowMs,450,1200)||now-cached.LastRetry<Math.Clamp(RetransmitIntervalMs,60,500)||cached.Retries>=5)return;
        if(!cached.Requested)
        {
            cached.Requested=true;
            // Counts each packet once, however often it is requested.
            _requestedRepairs++;
        }
        if(_retryQueued.Add(sequence))
        {
            cached.RepairQueuedAt=now;
            var repairBytes=cached.Payload.Length+52;
            _retries.Enqueue((sequence,repairBytes,cached.Created,cached.OriginalKbps));
            _repairQueuedBytes+=repairBytes;
            _repairRates[cached.OriginalKbps]=_repairRates.GetValueOrDefault(cached.OriginalKbps)+1;
        }
    }
    /// <summary>
    /// Keeps the byte total, the dedupe set and the rate counts in step with the repair queue.
    /// </summary>
    void DequeueRepair()
    {
        var repair=_retries.Dequeue();
        _repairQueuedBytes-=repair.Bytes;_retryQueued.Remove(repair.Sequence);
        if(--_repairRates[repair.OriginalKbps]==0)_repairRates.Remove(repair.OriginalKbps);
    }
    bool SpendOriginal(int bytes)
    {
        if(_budget.TrySpend(bytes))return true;
        // Stall debt is paid from the repair budget only when no repairs wait and the loss backoff
        // is over.
        if(_schedulerDebtBytes>0&&_retries.Count==0&&VideoPacingTimer.Now>=_lossBackoffUntil&&_repairBudget.TrySpend(bytes)){_schedulerDebtBytes=Math.Max(0,_schedulerDebtBytes-bytes);return true;}
        return false;
    }
    void Drain()
    {
        lock(_gate) {
        if(_closed)return;
        long now=Environment.TickCount64;
        // Samples the head-of-queue age every 10 ms and keeps two seconds of samples.
        if(now-_lastQueueSample>=10)
        {
            _lastQueueSample=now;_queueSamples.Enqueue((now,_pending.TryPeek(out var oldest)?now-oldest.Received:0));
            while(_queueSamples.TryPeek(out var sample)&&now-sample.Time>2000)_queueSamples.Dequeue();
        }
        long tick=VideoPacingTimer.Now;
        if(_lastPacingAt!=0&&_pending.Count>0)
        {
            long gap=tick-_lastPacingAt;_maxPacingGap=Math.Max(_maxPacingGap,gap);
            // A gap over 20 ms with packets waiting adds (gap-5) ms at target rate, capped at 200
            // ms. Example: 8000 kbps and a 45 ms gap adds 40000 bytes; the cap is 200000.
            if(gap>20&&tick>=_lossBackoffUntil)
                _schedulerDebtBytes=Math.Min(TargetKbps/8d*200,_schedulerDebtBytes+(gap-5)*TargetKbps/8d);
        }
        if(_pending.Count==0)_schedulerDebtBytes=0;
        _lastPacingAt=tick;
        long preExpiryBytes=_sentBytes;
        _budget.Refill(tick,TargetKbps);
        // Expired repairs at the head are discarded before the repair rate is worked out.
        while(_retries.TryPeek(out var r)&&(!_cache.ContainsKey(r.Sequence)||now-r.Registered>Math.Clamp(RepairWindowMs,450,1200))){_expiredRepairs++;DequeueRepair();}
        int repairKbps=Math.Max(TargetKbps,_repairRates.Count==0?0:_repairRates.Last().Key);
        double repairShare=.15;
        if(_retries.TryPeek(out var ready))
        {
            // Spread the queued repairs over the time left before the oldest one expires.
            long reserve=Math.Max(20,450-(Environment.TickCount64-ready.Registered));
            repairShare=Math.Clamp((double)_repairQueuedBytes/reserve/(repairKbps/8d),.15,.6);
        }
        _repairBudget.Refill(tick,repairKbps,repairShare);
        // Each pass tries one original and then one repair, and stops when neither could be sent.
        while(_pending.Count>0||_retries.Count>0)
        {
            bool progressed=false;
            if(_pending.TryPeek(out var p)&&SpendOriginal(p.Payload.Length+52))
            {
                _pending.Dequeue();_pendingBytes-=p.Payload.Length+52;
                // Stays set while a frame is partly sent, so overruns and BeginEncoder keep its
                // remaining packets.
                _inFlightTimestamp=p.Marker==1?null:p.Timestamp;
                ushort sequence=_stream.LocalTrack.GetNextSeqNum();
                // Cache every packet; a keyframe may span dozens of 1200-byte RTP datagrams.
                var cached=new Cached(p.Payload,p.Timestamp,p.Marker,Environment.TickCount64,p.Sample,TargetKbps);
                _cache[sequence]=cached;_order.Enqueue(sequence);
                while(_order.Count>4096)_cache.Remove(_order.Dequeue());
                // Stamp the capture time; repairs reuse the same value.
                _stream.LocalTrack.HeaderExtensions.Values
                    .FirstOrDefault(e=>e.Uri=="http://www.webrtc.org/experiments/rtp-hdrext/abs-capture-time")
                    ?.Set(cached.CaptureTime);
                _stream.SendRtpRaw(cached.Payload,cached.Timestamp,cached.Marker,102,sequence);
                _originalPackets++;
                _sentBytes+=cached.Payload.Length+52;_payloadBytes+=cached.Payload.Length;_maxQueueMs=Math.Max(_maxQueueMs,Environment.TickCount64-p.Received);
                if(cached.Marker==1)
                {
                    _sentFrames++;long frameNow=Environment.TickCount64;_frameTimes.Enqueue(frameNow);
                    while(_frameTimes.TryPeek(out var old)&&frameNow-old>=1000)_frameTimes.Dequeue();
                }
                progressed=true;
            }
            if(_retries.TryPeek(out var retry))
            {
                var sequence=retry.Sequence;
                // A stale head repair is dropped and the loop continues, so the next repair still
                // gets a turn.
                if(!_cache.TryGetValue(sequence,out var cached)||Environment.TickCount64-cached.Created>Math.Clamp(RepairWindowMs,450,1200)){_expiredRepairs++;DequeueRepair();continue;}
                if(_repairBudget.TrySpend(cached.Payload.Length+52))
                {
                    DequeueRepair();
                    _maxRepairQueueMs=Math.Max(_maxRepairQueueMs,Environment.TickCount64-cached.RepairQueuedAt);
                    cached.LastRetry=Environment.TickCount64;cached.Retries++;
                    _stream.LocalTrack.HeaderExtensions.Values
                        .FirstOrDefault(e=>e.Uri=="http://www.webrtc.org/experiments/rtp-hdrext/abs-capture-time")
                        ?.Set(cached.CaptureTime);
                    _stream.SendRtpRaw(cached.Payload,cached.Timestamp,cached.Marker,102,sequence);_sentBytes+=cached.Payload.Length+52;_payloadBytes+=cached.Payload.Length;_repairPayloadBytes+=cached.Payload.Length;RetransmittedPackets++;progressed=true;
                }
            }
            if(!progressed)break;
        }
        // The burst counts only the bytes sent during this call.
        _maxBurstBytes=Math.Max(_maxBurstBytes,_sentBytes-preExpiryBytes);
    }}
    public void Dispose()
    {
        lock(_gate)
        {
            if(_closed)return;
            _closed=true;
            _pending.Clear();
            _retries.Clear();_repairQueuedBytes=0;_retryQueued.Clear();_repairRates.Clear();
            _cache.Clear();_order.Clear();
            _stream.OnReceiveReportByIndex-=OnReport;
        }
        // The registration and owned scheduler are disposed outside the lock.
        _registration.Dispose();
        if(_ownsScheduler)_scheduler.Dispose();
    }
    /// <summary>
    /// Retry state is mutable on the record shared by the cache and the repair path, so updates are
    /// seen by both.
    /// </summary>
    sealed record Cached(byte[] Payload,uint Timestamp,int Marker,long Created,ulong CaptureTime,int OriginalKbps){public long LastRetry;public long RepairQueuedAt;public int Retries;public bool Requested;}
}
