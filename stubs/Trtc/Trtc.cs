/*
 * Stand-in for the TRTC SDK's managed wrapper (namespace trtc), which is not available here. It is
 * not the SDK: it holds only the members Cydario's core calls. Entering a room reports through the
 * callbacks that the SDK is unavailable, so the caller's own failure path runs; every other call
 * does nothing.
 */
namespace trtc;

public class ITRTCCloud
{
    /// <summary>The result onEnterRoom gets: a negative value is the SDK's way to report a failed join.</summary>
    public const int Unavailable = -1;
    private readonly List<ITRTCCloudCallback> _callbacks = new();

    public static ITRTCCloud getTRTCShareInstance() => new();
    public ITRTCCloud createSubCloud() => new();
    public void destroySubCloud(ITRTCCloud cloud) { }
    public void addCallback(ITRTCCloudCallback callback) { lock (_callbacks) _callbacks.Add(callback); }
    public void removeCallback(ITRTCCloudCallback callback) { lock (_callbacks) _callbacks.Remove(callback); }
    public void setLogLevel(TRTCLogLevel level) { }
    public void setDefaultStreamRecvMode(bool autoRecvAudio, bool autoRecvVideo) { }

    public void enterRoom(ref TRTCParams param, TRTCAppScene scene)
    {
        ITRTCCloudCallback[] callbacks;
        lock (_callbacks) callbacks = _callbacks.ToArray();
        foreach (var callback in callbacks)
            callback.onEnterRoom(Unavailable);
    }

    public void exitRoom() { }
    public TRTCScreenCaptureSourceInfo[] getScreenCaptureSources(SIZE thumbnailSize, SIZE iconSize) => [];
    public void selectScreenCaptureTarget(TRTCScreenCaptureSourceInfo source, RECT captureRect, TRTCScreenCaptureProperty property) { }
    public void startScreenCapture(IntPtr view, TRTCVideoStreamType type, ref TRTCVideoEncParam param) { }
    public void stopScreenCapture() { }
    public int setLocalVideoRenderCallback(TRTCVideoPixelFormat format, TRTCVideoBufferType type, ITRTCVideoRenderCallback? callback) => Unavailable;
    public int setRemoteVideoRenderCallback(string userId, TRTCVideoPixelFormat format, TRTCVideoBufferType type, ITRTCVideoRenderCallback? callback) => Unavailable;
    public void startRemoteView(string userId, TRTCVideoStreamType type, IntPtr view) { }
    public void stopAllRemoteView() { }
    public void enableCustomAudioCapture(bool enable) { }
    public void sendCustomAudioData(TRTCAudioFrame frame) { }
    public void startLocalAudio(TRTCAudioQuality quality) { }
    public void stopLocalAudio() { }
    public void muteRemoteAudio(string userId, bool mute) { }
    public void muteAllRemoteAudio(bool mute) { }
    public ITXDeviceManager getDeviceManager() => new();
}

public class ITXDeviceManager
{
    public int setCurrentDevice(TXMediaDeviceType type, string deviceId) => ITRTCCloud.Unavailable;
}

public interface ITRTCVideoRenderCallback
{
    void onRenderVideoFrame(string userId, TRTCVideoStreamType streamType, TRTCVideoFrame frame);
}

