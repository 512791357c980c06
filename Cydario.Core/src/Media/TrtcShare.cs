using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Cydario.Core;
using trtc;
using SIPSorceryMedia.Abstractions;

namespace Cydario.Core.Media;

internal sealed class TrtcShare : CallbackBase, trtc.ITRTCVideoRenderCallback, IAsyncDisposable
{
    /// <summary>
    /// One share instance is created lazily and kept for the process. Each TrtcShare gets its own
    /// sub cloud from it, and the lock stops two constructors from both creating the root.
    /// </summary>
    private static readonly object RootGate=new();
    private static trtc.ITRTCCloud? _root;
    private readonly trtc.ITRTCCloud _cloud;
    /// <summary>
    /// Continuations run asynchronously so that completing these from SDK callback threads never
    /// runs the awaiting code inline on those threads.
    /// </summary>
    private readonly TaskCompletionSource _joined=new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource _captured=new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly object _gate=new();
    private ProcessAudio? _application;
    private bool _audioStarted;
    private long _nextAudioStatsAt;
    private bool _closed;
    public bool Publishing{get;private set;}
    public bool HasAudio=>_application!=null;
    public bool Preview{get;set;}=true;
    public event Action<VideoFrame>? Frame;
    public event Action<string>? Failed;

    public TrtcShare()
    {
        lock(RootGate)
        {
            if(_root==null)
                _root=trtc.ITRTCCloud.getTRTCShareInstance();
            _cloud=_root.createSubCloud();
        }
        _cloud.setLogLevel(trtc.TRTCLogLevel.TRTCLogLevelNone);
        _cloud.addCallback(this);
        // Remote audio and video are not received automatically. Watch starts the one publisher's
        // view explicitly.
        _cloud.setDefaultStreamRecvMode(false,false);
    }

    public async Task JoinAsync(JsonNode ticket,CancellationToken cancellation)
    {
        var room=new trtc.TRTCParams
        {
            sdkAppId=(uint)Json.Int(ticket["sdkAppId"]),
            roomId=(uint)Json.Int(ticket["roomId"]),
            userId=Json.Str(ticket["userId"]),
            userSig=Json.Str(ticket["userSig"]),
            privateMapKey=Json.Str(ticket["privateMapKey"]),
            role=trtc.TRTCRoleType.TRTCRoleAnchor
        };
        _cloud.enterRoom(ref room,trtc.TRTCAppScene.TRTCAppSceneVideoCall);
        await _joined.Task.WaitAsync(TimeSpan.FromSeconds(15),cancellation);
    }

