// Left out of the build (see the README): MainWindow.ShareDrawer.cs's OpenScreenShareAsync as the first
// commit wrote it, against another version's capability negotiation, x264 chooser, broadcast and
// VoiceSession.ShareScreenAsync that no file holds. MainWindow.ShareDrawer.cs builds the same method over
// the built share picker. Kept here unchanged so that no line of the first commit is lost.

namespace Cydario.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Refuses to start while capabilities are still being negotiated or after a capability
    /// failure. It then requires a connected voice session and the screenSharing feature, and
    /// chooses between the advanced path and the legacy paths.
    /// </summary>
    async Task OpenScreenShareAsync(VoiceSession voice)
    {
        if (_voiceCapabilityNegotiating)
        {
            Notice(T("正在确认当前服务器的音视频能力…"), NoticeKind.Info);
            return;
        }
        if (CurrentVoiceServerFailure() is { } failure)
        {
            PresentVoiceCapabilityFailure(failure, T("当前服务器不支持屏幕共享。"), VoiceCapabilityNegotiation.FreshAttemptId);
            Notice(failure.Message, NoticeKind.Warning);
            return;
        }
        if (!voice.Connected) return;
        var advanced = SupportsServerFeature("advancedScreenSharing");
        if (!SupportsServerFeature("screenSharing"))
        {
            Notice(T("服务器暂不支持屏幕共享。"), NoticeKind.Warning);
            return;
        }
        // The x264 capability is fetched only when advanced sharing is supported; otherwise false
        // is passed to the chooser.
        var x264 = advanced && await FetchX264CapabilityAsync();
        var choice = await ChooseScreenShareAsync(voice.Settings?.X264Quality ?? X264.Default, x264);
        // voice is checked again because the dialog awaited the user.
        if (choice is null || !voice.Connected) return;
        if (advanced)
        {
            var room = _advancedRoom;
            // The advanced path needs the active room to be current and bound to this same voice
            // session; otherwise it returns silently.
            if (room is null || !IsCurrent(room) || !ReferenceEquals(room.Voice, voice)) return;
            await PublishAdvancedAsync(room, choice);
            return;
        }
        // The guided legacy path is used only when a broadcast exists, the choice has no quality
        // preset, and FetchScreenTagShareAsync returns true; null counts as no.
        if (voice.Broadcast is not null && choice.QualityPresetId is null
            && await FetchScreenTagShareAsync() == true)
        {
            await GuideLegacyScreenShareAsync(voice, choice);
            return;
        }
        // Any failure of a direct share becomes a warning notice.
        try { await voice.ShareScreenAsync(choice); }
        catch { Notice(T("屏幕共享启动失败，请重试。"), NoticeKind.Warning); }
    }
}
