/*
 * Connects a joined VoiceSession to the window: its status, errors, microphone level, remote
 * streams, frames and sharing state reach the view model and the video panel, and a session that
 * ends, is taken over or asks for another media node leaves or recovers the call. Every handler
 * checks that the session is still the current one, so a replaced or disposed session never
 * touches the current call. SetVoiceSessionState shows the connected call once the join succeeded.
 */
using System.Windows.Controls.Primitives;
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
        session.RecordingFinished += result => Ui(() => Notice(result.Error ?? F("录制已保存到 {0}", result.Path),
            result.Error is null ? NoticeKind.Success : NoticeKind.Error));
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
    /// <summary>
    /// Applies voice.onJoin, voice.onUpdateState (left false) and voice.onLeave (left true) to
    /// _voiceUsers. The user entry is the event's state object, or the event itself without one. A
    /// user is in one voice channel at a time, so a join moves them out of every other channel. A
    /// newcomer to, or a leaver of, this client's call plays the remote tone.
    /// </summary>
    private void VoiceUserEvent(JsonNode? n, bool left)
    {
        int channelId = Json.Int(n?["channelId"]);
        int userId = Json.Int(n?["userId"]);
        if (n is not JsonObject payload || channelId == 0 || userId == 0) return;
        var key = userId.ToString(CultureInfo.InvariantCulture);
        bool present = _voiceUsers.TryGetValue(channelId, out var users) && users.ContainsKey(key);
        if (left)
        {
            users?.Remove(key);
        }
        else
        {
            foreach (var (other, members) in _voiceUsers)
                if (other != channelId) members.Remove(key);
            if (users == null) _voiceUsers[channelId] = users = new JsonObject();
            users[key] = (payload["state"] as JsonObject ?? payload).DeepClone();
        }
        if (userId != _ownId && _voice?.ChannelId == channelId && present == left)
            PlaySound(left ? NotificationTone.RemoteLeft : NotificationTone.RemoteJoined);
        RefreshVoiceLabels();
        RefreshMembers();
        RenderVoiceCards();
        UpdateFriendActivities();
    }

    /// <summary>
    /// Opens a member voice-channel link. A link of another origin goes to the external link
    /// handler. The modal names the channel and joins it only on a click, through the
    /// MemberVoiceJoin handlers, which sync the structure first and join only while the link is
    /// still current and the channel still joinable.
    /// </summary>
    private Task OpenMemberVoiceUrlAsync(Uri uri, MemberVoiceApi? supplied, Func<bool>? externalCurrent)
    {
        if (!EventLink.SameOrigin(_settings.Server, uri))
        {
            (_externalMessageLink ?? MessageMarkup.OpenLink)(uri.AbsoluteUri);
            return Task.CompletedTask;
        }
        if (!VoiceLink.TryParse(uri, out var channelId))
        {
            Notice(T("语音频道链接无效或包含冲突参数。"), NoticeKind.Error);
            return Task.CompletedTask;
        }
        // A supplied api brings its own connection; otherwise this window must be signed in.
        if (supplied == null && (_server?.Connected != true || _ownId <= 0 || string.IsNullOrEmpty(_token)))
        {
            Notice(T("请先登录当前服务，再打开成员语音链接。"), NoticeKind.Error);
            return Task.CompletedTask;
        }
        var panel = OpenModal(T("语音频道链接"), 460);
        var join = new MemberVoiceJoin
        {
            externalCurrent = externalCurrent, scope = CaptureSurfaceContext(), owner = this, channelAtOpen = _channelId,
            origin = _settings.Server, panel = panel, uri = uri, api = supplied ?? MemberVoiceConnectionApi(), id = channelId
        };
        if (MemberVoiceChannel(_bootstrap, channelId, true) is not { } channel)
        {
            join.ShowUnavailable();
            return Task.CompletedTask;
        }
        UiKit.Heading(panel, channel.Name, T("仅已有成员且具备频道权限时才能加入。打开链接不会启动音频，也不会加入服务器。"));
        if (_voice?.ChannelId == channelId)
        {
            UiKit.Label(panel, T("你已在此语音频道。"));
            return Task.CompletedTask;
        }
        // Audio connects only when the button is clicked.
        bool switching = _voice != null;
        UiKit.Label(panel, switching ? T("加入将离开当前语音频道，并保留你的麦克风设置。") : T("明确点击加入语音后才会连接音频，麦克风沿用你的设置。"));
        UiKit.Button(panel, switching ? T("切换并加入") : T("加入语音"), join.JoinAsync, true);
        return Task.CompletedTask;
    }

    /// <summary>
    /// A link's voice channel in a structure snapshot: a non-DM voice channel of a community this
    /// account is a member of. Without includeInaccessible the channel must also pass the
    /// snapshot's channel permissions.
    /// </summary>
    private ChannelItem? MemberVoiceChannel(JsonNode? snapshot, int id, bool includeInaccessible)
    {
        var filter = new VoiceChannelFilter { id = id };
        if (Json.Arr(snapshot?["channels"]).FirstOrDefault(filter.IsVoiceChannel) is not { } raw) return null;
        filter.raw = raw;
        if (!Json.Arr(snapshot?["communities"]).Any(filter.IsJoinedCommunity)) return null;
        if (!includeInaccessible && !CanRetainChannel(raw, snapshot?["channelPermissions"])) return null;
        return ChannelItem.From(raw);
    }

    /// <summary>
    /// The window's member-voice api: the structure comes from communities.sync on the current
    /// connection and the join is the window's voice join.
    /// </summary>
    private MemberVoiceApi MemberVoiceConnectionApi()
    {
        var connection = _server;
        return new MemberVoiceApi(
            async () => (connection == null ? null : await connection.QueryAsync("communities.sync")) ?? throw new TimeoutException(),
            (channel, current) => JoinVoiceAsync(channel, stillCurrent: current));
    }

    /// <summary>
    /// The participant strip under an enlarged video: shown in the focus and fullscreen
    /// presentations while participants are wanted, with one card per member of the call. The
    /// cards are rebuilt only when the members change.
    /// </summary>
    private void UpdateFocusFilmstrip()
    {
        bool show = _voice != null && _videoPresentation is "focus" or "fullscreen" && VideoShowParticipants.IsChecked == true;
        FocusFooter.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        FocusMembersScroll.Visibility = FocusMembersToggle.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        var ids = show && _voiceUsers.TryGetValue(_voice!.ChannelId, out var users)
            ? users.Select(entry => int.TryParse(entry.Key, out var id) ? id : 0).Where(id => id > 0).ToArray()
            : [];
        var key = string.Join(",", ids);
        if (Equals(FocusCards.Tag, key)) return;
        FocusCards.Tag = key;
        FocusCards.Children.Clear();
        foreach (var id in ids)
        {
            var card = new Button { Content = UiKit.Text(UserName(id), 12, "#F2F3F5"), Margin = new Thickness(0, 6, 6, 6), Padding = new Thickness(10, 4, 10, 4) };
            AutomationProperties.SetName(card, UserName(id));
            card.Click += (_, _) => ShowProfile(id);
            FocusCards.Children.Add(card);
        }
    }

    /// <summary>
    /// The member volume buttons are offered only in a call with someone else in it, and an open
    /// member volume panel follows the call's members.
    /// </summary>
    private void UpdateMemberVolumeControls()
    {
        bool others = _voice != null && _voiceUsers.TryGetValue(_voice.ChannelId, out var users)
            && users.Any(entry => int.TryParse(entry.Key, out var id) && id != _ownId);
        MemberVolumesButton.Visibility = VideoMemberVolumesButton.Visibility = others ? Visibility.Visible : Visibility.Collapsed;
        _refreshMemberVolumes?.Invoke();
    }

    /// <summary>
    /// Opens the per-member volume panel of the current call: a member picker and, for the chosen
    /// member, the voice and application-sound sliders.
    /// </summary>
    private void MemberVolumes_Click(object sender, RoutedEventArgs e)
    {
        if (_voice is not { } voice) return;
        var panel = OpenModal(T("成员音量"), 420);
        var picker = new ComboBox { DisplayMemberPath = nameof(VolumeParticipant.Name), Margin = new Thickness(0, 0, 0, 12) };
        AutomationProperties.SetName(picker, T("成员音量"));
        var controls = new StackPanel();
        panel.Children.Add(picker);
        panel.Children.Add(controls);
        var volumes = new MemberVolumePanel
        {
            context = CaptureSurfaceContext(), owner = this, voice = voice, account = _cloudAccountGeneration,
            server = _settings.Server, controls = controls, picker = picker, channel = voice.ChannelId
        };
        picker.SelectionChanged += volumes.OnPickerSelectionChanged;
        _refreshMemberVolumes = volumes.Refresh;
        _modalClosed = volumes.Detach;
        volumes.Refresh();
    }

    /// <summary>
    /// A member whose volume may still be set: one present in the call's channel, or the member
    /// being watched.
    /// </summary>
    private bool IsVolumeParticipant(int channel, int userId) =>
        userId == _watchUser || _voiceUsers.GetValueOrDefault(channel)?.ContainsKey(userId.ToString(CultureInfo.InvariantCulture)) == true;


    /// <summary>
    /// One member's volume for one kind ("audio" or "screen_audio"), stored per server. current
    /// tells whether the slider still belongs to the shown view; saving waits for the drag to end
    /// or focus to leave, so dragging does not write on every tick.
    /// </summary>
    private void AddParticipantVolumeSlider(Panel panel, int userId, string kind, string label, string server, Func<bool> current)
    {
        float initial = _settings.GetUserVolume(server, userId, kind);
        var value = UiKit.Text($"{initial * 100f:F0}%", 12, "#F2F3F5");
        panel.Children.Add(value);
        var slider = new Slider { Minimum = 0, Maximum = RemoteUserVolume.Maximum(kind), Value = initial, Margin = new Thickness(0, 8, 0, 8) };
        AutomationProperties.SetName(slider, label);
        var handler = new VolumeSlider { current = current, slider = slider, value = value, window = this, server = server, userId = userId, kind = kind };
        slider.ValueChanged += handler.OnChanged;
        void Save()
        {
            if (!current()) return;
            try { _settings.Save(); }
            catch (Exception error) { handler.OnSaveFailed(error); }
        }
        slider.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler((_, _) => Save()));
        slider.LostKeyboardFocus += (_, _) => Save();
        panel.Children.Add(slider);
    }

    private sealed class MemberVolumePanel
    {
        public SurfaceContext context = null!;
        public MainWindow owner = null!;
        public VoiceSession voice = null!;
        public long account;
        public string server = "";
        public StackPanel controls = null!;
        public ComboBox picker = null!;
        public int channel;
        public VolumeParticipant[] displayed = [];
        public bool refreshing;

        internal bool IsCurrent() =>
            context.ModalCurrent(owner) && owner._voice == voice && account == owner._cloudAccountGeneration &&
            server == owner._settings.Server;

        internal void ShowSelectedControls()
        {
            controls.Children.Clear();
            var participant = picker.SelectedItem as VolumeParticipant;
            if (participant is null)
            {
                controls.Children.Add(UiKit.Text(Localization.T("当前语音中没有其他成员。"), 13d, "#F2F3F5", false));
                return;
            }
            // Both sliders use this closure to stop applying changes once the selection moves, the
            // panel goes stale or the participant leaves the channel.
            bool StillSelected() =>
                IsCurrent() && ReferenceEquals(picker.SelectedItem, participant) && owner.IsVolumeParticipant(channel, participant.Id);
            owner.AddParticipantVolumeSlider(controls, participant.Id, "audio", Localization.T("此成员的语音音量"), server, StillSelected);
            owner.AddParticipantVolumeSlider(controls, participant.Id, "screen_audio", Localization.T("此成员的应用声音"), server, StillSelected);
        }

        internal void Refresh()
        {
            if (!IsCurrent())
            {
                // A stale panel unregisters itself and closes the modal only if that modal is
                // still the one hosted.
                owner._refreshMemberVolumes = null;
                if (context.Modal == owner._modalHost) owner.CloseModal();
                return;
            }
            JsonObject? users = owner._voiceUsers.GetValueOrDefault(channel);
            IEnumerable<string> keys = users?.Select(entry => entry.Key) ?? Array.Empty<string>();
            // Keys are parsed as ints, with non-numeric keys becoming 0. The watched user is
            // added, and ids that are not positive or equal the own id are dropped. The list is
            // deduplicated and sorted by name and then id. Example: keys "7", "3" and "x", watched
            // user 3 and own id 7 give 7, 3, 0, 3, then 3, 3, then just 3.
            VolumeParticipant[] participants = keys
                .Select(key => int.TryParse(key, out var parsed) ? parsed : 0)
                .Append(owner._watchUser)
                .Where(id => id > 0 && id != owner._ownId)
                .Distinct()
                .Select(ToParticipant)
                .OrderBy(participant => participant.Name, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(participant => participant.Id)
                .ToArray();
            // Skips the rebuild when the sequence is equal under VolumeParticipant equality and
            // the picker is still bound to the displayed array.
            if (participants.AsSpan().SequenceEqual(displayed) && ReferenceEquals(picker.ItemsSource, displayed)) return;
            // The previous selection is kept by id. With no selection, the watched user is
            // preferred, then the first participant.
            int selectedId = (picker.SelectedItem as VolumeParticipant)?.Id ?? owner._watchUser;
            displayed = participants;
            // The flag stops OnPickerSelectionChanged from rebuilding the controls while the
            // source and selection change, so they are rebuilt once at the end.
            refreshing = true;
            picker.ItemsSource = participants;
            picker.SelectedItem = participants.FirstOrDefault(participant => participant.Id == selectedId) ?? participants.FirstOrDefault();
            picker.IsEnabled = participants.Length != 0;
            refreshing = false;
            ShowSelectedControls();
        }

        internal VolumeParticipant ToParticipant(int id) => new VolumeParticipant(id, owner.UserName(id));

        internal void OnPickerSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!refreshing && IsCurrent()) ShowSelectedControls();
        }

        internal void Detach()
        {
            // Clears the window's refresh hook so it no longer calls back into this panel.
            owner._refreshMemberVolumes = null;
        }
    }

    private sealed class VoiceChannelFilter
    {
        public int id;
        public JsonNode raw = null!;

        internal bool IsVoiceChannel(JsonNode? c) =>
            c != null && Json.Int(c["id"], 0) == id && Json.Str(c["type"], "") == "VOICE" && !Json.Bool(c["isDm"], false);

        internal bool IsJoinedCommunity(JsonNode? c)
        {
            int? channelCommunity = c == null ? null : Json.Int(c["id"], 0);
            // When c is null, channelCommunity is null and the comparison is false, so && stops
            // before c! is dereferenced.
            return channelCommunity == Json.Int(raw["communityId"], 0) && Json.Bool(c!["isMember"], false);
        }
    }

    private sealed class MemberVoiceJoin
    {
        public Func<bool>? externalCurrent;
        public SurfaceContext scope = null!;
        public MainWindow owner = null!;
        public int channelAtOpen;
        public string origin = "";
        public StackPanel panel = null!;
        public Uri uri = null!;
        public MemberVoiceApi api = null!;
        public int id;

        internal bool IsCurrent() =>
            (externalCurrent?.Invoke() ?? true) && scope.ModalCurrent(owner) && owner._channelId == channelAtOpen &&
            owner._settings.Server == origin;

        internal void ShowUnavailable()
        {
            panel.Children.Clear();
            UiKit.Label(panel, Localization.T("频道不可用，或你不是有访问权限的成员。"));
            UiKit.Button(panel, Localization.T("重试"), Retry, false);
        }

        internal Task Retry() => IsCurrent() ? owner.OpenMemberVoiceUrlAsync(uri, api, externalCurrent) : Task.CompletedTask;

        internal Task Reload() => IsCurrent() ? owner.OpenMemberVoiceUrlAsync(uri, api, externalCurrent) : Task.CompletedTask;

        internal async Task JoinAsync()
        {
            if (!IsCurrent()) return;
            // The channel must exist in the cached bootstrap before a sync is attempted.
            if (owner.MemberVoiceChannel(owner._bootstrap, id, true) == null)
            {
                ShowUnavailable();
                return;
            }
            // The access revision is recorded before the sync. If it changed during the sync, the
            // synced data is not trusted and the channel is reported unavailable.
            long revision = owner._messageChannelAccessRevision;
            JsonNode? synced = await api.Sync();
            if (!IsCurrent()) return;
            if (revision != owner._messageChannelAccessRevision)
            {
                ShowUnavailable();
                return;
            }
            ChannelItem? channel = owner.MemberVoiceChannel(synced, id, true);
            if (channel == null || synced == null)
            {
                ShowUnavailable();
                return;
            }
            owner.ApplyStructure(synced);
            if (!IsCurrent()) return;
            // StillJoinable is passed along so Join can recheck it. The modal closes only if the
            // voice session actually landed on this channel.
            await api.Join(channel, StillJoinable);
            if (StillJoinable() && owner._voice?.ChannelId == id)
                owner.CloseModal();
        }

        internal bool StillJoinable() =>
            IsCurrent() && !owner.MessageChannelRevoked(id) && owner.MemberVoiceChannel(owner._bootstrap, id, true) != null;

        internal Task Reopen() => IsCurrent() ? owner.OpenMemberVoiceUrlAsync(uri, api, externalCurrent) : Task.CompletedTask;
    }
}

/// <summary>
/// Waits between voice recovery rounds: 1, 2, 4, 8 and 16 seconds, then 30 seconds per round.
/// </summary>
internal static class VoiceRecoveryTiming
{
    public static TimeSpan RetryDelay(int attempt) =>
        TimeSpan.FromSeconds(attempt >= 5 ? 30 : 1 << Math.Max(attempt, 0));
}