    public async Task PublishAsync(CaptureSource source,int height,int fps,int kbps,bool sound,CancellationToken cancellation)
    {
        var display=CaptureSources.DisplayNumber(source);
        // A monitor matches by display number used as the source id, a window by its handle. When
        // nothing matches, `default` leaves sourceId zero, which the next check rejects.
        var trtcSource=_cloud.getScreenCaptureSources(new SIZE{width=160,height=90},new SIZE{width=20,height=20})
            ?.FirstOrDefault(x=>source.IsMonitor
                ? x.type==trtc.TRTCScreenCaptureSourceType.Screen&&display.HasValue&&x.sourceId==new IntPtr(display.Value)
                : x.type==trtc.TRTCScreenCaptureSourceType.Window&&x.sourceId==source.Handle)??default;
        if(trtcSource.sourceId==IntPtr.Zero)
            throw new InvalidOperationException("Screen source is no longer available.");
        _cloud.setLocalVideoRenderCallback(trtc.TRTCVideoPixelFormat.TRTCVideoPixelFormat_BGRA32,trtc.TRTCVideoBufferType.TRTCVideoBufferType_Buffer,this);
        _cloud.selectScreenCaptureTarget(trtcSource,default,new trtc.TRTCScreenCaptureProperty{enableHighPerformance=true,enableHighLight=true});
        var video=new trtc.TRTCVideoEncParam
        {
            videoResolution=height<=720?trtc.TRTCVideoResolution.TRTCVideoResolution_1280_720:trtc.TRTCVideoResolution.TRTCVideoResolution_1920_1080,
            resMode=trtc.TRTCVideoResolutionMode.TRTCVideoResolutionModeLandscape,
            videoFps=(uint)fps,
            videoBitrate=(uint)kbps,
            minVideoBitrate=(uint)Math.Min(4000,kbps),
            enableAdjustRes=false
        };
        // This is set before capture starts so DisposeAsync still stops capture if the wait below
        // times out or fails.
        Publishing=true;
        _cloud.startScreenCapture(IntPtr.Zero,trtc.TRTCVideoStreamType.TRTCVideoStreamTypeBig,ref video);
        // This fails with TimeoutException after 12 s, or with the IOException set by Fail.
        await _captured.Task.WaitAsync(TimeSpan.FromSeconds(12),cancellation);
        if(!sound)
            return;
        // Custom capture is enabled before local audio starts. The flag below lets both cleanup
        // paths undo it.
        _cloud.enableCustomAudioCapture(true);
        _cloud.startLocalAudio(trtc.TRTCAudioQuality.TRTCAudioQualityMusic);
        _audioStarted=true;
        var identity=await ProcessAudio.IdentityAsync(source.IsMonitor?Environment.ProcessId:source.ProcessId,source.Name);
        _application=new();
        // Handlers are attached before StartAsync so no early PCM or failure is missed.
        _application.Pcm16+=SendPcm;
        _application.Failed+=Fail;
        await _application.StartAsync(identity,source.IsMonitor);
    }

    private void SendPcm(byte[] bytes)
    {
        // The gate with _closed ensures no audio frame reaches the cloud once DisposeAsync has
        // begun.
        lock(_gate)
        {
            if(_closed)
                return;
            _cloud.sendCustomAudioData(new trtc.TRTCAudioFrame
            {
                audioFormat=trtc.TRTCAudioFrameFormat.TRTCAudioFrameFormatPCM,
                sampleRate=48000,
                channel=2,
                data=bytes,
                length=(uint)bytes.Length,
                timestamp=0
            });
        }
    }

    public void Watch(string publisherId,bool deafened,string? outputId)
    {
        if(!string.IsNullOrEmpty(outputId))
            _cloud.getDeviceManager().setCurrentDevice(trtc.TXMediaDeviceType.TXMediaDeviceTypeSpeaker,outputId);
        _cloud.setRemoteVideoRenderCallback(publisherId,trtc.TRTCVideoPixelFormat.TRTCVideoPixelFormat_BGRA32,trtc.TRTCVideoBufferType.TRTCVideoBufferType_Buffer,this);
        _cloud.startRemoteView(publisherId,trtc.TRTCVideoStreamType.TRTCVideoStreamTypeBig,IntPtr.Zero);
        _cloud.muteRemoteAudio(publisherId,deafened);
    }

    public void SetDeafened(bool value)
    {
        lock(_gate)
            if(!_closed)
                _cloud.muteAllRemoteAudio(value);
    }

    public async Task StopAudioAsync()
    {
        // The exchange lets only one caller dispose the capturer. Cloud audio is left alone after
        // close, because DisposeAsync handles it.
        var application=Interlocked.Exchange(ref _application,null);
        if(application!=null)
            await application.DisposeAsync();
        lock(_gate)
        {
            if(_closed||!_audioStarted)
                return;
            _cloud.stopLocalAudio();
            _cloud.enableCustomAudioCapture(false);
            _audioStarted=false;
        }
    }

    public override void onEnterRoom(int result)
    {
        // A negative result is an error code.
        if(result<0)
            _joined.TrySetException(new IOException("TRTC join failed: "+result));
        else
            _joined.TrySetResult();
    }

    public override void onScreenCaptureStarted()
    {
        _captured.TrySetResult();
    }

