/*
 * Gives every callback of the ITRTCCloudCallback interface an empty virtual body, so a subclass
 * overrides only the events it handles and every other event returns without doing anything.
 * Nothing here keeps state or depends on call order. Each body is independent, so a subclass that
 * overrides several events must handle their ordering and any shared state itself.
 */
using trtc;

namespace Cydario.Core.Media;

/// <summary>
/// These public virtual methods are also the implementations of the interface members. Their names
/// and parameter lists must stay exactly as the interface declares them, spellings included;
/// renaming or re-typing one stops it from implementing the interface and breaks compilation. An
/// override that calls base gains nothing, because every body is empty.
/// </summary>
public class CallbackBase : ITRTCCloudCallback
{
    /// <summary>
    /// The error and warning callbacks carry an extra IntPtr argument that this class never reads.
    /// An override that uses it must interpret it itself.
    /// </summary>
    public virtual void onError(TXLiteAVError errCode, string errMsg, IntPtr arg) { }
    public virtual void onWarning(TXLiteAVWarning warningCode, string warningMsg, IntPtr arg) { }
    public virtual void onEnterRoom(int result) { }
    public virtual void onExitRoom(int reason) { }
    public virtual void onSwitchRole(TXLiteAVError errCode, string errMsg) { }
    public virtual void onSwitchRoom(TXLiteAVError errCode, string errMsg) { }
    public virtual void onConnectOtherRoom(string userId, TXLiteAVError errCode, string errMsg) { }
    public virtual void onDisconnectOtherRoom(TXLiteAVError errCode, string errMsg) { }
    public virtual void onRemoteUserEnterRoom(string userId) { }
    public virtual void onRemoteUserLeaveRoom(string userId, int reason) { }
    public virtual void onUserVideoAvailable(string userId, bool available) { }
    public virtual void onUserSubStreamAvailable(string userId, bool available) { }
    public virtual void onUserAudioAvailable(string userId, bool available) { }
    public virtual void onFirstVideoFrame(string userId, TRTCVideoStreamType streamType, int width, int height) { }
    public virtual void onFirstAudioFrame(string userId) { }
    public virtual void onSendFirstLocalVideoFrame(TRTCVideoStreamType streamType) { }
    public virtual void onSendFirstLocalAudioFrame() { }
    /// <summary>
    /// Arrays arrive together with a separate count here and in the volume, custom-message, SEI and
    /// snapshot callbacks. An override decides which of the two bounds its iteration, since the
    /// base bodies use neither.
    /// </summary>
    public virtual void onNetworkQuality(TRTCQualityInfo localQuality, TRTCQualityInfo[] remoteQuality, uint remoteQualityCount) { }
    public virtual void onStatistics(TRTCStatistics statis) { }
    public virtual void onSpeedTestResult(TRTCSpeedTestResult result) { }
    public virtual void onConnectionLost() { }
    public virtual void onTryToReconnect() { }
    public virtual void onConnectionRecovery() { }
    public virtual void onCameraDidReady() { }
    public virtual void onMicDidReady() { }
    public virtual void onAudioRouteChanged(TRTCAudioRoute newRoute, TRTCAudioRoute oldRoute) { }
    public virtual void onUserVoiceVolume(TRTCVolumeInfo[] userVolumes, uint userVolumesCount, uint totalVolume) { }
    public virtual void onDeviceChange(string deviceId, TRTCDeviceType type, TRTCDeviceState state) { }
    public virtual void onAudioDeviceCaptureVolumeChanged(int volume, bool muted) { }
    public virtual void onAudioDevicePlayoutVolumeChanged(int volume, bool muted) { }
    public virtual void onTestMicVolume(int volume) { }
    public virtual void onTestSpeakerVolume(int volume) { }
    public virtual void onRecvCustomCmdMsg(string userId, int cmdID, int seq, byte[] message, int messageSize) { }
    public virtual void onMissCustomCmdMsg(string userId, int cmdID, int errCode, int missed) { }
    public virtual void onRecvSEIMsg(string userId, byte[] message, uint msgSize) { }
    public virtual void onStartPublishing(int errCode, string errMsg) { }
    public virtual void onStopPublishing(int errCode, string errMsg) { }
    public virtual void onSetMixTranscodingConfig(int errCode, string errMsg) { }
    public virtual void onStartPublishMediaStream(string taskID, int code, string message, string extraInfo) { }
    public virtual void onUpdatePublishMediaStream(string taskID, int code, string message, string extraInfo) { }
    public virtual void onStopPublishMediaStream(string taskID, int code, string message, string extraInfo) { }
    public virtual void onCdnStreamStateChanged(string cdnURL, int status, int code, string message, string extraInfo) { }
    public virtual void onScreenCaptureStarted() { }
    public virtual void onScreenCapturePaused(int reason) { }
    public virtual void onScreenCaptureResumed(int reason) { }
    public virtual void onScreenCaptureStoped(int reason) { }
    /// <summary>
    /// The snapshot arrives as raw bytes with a separate length, dimensions and pixel format.
    /// Nothing here copies or retains the buffer.
    /// </summary>
    public virtual void onSnapshotComplete(string userId, TRTCVideoStreamType type, byte[] data, uint length, uint width, uint height, TRTCVideoPixelFormat format) { }
}