public interface ITRTCCloudCallback
{
    void onError(TXLiteAVError errCode, string errMsg, nint arg);
    void onWarning(TXLiteAVWarning warningCode, string warningMsg, nint arg);
    void onEnterRoom(int result);
    void onExitRoom(int reason);
    void onSwitchRole(TXLiteAVError errCode, string errMsg);
    void onSwitchRoom(TXLiteAVError errCode, string errMsg);
    void onConnectOtherRoom(string userId, TXLiteAVError errCode, string errMsg);
    void onDisconnectOtherRoom(TXLiteAVError errCode, string errMsg);
    void onRemoteUserEnterRoom(string userId);
    void onRemoteUserLeaveRoom(string userId, int reason);
    void onUserVideoAvailable(string userId, bool available);
    void onUserSubStreamAvailable(string userId, bool available);
    void onUserAudioAvailable(string userId, bool available);
    void onFirstVideoFrame(string userId, TRTCVideoStreamType streamType, int width, int height);
    void onFirstAudioFrame(string userId);
    void onSendFirstLocalVideoFrame(TRTCVideoStreamType streamType);
    void onSendFirstLocalAudioFrame();
    void onNetworkQuality(TRTCQualityInfo localQuality, TRTCQualityInfo[] remoteQuality, uint remoteQualityCount);
    void onStatistics(TRTCStatistics statis);
    void onSpeedTestResult(TRTCSpeedTestResult result);
    void onConnectionLost();
    void onTryToReconnect();
    void onConnectionRecovery();
    void onCameraDidReady();
    void onMicDidReady();
    void onAudioRouteChanged(TRTCAudioRoute newRoute, TRTCAudioRoute oldRoute);
    void onUserVoiceVolume(TRTCVolumeInfo[] userVolumes, uint userVolumesCount, uint totalVolume);
    void onDeviceChange(string deviceId, TRTCDeviceType type, TRTCDeviceState state);
    void onAudioDeviceCaptureVolumeChanged(int volume, bool muted);
    void onAudioDevicePlayoutVolumeChanged(int volume, bool muted);
    void onTestMicVolume(int volume);
    void onTestSpeakerVolume(int volume);
    void onRecvCustomCmdMsg(string userId, int cmdID, int seq, byte[] message, int messageSize);
    void onMissCustomCmdMsg(string userId, int cmdID, int errCode, int missed);
    void onRecvSEIMsg(string userId, byte[] message, uint msgSize);
    void onStartPublishing(int errCode, string errMsg);
    void onStopPublishing(int errCode, string errMsg);
    void onSetMixTranscodingConfig(int errCode, string errMsg);
    void onStartPublishMediaStream(string taskID, int code, string message, string extraInfo);
    void onUpdatePublishMediaStream(string taskID, int code, string message, string extraInfo);
    void onStopPublishMediaStream(string taskID, int code, string message, string extraInfo);
    void onCdnStreamStateChanged(string cdnURL, int status, int code, string message, string extraInfo);
    void onScreenCaptureStarted();
    void onScreenCapturePaused(int reason);
    void onScreenCaptureResumed(int reason);
    void onScreenCaptureStoped(int reason);
    void onSnapshotComplete(string userId, TRTCVideoStreamType type, byte[] data, uint length, uint width, uint height, TRTCVideoPixelFormat format);
}

public struct TRTCParams
{
    public uint sdkAppId;
    public string userId;
    public string userSig;
    public uint roomId;
    public string privateMapKey;
    public TRTCRoleType role;
}

public struct TRTCVideoEncParam
{
    public TRTCVideoResolution videoResolution;
    public TRTCVideoResolutionMode resMode;
    public uint videoFps;
    public uint videoBitrate;
    public uint minVideoBitrate;
    public bool enableAdjustRes;
}

public struct TRTCScreenCaptureProperty
{
    public bool enableHighLight;
    public bool enableHighPerformance;
}

public struct TRTCScreenCaptureSourceInfo
{
    public TRTCScreenCaptureSourceType type;
    public IntPtr sourceId;
}

public struct TRTCAudioFrame
{
    public TRTCAudioFrameFormat audioFormat;
    public uint sampleRate;
    public uint channel;
    public byte[] data;
    public uint length;
    public ulong timestamp;
}

public struct TRTCVideoFrame
{
    public IntPtr data;
    public uint width;
    public uint height;
    public uint length;
}

public struct TRTCLocalStatistics
{
    public uint audioSampleRate;
    public uint audioBitrate;
    public int audioCaptureState;
}

public struct TRTCRemoteStatistics
{
    public uint audioSampleRate;
    public uint audioBitrate;
    public uint audioPacketLoss;
    public uint audioBlockRate;
}

public struct TRTCStatistics
{
    public TRTCLocalStatistics[] localStatisticsArray;
    public TRTCRemoteStatistics[] remoteStatisticsArray;
    public uint rtt;
}

public struct TRTCQualityInfo { }
public struct TRTCSpeedTestResult { }
public struct TRTCVolumeInfo { }
public struct SIZE { public int width; public int height; }
public struct RECT { }

public enum TRTCAppScene { TRTCAppSceneVideoCall }
public enum TRTCRoleType { TRTCRoleAnchor }
public enum TRTCLogLevel { TRTCLogLevelNone }
public enum TRTCAudioQuality { TRTCAudioQualityMusic }
public enum TRTCAudioFrameFormat { TRTCAudioFrameFormatPCM }
public enum TRTCVideoStreamType { TRTCVideoStreamTypeBig }
public enum TRTCVideoPixelFormat { TRTCVideoPixelFormat_BGRA32 }
public enum TRTCVideoBufferType { TRTCVideoBufferType_Buffer }
public enum TRTCVideoResolution { TRTCVideoResolution_1280_720, TRTCVideoResolution_1920_1080 }
public enum TRTCVideoResolutionMode { TRTCVideoResolutionModeLandscape }
public enum TRTCScreenCaptureSourceType { Window, Screen }
public enum TXMediaDeviceType { TXMediaDeviceTypeSpeaker }
public enum TXLiteAVError { }
public enum TXLiteAVWarning { }
public enum TRTCAudioRoute { }
public enum TRTCDeviceType { }
public enum TRTCDeviceState { }
