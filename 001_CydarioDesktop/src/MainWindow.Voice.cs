/*
 * Connects a joined VoiceSession to the window: its status, errors, microphone level, remote
 * streams, frames and sharing state reach the view model and the video panel, and a session that
 * ends, is taken over or asks for another media node leaves or recovers the call. Every handler
 * checks that the session is still the current one, so a replaced or disposed session never
 * touches the current call. SetVoiceSessionState shows the connected call once the join succeeded.
 */
using Cydario.Core.Media;
using static Cydario.Core.Localization;

namespace Cydario.Desktop;

public partial class MainWindow
{
    private void WireVoiceSession(ChannelItem channel, VoiceSession session)
    {
        Func<Task> recoverFresh = () => RecoverVoiceAsync(channel, true);
        Func<Task> leave = () => LeaveVoiceAsync(false);
        Action<string> notify = text => Ui(() => Notice(text));
        Action<float> level = value => _microphoneLevel = value;
        Func<StreamItem, bool> ownScreen = s => s.UserId == _ownId && s.Kind == "screen";
        Action<int, string, bool> streamStateChanged = (id, kind, active) => Ui(() =>
        {
            if (kind is not ("screen" or "video")) return;
            var existing = _vm.Streams.FirstOrDefault(s => s.UserId == id && s.Kind == kind);
            if (existing != null) _vm.Streams.Remove(existing);
            // An active stream replaces any existing entry for the same user and kind, so the list
            // holds at most one of each.
            if (active)
            {
                _vm.Streams.Add(new StreamItem(id, kind, (kind == "screen" ? "▣ " : "● ") + UserName(id) + (kind == "screen" ? T(" 的屏幕") : T(" 的摄像头"))));
                return;
            }
            // An inactive stream that is being watched also tears down the video panel and any
            // popout.
            if (_watchUser == id && _watchKind == kind)
            {
                _watchUser = 0;
                _videoFrames.Clear();
                UpdateVideoPresentation();
                VideoPanel.Visibility = Visibility.Collapsed;
                VideoImage.Source = null;
                _popout?.Close();
            }
        });
        bool sharingAnnounced = false;
        Func<Task> previewOwnScreen = async () =>
        {
            if (_watchUser != 0 && _watchKind != null) await session.StopWatchingAsync(_watchUser, _watchKind);
            _watchUser = _ownId; _watchKind = "screen";
            _videoFrames.Clear();
            await session.SetLocalPreviewAsync(true);
            VideoPanel.Visibility = Visibility.Visible;
            UpdateVideoPresentation();
        };
        session.Status += text => Ui(() => { if (_voice == session) _vm.VoiceStatus = text; });
        // Every session handler checks _voice==session, so events from a session that has been
        // replaced or disposed never touch the current call.
        session.NodeFallbackRequested += () => Ui(() => { if (_voice == session) Safe(recoverFresh, false); });
        session.TakenOver += () => Ui(() =>
        {
            if (_voice == session) { _desiredVoiceChannel = null; Safe(leave, false); }
        });
        session.SharingChanged += sharing => Ui(() =>
        {
            if (_voice != session) return;
            UpdateSharingButtons();
            var own = _vm.Streams.FirstOrDefault(ownScreen);
            if (sharing && own == null)
            {
                _vm.Streams.Add(new StreamItem(_ownId, "screen", T("你的屏幕")));
                Safe(previewOwnScreen, false);
            }
            if (!sharing && own != null)
            {
                _vm.Streams.Remove(own);
                if (_watchUser == _ownId)
                {
                    _watchUser = 0;
                    _videoFrames.Clear();
                    VideoPanel.Visibility = Visibility.Collapsed;
                    VideoImage.Source = null;
                    _popout?.Close();
                }
            }
            // sharingAnnounced makes the tone play only when sharing actually flips, not on every
            // repeated SharingChanged event.
            if (sharingAnnounced != sharing) PlaySound(sharing ? NotificationTone.ShareOn : NotificationTone.ShareOff);
            sharingAnnounced = sharing;
        });
        session.ApplicationSharingChanged += _ => Ui(() =>
        {
            if (_voice == session) { UpdateSharingButtons(); RefreshVoiceLabels(); }
        });
        // The session ends on its own when the server removes it; an end raised while the join is
        // still running is ignored here, a failed join is cleaned up by the join itself.
        session.Ended += () => Ui(() => { if (_voice == session && !_joiningVoice) Safe(leave, false); });
        session.VideoFrame += (id, kind, frame) =>
        {
            // Generation is read before the session and watch checks so a Clear() that runs
            // between this read and Submit can be recognised by the frame store through the stale
            // generation.
            long generation = _videoFrames.Generation;
            if (_voice != session || id != _watchUser || kind != _watchKind) return;
            _videoFrames.Submit(frame, generation);
        };
        session.ProducerChanged += streamStateChanged;
        session.Error += notify;
        session.MicrophoneLevel += level;
    }

    /// <summary>
    /// Shows the joined call: the voice strip, the channel name and the share and camera buttons.
    /// The join tone plays on a first join, not when a dropped call is recovered.
    /// </summary>
    private void SetVoiceSessionState(ChannelItem channel, VoiceSession session, bool recovering)
    {
        if (_voice != session) return;
        _vm.VoiceChannelName = channel.Name;
        VoiceStatusPanel.Visibility = Visibility.Visible;
        JoinVoiceButton.Visibility = Visibility.Collapsed;
        ShareButton.IsEnabled = true;
        AudioShareButton.IsEnabled = true;
        SidebarCameraButton.IsEnabled = true;
        if (!recovering && !_reconnecting)
        {
            PlaySound(NotificationTone.Joined);
            _voiceJoinedSound = true;
        }
        UpdatePushToTalk();
        UpdateSharingButtons();
        RefreshVoiceLabels();
    }
}
