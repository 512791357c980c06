/*
 * The interface sounds NotificationTones can render and NotificationAudio plays.
 */
namespace Cydario.Core.Media;

public enum NotificationTone
{
    MessageReceived,
    MessageSent,
    CallRing,
    Joined,
    Left,
    Disconnected,
    RemoteJoined,
    RemoteLeft,
    MicOn,
    MicOff,
    SoundOn,
    SoundOff,
    CameraOn,
    CameraOff,
    ShareOn,
    ShareOff,
    RemoteShareOn,
    RemoteShareOff
}
