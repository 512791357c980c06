// Left out of the build (see the README): copies of MainWindow members from MainWindow.AdvancedRoomTypes.cs
// that another file builds. Kept here unchanged so that no line of the first commit is lost.

namespace Cydario.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// CurrentAdvanced holds only while _watchKind equals this value, so with the default "screen"
    /// it is false.
    /// </summary>
    private const string AdvancedScreenKind = "advanced-screen";
    private AdvancedMedia? _advancedViewer;
    /// <summary>
    /// Every authentication check compares its stored generation with this value, so any change
    /// here makes all earlier async results stale.
    /// </summary>
    long _cloudAccountGeneration;
    readonly Settings _settings;
    ServerConnection? _server;
    VoiceSession? _voice;
    int _channelId;
    int _watchUser;
    string _watchKind = "screen";
    readonly DispatcherVideoPresenter _videoFrames;
    /// <summary>
    /// MatchingMergedMessageUpdate requires this and the permission revision to equal the values
    /// stored in the echo.
    /// </summary>
    long _messageChannelAccessRevision;
    long _messageChannelPermissionRevision;

    /// <summary>
    /// All five conditions must hold. The last one rejects the echo when the message's current
    /// "files" node no longer deep-equals the one stored in the echo.
    /// </summary>
    bool MatchingMergedMessageUpdate(ref MergedEchoSubmission echo)
    {
        return echo.context.SameSession(this)
            && MessageEntryCurrent(echo.message)
            && echo.accessRevision == _messageChannelAccessRevision
            && echo.permissionRevision == _messageChannelPermissionRevision
            && JsonNode.DeepEquals(echo.originalFiles, echo.message.Data["files"]);
    }
    /// <summary>
    /// Besides the session and account generation, the server setting must be unchanged, so
    /// switching servers also invalidates the result.
    /// </summary>
    bool SameCloudAuthentication(ref CloudAuthentication authentication)
    {
        return authentication.context.SameSession(this) && authentication.generation == _cloudAccountGeneration
            && authentication.server == _settings.Server;
    }
    /// <summary>
    /// This check and the three that follow match SameCloudAuthentication, each reading its own
    /// struct's generation field.
    /// </summary>
    bool SameVoiceAuthentication(ref VoiceConnectionAuthentication authentication) =>
        authentication.context.SameSession(this) && authentication.accountGeneration == _cloudAccountGeneration
            && authentication.server == _settings.Server;
    bool SameChannelAvailabilityAuthentication(ref ChannelAvailabilityAuthentication authentication) =>
        authentication.context.SameSession(this) && authentication.generation == _cloudAccountGeneration && authentication.server == _settings.Server;
    bool SameOutgoingCallAuthentication(ref OutgoingCallAuthentication authentication) =>
        authentication.context.SameSession(this) && authentication.generation == _cloudAccountGeneration && authentication.server == _settings.Server;
    /// <summary>
    /// When the viewer has no Stream, PublisherId is null and the comparison with _watchUser is
    /// false. Changing the stats revision or the video frame generation also invalidates the check.
    /// </summary>
    bool CurrentAdvanced(ref AdvancedMediaAuthentication authentication) =>
        !Dispatcher.HasShutdownStarted && ReferenceEquals(_advancedViewer, authentication.media) &&
        !authentication.media.Stop.IsCancellationRequested && ReferenceEquals(_voice, authentication.voice) &&
        _watchUser == authentication.media.Stream?.PublisherId && _watchKind == AdvancedScreenKind &&
        _videoFrames.Generation == authentication.generation && authentication.media.StatsRevision == authentication.revision;
    bool SameMessageUploadAuthentication(ref MessageUploadAuthentication authentication)
        => authentication.context.SameSession(this) && authentication.generation == _cloudAccountGeneration
            && authentication.server == _settings.Server;
}