    public override void onScreenCaptureStoped(int reason)
    {
        // A stop or exit after DisposeAsync is expected and is not reported.
        if(!_closed)
            Fail("TRTC capture stopped: "+reason);
    }

    public override void onExitRoom(int reason)
    {
        if(!_closed)
            Fail("TRTC room ended: "+reason);
    }

    public override void onError(trtc.TXLiteAVError code,string message,nint arg)
    {
        Fail("TRTC error: "+(int)code);
    }

    public override void onSendFirstLocalAudioFrame()
    {
        AppLog.Write("trtc-audio","first local audio frame sent");
    }

    public override void onFirstAudioFrame(string userId)
    {
        AppLog.Write("trtc-audio","first remote audio frame received");
    }

    public override void onStatistics(trtc.TRTCStatistics statistics)
    {
        // Logging is throttled to once every 10 s of TickCount64 milliseconds.
        if(_closed||Environment.TickCount64<Interlocked.Read(ref _nextAudioStatsAt))
            return;
        Interlocked.Exchange(ref _nextAudioStatsAt,Environment.TickCount64+10000);
        var local=statistics.localStatisticsArray?.FirstOrDefault(x=>x.audioBitrate!=0)??default;
        var remote=statistics.remoteStatisticsArray?.FirstOrDefault(x=>x.audioBitrate!=0)??default;
        // Nothing is logged when neither sending nor receiving audio.
        if(!_audioStarted&&remote.audioBitrate==0)
            return;
        AppLog.Write("trtc-audio-health",$"mode={(Publishing?"send":"watch")}, localKbps={local.audioBitrate}, localHz={local.audioSampleRate}, captureState={local.audioCaptureState}, remoteKbps={remote.audioBitrate}, remoteHz={remote.audioSampleRate}, remoteLossPct={remote.audioPacketLoss}, remoteBlockPct={remote.audioBlockRate}, rttMs={statistics.rtt}");
    }

    private void Fail(string text)
    {
        // TrySet leaves already completed waits untouched, so only pending joins or captures fail.
        _joined.TrySetException(new IOException(text));
        _captured.TrySetException(new IOException(text));
        Failed?.Invoke(text);
    }

    public void onRenderVideoFrame(string userId,trtc.TRTCVideoStreamType streamType,trtc.TRTCVideoFrame frame)
    {
        // The 4096 limit caps a frame at 4096*4096*4 = 67,108,864 bytes, so the checked int below
        // cannot overflow.
        if(_closed||!Preview||frame.data==IntPtr.Zero||frame.width>4096||frame.height>4096)
            return;
        // For example, 1920x1080 BGRA gives 8,294,400 bytes.
        var length=checked((int)(frame.width*frame.height*4));
        if(length==0||frame.length<length)
            return;
        // Subscribers get their own managed array instead of the SDK buffer.
        var data=new byte[length];
        Marshal.Copy(frame.data,data,0,length);
        Frame?.Invoke(new VideoFrame((int)frame.width,(int)frame.height,(int)frame.width*4,data,VideoPixelFormatsEnum.Bgra));
    }

    public async ValueTask DisposeAsync()
    {
        // _closed is set under the gate first, so SendPcm and SetDeafened stop and repeat calls
        // return early.
        lock(_gate)
        {
            if(_closed)
                return;
            _closed=true;
        }
        var application=Interlocked.Exchange(ref _application,null);
        if(application!=null) await application.DisposeAsync();
        if(_audioStarted)
        {
            _cloud.stopLocalAudio();
            _cloud.enableCustomAudioCapture(false);
            _audioStarted=false;
        }
        if(Publishing)
            _cloud.stopScreenCapture();
        _cloud.stopAllRemoteView();
        _cloud.muteAllRemoteAudio(true);
        _cloud.exitRoom();
        _cloud.removeCallback(this);
        // Only this sub cloud is destroyed. The shared root stays for later instances.
        lock(RootGate) _root?.destroySubCloud(_cloud);
    }
}
