/*
 * Puts RTP H.264 packets back in sequence order, passes them to an H264RtpAssembler and raises
 * Frame for each finished frame. Push and a 40 ms timer both run Drain under _gate, so every
 * dictionary and counter is shared state, and all events fire while that lock is held. A gap first
 * gets a reorder grace and is then NACKed in 16-bit mask batches. After that the packets may skip
 * ahead to a later complete keyframe, and the gap is dropped once the oldest waiting packet passes
 * the repair window.
 */
using System.Buffers.Binary;
namespace Cydario.Core.Media;
public sealed class RtpVideoRecovery:IDisposable
{
    readonly object _gate=new();readonly H264RtpAssembler _assembler=new();readonly H264DecoderConfiguration _configuration=new();readonly ITimer _timer;readonly TimeProvider _time;
    readonly Dictionary<ushort,(byte[] Packet,long Arrival)> _pending=new();
    readonly Dictionary<ushort,long> _missingSince=new(),_requestedAt=new();
    /// <summary>
    /// Holds the receive time in milliseconds of the first packet seen for each RTP timestamp,
    /// keeping only the latest 128.
    /// </summary>
    readonly Queue<(uint Stamp,double Receive)> _arrivalReferences=new();
    ushort? _expected;long? _lastNack,_lastKeyframeScan;long _keyframeAdvances,_packets,_latePackets,_duplicates;long? _lastPacketAt;double _maxPacketGap;bool _closed;
    long _frames,_losses,_nacks;uint? _arrivalStamp;
    public int RepairWindowMs{get;set;}=650;
    public int ReorderGraceMs{get;set;}=20;
    public int KeyframeAdvanceGraceMs{get;set;}=40;
    public int RetryIntervalMs{get;set;}=120;
    public event Action<uint,byte[]>?Frame;
    public event Action<ushort>?Missing;
    public event Action<ushort,ushort>?MissingBatch;
    public event Action?FrameLost;
    /// <summary>
    /// Turns the 90 kHz distance to each reference into milliseconds. For example, 9000 ticks after
    /// a reference received at 1000 ms gives 1100 ms. References more than 5 s away are skipped,
    /// and the earliest estimate wins.
    /// </summary>
    public double? PacketArrivalMilliseconds(uint stamp){lock(_gate)
    {
        double? estimate=null;
        foreach(var reference in _arrivalReferences)
        {
            double value=unchecked((int)(stamp-reference.Stamp))/90.0;
            if(Math.Abs(value)>5000)continue;
            value+=reference.Receive;estimate=estimate is null?value:Math.Min(estimate.Value,value);
        }
        return estimate;
    }}
    public string Diagnostics{get{lock(_gate)return $"assembled={_frames}, losses={_losses}, NACK={_nacks}, pending={_pending.Count}, keyframeAdvances={_keyframeAdvances}, packets={_packets}, latePackets={_latePackets}, duplicates={_duplicates}, maxPacketGap={_maxPacketGap:F1}ms";}}
    public RtpVideoRecovery(TimeProvider? time=null)
    {
        _time=time??TimeProvider.System;
        _assembler.FrameLost+=()=>{_losses++;FrameLost?.Invoke();};
        _timer=_time.CreateTimer(_=>{try
        {
            lock(_gate)if(!_closed)Drain();
        }catch(Exception exception){AppLog.Write("video-recovery",exception.Message);}},null,TimeSpan.FromMilliseconds(40),TimeSpan.FromMilliseconds(40));
    }
    public void Push(byte[] packet)
    {
        if(packet.Length<12)return;
        lock(_gate)
        {
            if(_closed)return;
            long now=_time.GetTimestamp();
            _packets++;
            uint stamp=BinaryPrimitives.ReadUInt32BigEndian(packet.AsSpan(4));
            if(_arrivalStamp!=stamp)
            {
                _arrivalStamp=stamp;_arrivalReferences.Enqueue((stamp,now*1000.0/_time.TimestampFrequency));
                while(_arrivalReferences.Count>128)_arrivalReferences.Dequeue();
            }
            if(_lastPacketAt is long previous)_maxPacketGap=Math.Max(_maxPacketGap,_time.GetElapsedTime(previous,now).TotalMilliseconds);
            _lastPacketAt=now;
            ushort sequence=BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(2));
            _expected??=sequence;
            // Serial-number distance must stay on the 65536 RTP sequence ring across wrap.
            if(unchecked((short)(sequence-_expected.Value))<0)
            {
                // A packet behind _expected was already delivered or skipped, so it is dropped.
                _latePackets++;return;
            }
            if(!_pending.TryAdd(sequence,(packet,now)))_duplicates++;
            _missingSince.Remove(sequence);_requestedAt.Remove(sequence);
            // Each hole between _expected and this packet, up to 2048 of them, gets a first-seen
            // time, which starts its reorder grace before any NACK.
            if(ReorderGraceMs>0)
            {
                int distance=Math.Min(2048,(int)unchecked((ushort)(sequence-_expected.Value)));
                for(int offset=0;offset<distance;offset++)
                {
                    var missing=(ushort)(_expected.Value+offset);
                    if(!_pending.ContainsKey(missing))_missingSince.TryAdd(missing,now);
                }
            }
            Drain();
        }
    }
    void Drain()
    {
        if(_expected is null)return;
        long now,oldestPending;
        while(true)
        {
            // Delivers the unbroken run that starts at _expected. A finished frame that holds SPS
            // or PPS also updates the stored decoder configuration.
            while(_pending.Remove(_expected.Value,out var packet))
            {
                _expected=(ushort)(_expected.Value+1);
                if(_assembler.Push(packet.Packet) is {} frame)
                {
                    if(HasNal(frame.Frame,7)||HasNal(frame.Frame,8))_configuration.Observe(frame.Frame);
                    _frames++;Frame?.Invoke(frame.Stamp,frame.Frame);
                }
            }
            if(_pending.Count==0){_missingSince.Clear();_requestedAt.Clear();return;}
            now=_time.GetTimestamp();
            int firstPending=_expected.Value;
            // Picks the pending packet closest to _expected around the ring. With _expected at
            // 65530, packet 65533 (distance 3) comes before packet 2 (distance 8).
            var first=_pending.Keys.MinBy(seq=>unchecked((ushort)(seq-firstPending)));
            oldestPending=_pending.Values.Min(packet=>packet.Arrival);
            // Leave time for a retransmission or reordered packet before accepting damage.
            if(_time.GetElapsedTime(oldestPending,now).TotalMilliseconds>=Math.Max(Math.Clamp(KeyframeAdvanceGraceMs,40,900),Math.Clamp(ReorderGraceMs,0,400)))
            {
                // With the defaults the wait is max(40, 20)=40 ms. Keyframe scans then happen at
                // most once every 20 ms, and a successful scan loops back to deliver from the new
                // _expected.
                if(_lastKeyframeScan is not long lastScan||_time.GetElapsedTime(lastScan,now).TotalMilliseconds>=20)
                {
                    _lastKeyframeScan=now;
                    if(AdvanceToKeyframe())continue;
                }
            }
            // Past the repair window (default 650 ms, clamped to 450–1000), or with more than 2048
            // packets waiting, the gap counts as one loss. _expected then jumps to the first
            // pending packet, and tracking for anything before it is dropped.
            if(_time.GetElapsedTime(oldestPending,now).TotalMilliseconds>=Math.Clamp(RepairWindowMs,450,1000)||_pending.Count>2048)
            {
                _losses++;FrameLost?.Invoke();
                _expected=first;
                foreach(var sequence in _missingSince.Keys.Where(seq=>unchecked((short)(seq-first))<0).ToArray())_missingSince.Remove(sequence);
                foreach(var sequence in _requestedAt.Keys.Where(seq=>unchecked((short)(seq-first))<0).ToArray())_requestedAt.Remove(sequence);
            }
            else break;
        }
        // NACKs go out at most once every 60 ms.
        if(_lastNack is long last&&_time.GetElapsedTime(last,now).TotalMilliseconds<60)return;
        int distance=Math.Min(2048,(int)_pending.Keys.Max(seq=>unchecked((ushort)(seq-_expected.Value))));
        ushort? baseSequence=null;ushort mask=0;int reports=0;
        // Sends one report as a base sequence plus a mask in which bit k means base+k+1. For
        // example, base 100 with 102 also missing gives mask 0x0002. Missing is raised once for
        // each sequence as well.
        var flush=()=>{
            if(baseSequence is not {} sequence)return;
            _nacks++;reports++;MissingBatch?.Invoke(sequence,mask);Missing?.Invoke(sequence);
            for(int bit=0;bit<16;bit++)if((mask&(1<<bit))!=0)Missing?.Invoke((ushort)(sequence+bit+1));
            baseSequence=null;mask=0;
        };
        for(int i=0;i<distance;i++)
        {
            var sequence=unchecked((ushort)(_expected.Value+i));
            if(_pending.ContainsKey(sequence))continue;
            // Retries speed up to 60 ms once the repair window has no more than the retry interval
            // plus 120 ms left. With the defaults of 650 and 120, that happens after 410 ms of
            // waiting.
            int retryInterval=Math.Clamp(RepairWindowMs,450,1000)-_time.GetElapsedTime(oldestPending,now).TotalMilliseconds<=Math.Clamp(RetryIntervalMs,60,250)+120?60:Math.Clamp(RetryIntervalMs,60,250);
            if(_requestedAt.TryGetValue(sequence,out var requested)&&_time.GetElapsedTime(requested,now).TotalMilliseconds<retryInterval)continue;
            if(ReorderGraceMs>0&&_missingSince.TryGetValue(sequence,out var missing)&&_time.GetElapsedTime(missing,now).TotalMilliseconds<Math.Clamp(ReorderGraceMs,0,400))continue;
            // A hole more than 16 past the base starts a new report, and at most 16 reports go out
            // per pass.
            if(baseSequence is {} start&&unchecked((ushort)(sequence-start))>16)flush();
            if(reports>=16)break;
            _requestedAt[sequence]=now;
            if(baseSequence is not {} current)baseSequence=sequence;else mask|=(ushort)(1<<unchecked((ushort)(sequence-current))-1);
        }
        flush();
        if(reports>0)_lastNack=now;
    }
    bool AdvanceToKeyframe()
    {
        // Groups pending packets by RTP timestamp in ring order. A group is chosen only if its
        // last packet has the marker bit and a separate assembler rebuilds it without loss into a
        // keyframe. That keyframe must hold both SPS and PPS, or _configuration.TryRefresh must
        // accept it.
        foreach(var frame in _pending.OrderBy(p=>unchecked((ushort)(p.Key-_expected!.Value))).ToArray()
            .GroupBy(p=>BinaryPrimitives.ReadUInt32BigEndian(p.Value.Packet.AsSpan(4))))
        {
            var packets=frame.ToArray();if((packets[^1].Value.Packet[1]&0x80)==0)continue;
            var clone=new H264RtpAssembler();bool damaged=false;byte[]? assembled=null;
            clone.FrameLost+=()=>damaged=true;
            foreach(var packet in packets)if(clone.Push(packet.Value.Packet) is {} completed)assembled=completed.Frame;
            if(damaged||assembled is null||!VideoDecoder.IsKeyframe(assembled))continue;
            if((!HasNal(assembled,7)||!HasNal(assembled,8))&&!_configuration.TryRefresh(assembled,out _))continue;
            // Everything before the keyframe's first packet is thrown away, so decoding starts
            // again from that keyframe.
            ushort first=packets[0].Key;
            foreach(var sequence in _pending.Keys.Where(s=>unchecked((short)(s-first))<0).ToArray())_pending.Remove(sequence);
            foreach(var sequence in _missingSince.Keys.Where(s=>unchecked((short)(s-first))<0).ToArray())_missingSince.Remove(sequence);
            foreach(var sequence in _requestedAt.Keys.Where(s=>unchecked((short)(s-first))<0).ToArray())_requestedAt.Remove(sequence);
            _expected=first;_keyframeAdvances++;return true;
        }
        return false;
    }
    /// <summary>
    /// Matches a three-byte start code followed by a NAL header whose low five bits equal type.
    /// Four-byte start codes also match, because they end in the same three bytes.
    /// </summary>
    static bool HasNal(ReadOnlySpan<byte> frame,int type)
    {for(int i=0;i+3<frame.Length;i++)if(frame[i]==0&&frame[i+1]==0&&frame[i+2]==1&&(frame[i+3]&0x1f)==type)return true;return false;}
    public void Dispose(){lock(_gate){_closed=true;_timer.Dispose();_pending.Clear();_missingSince.Clear();_requestedAt.Clear();}}
}
