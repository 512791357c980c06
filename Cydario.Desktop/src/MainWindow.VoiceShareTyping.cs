/*
 * Drives the main window's voice, sharing, typing and shortcut behaviour. Leaving voice clears
 * _voice before any awaited cleanup. The async share and watch handlers compare _voice or a
 * captured SurfaceContext after each await, so work started for a session that has since been
 * replaced stops instead of touching the UI. Mute and deafen live in two flags that ApplyMuteAsync
 * pushes to the session and UpdateMuteButtons renders. Typing notifications fill two expiring
 * dictionaries, one for the open channel and one for the open thread, which ExpireTyping prunes
 * and turns into labels. Management pages get a freshness check and a permission-recheck callback.
 */
using System.IO;
using System.IO.Pipes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Cydario.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Tears down the current voice session and returns the window to its not-connected state; each
    /// risky cleanup step is wrapped so one failure is logged and the rest still run.
    /// </summary>
    private async Task LeaveVoiceCoreAsync()
    {
        try { StopMicrophoneCheck(); }
            catch (Exception ex) { Cydario.Core.AppLog.Write("voice-leave", "microphone monitor: " + ex); }
        DetachRemoteControl();
        DisposeGames();
        DisposeTactics();
        // _voice is cleared before any await so that handlers comparing against _voice (watching,
        // sharing, PaintFrame) see the session as gone while disposal is still in progress.
        Cydario.Core.Media.VoiceSession? old = _voice;
        _voice = null;
        UpdatePushToTalk();
        try { await LeaveAdvancedRoomAsync(); }
            catch (Exception ex) { Cydario.Core.AppLog.Write("voice-leave", "advanced screen cleanup: " + ex.GetType().Name); }
        // The leave tone plays only if a join tone was played for this session, and not during a
        // reconnect; the flag is reset first so a second leave cannot play it again.
        bool playLeft = _voiceJoinedSound;
        _voiceJoinedSound = false;
        try { if (old is not null) await old.DisposeAsync(); }
            catch (Exception ex) { Cydario.Core.AppLog.Write("voice-leave", "cleanup: " + ex); }
        if (playLeft && !_reconnecting) PlaySound(Cydario.Core.Media.NotificationTone.Left);
        VoiceStatusPanel.Visibility = Visibility.Collapsed;
        VideoPanel.Visibility = Visibility.Collapsed;
        _vm.Streams.Clear();
        VideoImage.Source = null;
        _popout?.Close();
        _watchUser = 0;
        _videoFrames.Clear();
        _vm.VoiceStatus = Cydario.Core.Localization.T("未连接语音");
        _vm.StageSubtitle = Cydario.Core.Localization.T("加入语音，和朋友一起玩。");
        // The join button comes back only when the selected channel is a voice channel.
        JoinVoiceButton.Visibility = ChannelList.SelectedItem is ChannelItem x && x.IsVoice
            ? Visibility.Visible : Visibility.Collapsed;
        UpdateSharingButtons();
        ShareButton.IsEnabled = false;
        AudioShareButton.IsEnabled = false;
        SidebarCameraButton.IsEnabled = false;
        _microphoneLevel = 0;
        UpdateMuteButtons();
    }

    /// <summary>
    /// Own typing notifications from the primary connection are dropped, so the local user never
    /// sees themselves listed.
    /// </summary>
    private void ReceiveTyping(System.Text.Json.Nodes.JsonNode? notification, Cydario.Core.ServerConnection? connection)
    {
        if (connection == _server && Cydario.Core.Json.IntOrNull(notification?["userId"]) is > 0 &&
            Cydario.Core.Json.Int(notification?["userId"]) == _ownId)
        { return; }
        int channel = Cydario.Core.Json.Int(notification?["channelId"]);
        int parent = Cydario.Core.Json.Int(notification?["parentMessageId"]);
        // A notification with a parent message, or for another channel, is thread typing. It is
        // recorded only when the open thread's scope matches both root and channel, is still
        // current, readable and has a status element; otherwise it is ignored.
        if (parent > 0 || channel != _channelId)
        {
            ThreadReadScope? scope = _threadReadScope;
            if (scope is not null && scope.Root == parent && scope.Channel == channel &&
                scope.Current() && !scope.ReadDenied && scope.TypingStatus is not null)
            {
                // Each user gets a deadline four seconds ahead; a repeat notification from the
                // same user just pushes the deadline forward.
                scope.TypingUsers[Cydario.Core.Json.Int(notification?["userId"])] = DateTime.UtcNow.AddSeconds(4);
                ExpireTyping(DateTime.UtcNow);
            }
            return;
        }
        // When the channel typing set no longer belongs to the visible surface, it is emptied and
        // rebound to the current session, channel and load generation. Stale names from a previous
        // channel therefore never carry over after switching.
        if (_typingCurrent?.Invoke() != true) { _typingUsers.Clear(); SurfaceContext typingOwner = CaptureSurfaceContext(); int typingChannel = _channelId; int typingGeneration = _loadGeneration; _typingCurrent = () => typingOwner.SameSession(this) && typingChannel == _channelId && typingGeneration == _loadGeneration; }
        _typingExpires = DateTime.UtcNow.AddSeconds(4);
        _typingUsers[Cydario.Core.Json.Int(notification?["userId"])] = _typingExpires;
        ExpireTyping(DateTime.UtcNow);
    }

    /// <summary>
    /// Builds the typing label from up to three user names, taken in the dictionary's enumeration
    /// order. Example: five users A–E give "A, B, C" joined into the "{0} 等 {1} 人正在输入…" format with
    /// 5. An empty dictionary gives an empty string, which callers treat as hidden.
    /// </summary>
    private string TypingLabel(Dictionary<int, DateTime> users)
    {
        string[] names = users.Keys.Take(3).Select(UserName).ToArray();
        if (names.Length == 0) return "";
        if (users.Count == 1) return names[0] + Cydario.Core.Localization.T(" 正在输入…");
        if (users.Count <= 3) return string.Join(", ", names) + Cydario.Core.Localization.T(" 正在一起输入…");
        return string.Format(Cydario.Core.Localization.T("{0} 等 {1} 人正在输入…"), string.Join(", ", names), users.Count);
    }

    /// <summary>
    /// Removes users whose deadline has passed and refreshes both the channel and thread labels. It
    /// also runs on every received notification, so expiry does not depend only on a timer.
    /// </summary>
    private void ExpireTyping(DateTime now)
    {
        static void Prune(Dictionary<int, DateTime> users, DateTime deadline)
        {
            // Expired keys are collected into an array first, so removal does not happen while the
            // Where query is still enumerating the dictionary.
            foreach (int userId in users.Where(pair => pair.Value <= deadline).Select(pair => pair.Key).ToArray())
                users.Remove(userId);
        }
        // The channel set is dropped when its bound surface is no longer current, in the same way
        // ReceiveTyping rebinds it.
        if (_typingCurrent?.Invoke() != true) _typingUsers.Clear();
        Prune(_typingUsers, now);
        _vm.TypingText = TypingLabel(_typingUsers);
        ThreadReadScope? scope = _threadReadScope;
        if (scope?.TypingStatus is { } text)
        {
            // A thread scope that has gone stale or lost read access is cleared, so its label
            // empties and the element collapses.
            if (!scope.Current() || scope.ReadDenied) scope.TypingUsers.Clear();
            Prune(scope.TypingUsers, now);
            text.Text = TypingLabel(scope.TypingUsers);
            text.Visibility = text.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    private async void Mute_Click(object sender, RoutedEventArgs e) => await ToggleMuteAsync();

    /// <summary>
    /// Mute toggles unless the user is deafened. Traces: (unmuted, undeafened) → muted; (muted,
    /// undeafened) → unmuted; (any, deafened) → unmuted and undeafened. Pressing mute while
    /// deafened therefore restores both.
    /// </summary>
    private async Task ToggleMuteAsync()
    {
        StopMicrophoneCheck();
        _muted = !_muted && !_deafened;
        if (!_muted) _deafened = false;
        // The session update is started before the tone plays, and awaited only afterwards, so the
        // tone does not wait for the session call to finish.
        Task update = ApplyMuteAsync();
        PlaySound(_muted || _deafened ? Cydario.Core.Media.NotificationTone.MicOff : Cydario.Core.Media.NotificationTone.MicOn);
        await update;
    }

    private async void Deafen_Click(object sender, RoutedEventArgs e) => await ToggleDeafenAsync();

    /// <summary>
    /// Deafen toggles on its own and leaves _muted untouched, so undeafening returns to whatever
    /// mute state was set before.
    /// </summary>
    private async Task ToggleDeafenAsync()
    {
        StopMicrophoneCheck();
        _deafened = !_deafened;
        Task update = ApplyMuteAsync();
        PlaySound(_deafened ? Cydario.Core.Media.NotificationTone.SoundOff : Cydario.Core.Media.NotificationTone.SoundOn);
        await update;
    }

    /// <summary>
    /// Applies the two flags to the advanced viewer, push-to-talk, the voice session and the
    /// buttons. Without a session, only local state and UI change. Errors from the session call go
    /// through Safe without the busy indicator.
    /// </summary>
    private async Task ApplyMuteAsync()
    {
        Cydario.Core.Media.VoiceSession? voice = _voice ?? null;
        _advancedViewer?.Renderer.SetDeafened(_deafened);
        UpdatePushToTalk();
        Task? update = voice?.SetMuteAsync(_muted, _deafened);
        // The microphone meter is zeroed whenever input is blocked, so it does not keep showing
        // the last level.
        if (_muted || _deafened) _microphoneLevel = 0;
        UpdateMuteButtons();
        if (update is not null) await Safe(async () => { await update; }, reportBusy: false);
    }

    private void UpdateMuteButtons()
    {
        RefreshTrayStatus(true);
        // Deafening also shows the microphone as off, since blocked covers both flags.
        bool blocked = _muted || _deafened;
        MuteIcon.IsOff = blocked; DeafenIcon.IsOff = _deafened;
        MuteButton.Foreground = (Brush)FindResource(blocked ? "DangerBrush" : "MutedBrush");
        // When deafened, blocked is also true, so the mute button's foreground is already the
        // danger brush and is reused here.
        DeafenButton.Foreground = _deafened ? MuteButton.Foreground : (Brush)FindResource("MutedBrush");
        MuteButton.Background = blocked ? (Brush)FindResource("DangerSurfaceBrush") : Brushes.Transparent;
        DeafenButton.Background = _deafened ? (Brush)FindResource("DangerSurfaceBrush") : Brushes.Transparent;
        string mic = blocked ? Cydario.Core.Localization.T("开启麦克风") : Cydario.Core.Localization.T("关闭麦克风");
        string deaf = _deafened ? Cydario.Core.Localization.T("开启耳机") : Cydario.Core.Localization.T("关闭耳机");
        // The tooltip states the current microphone state, then the action a click performs and
        // its shortcut; the automation name carries only the action.
        MuteButton.ToolTip = (blocked
            ? Cydario.Core.Localization.T("麦克风已关闭 · ")
            : Cydario.Core.Localization.T("麦克风已开启 · ")) + $"{mic}（Ctrl+Shift+M）";
        DeafenButton.ToolTip = (_deafened
            ? Cydario.Core.Localization.T("耳机已关闭 · ")
            : Cydario.Core.Localization.T("耳机已开启 · ")) + $"{deaf}（Ctrl+Shift+D）";
        System.Windows.Automation.AutomationProperties.SetName(MuteButton, mic);
        System.Windows.Automation.AutomationProperties.SetName(DeafenButton, deaf);
        RefreshVoiceLabels();
        RenderVoiceCards();
    }

    /// <summary>
    /// Routes key presses in priority order. Escape closes the innermost open layer first: top
    /// surface, media, popups, panels, modals, pickers, edits, then settings, drawer or composer
    /// context. Other keys are global shortcuts that only apply in the workspace. e.Handled is set
    /// before any await because routing continues once this async void handler first yields.
    /// </summary>
    private async void Shortcut_KeyDown(object sender, KeyEventArgs e)
    {
        // While a top fixed surface is shown it owns the keyboard: only Escape is acted on, and
        // every other key returns unhandled without reaching the window shortcuts below.
        if (TopFixedSurface is { } top)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                // Repeated Escape from a held key is swallowed, so holding the key does not
                // dismiss several layers.
                if (e.IsRepeat) return;
                // Inside a thread message scope, Escape with no modifiers first cancels an edit in
                // progress or moves focus from a message row to the thread reply box. Only when
                // neither applies does the surface dismiss.
                if (Keyboard.Modifiers == ModifierKeys.None && e.OriginalSource is FrameworkElement activated &&
                    FocusedThreadMessageScope(activated) is not null)
                {
                    if (activated is TextBox editor && editor.DataContext is MessageItem edited && edited.Editing)
                    { CancelMessageEdit(edited, editor); return; }
                    if (activated.Name == "MessageRow" && FocusThreadReplyFromMessage(activated))
                    { return; }
                }
                top.DismissTopChoiceOrClose();
            }
            return;
        }
        // The open quick switcher takes its own keys (Esc, arrows, Enter) on its overlay.
        if (_navigationOpen) return;
        if (_closeMedia is not null && e.Key == Key.Escape) { _closeMedia(); e.Handled = true; return; }
        // While remote control is active and its input has focus, every key is left for the remote
        // session.
        if (_remote?.IsControlling == true && RemoteInputFocused) return;
        if (e.Key == Key.Escape && _voiceDetailsPopup?.IsOpen == true) { _voiceDetailsPopup.IsOpen = false; e.Handled = true; return; }
        // Alt combinations arrive as Key.System and IME input as Key.ImeProcessed, so the real key
        // is taken from SystemKey or ImeProcessedKey. The earlier checks above still use the raw
        // e.Key.
        Key key = e.Key == Key.System ? e.SystemKey : e.Key == Key.ImeProcessed ? e.ImeProcessedKey : e.Key;
        // Escape from inside the channel activity panel dismisses only that panel; a repeated
        // Escape is swallowed without dismissing again.
        if (key == Key.Escape && ChannelActivityPanel.IsVisible && e.OriginalSource is DependencyObject sourceInPanel &&
            (sourceInPanel == ChannelActivityPanel || ChannelActivityPanel.IsAncestorOf(sourceInPanel)))
        { e.Handled = true; if (!e.IsRepeat) await DismissChannelActivityAsync(); return; }
        if (key == Key.Escape && _modalHost is null && HandleWatchEscape(e)) { e.Handled = true; return; }
        // An open drop-down anywhere in the window is closed before the modal underneath is
        // dismissed.
        if (key == Key.Escape && VisualDescendants(this).OfType<ComboBox>().FirstOrDefault(c => c.IsDropDownOpen) is { } combo)
        { combo.IsDropDownOpen = false; e.Handled = true; return; }
        if (_modalHost is not null && key == Key.Escape)
        {
            RequestModalDismiss();
            e.Handled = true;
            return;
        }
        if (key == Key.Escape && (_emojiPopup?.IsOpen ?? false)) { DismissEmojiPicker(); e.Handled = true; return; }
        if (key == Key.Escape && e.OriginalSource is TextBox activeEditor && activeEditor.DataContext is MessageItem activeEdit &&
            activeEdit.Editing)
        { CancelMessageEdit(activeEdit, activeEditor); e.Handled = true; return; }
        if (key == Key.Escape && TryCloseChannelTree()) { e.Handled = true; return; }
        if (key == Key.Escape && IsForumPostOpen && TextComposerPanel.IsKeyboardFocusWithin) { CloseForumPost(); e.Handled = true; return; }
        // A held Escape in the composer is swallowed, so repeats do not fall through and cancel
        // the composer context.
        if (key == Key.Escape && e.IsRepeat && Composer.IsKeyboardFocusWithin) { e.Handled = true; return; }
        // Escape in the message list, with no overlay or drawer open, hands focus back to the
        // composer when it is usable. Otherwise it returns unhandled and cancels nothing.
        if (key == Key.Escape && MessageList.IsKeyboardFocusWithin && SettingsOverlay.Visibility != Visibility.Visible &&
            DrawerPanel.Visibility != Visibility.Visible)
        {
            if (Keyboard.Modifiers == ModifierKeys.None && FocusedMessageRow(e) is not null &&
                Composer.IsVisible && Composer.IsEnabled && !Composer.IsReadOnly && Composer.Focus()) e.Handled = true;
            return;
        }
        if (key == Key.Escape)
        {
            if (SettingsOverlay.Visibility == Visibility.Visible) CloseSettings_Click(this, new RoutedEventArgs());
            else if (DrawerPanel.Visibility == Visibility.Visible) CloseDrawer();
            else CancelComposerContext();
            e.Handled = true;
            return;
        }
        if (Workspace.Visibility != Visibility.Visible) return;
        if (await HandleNavigationKeys(key, Keyboard.Modifiers, e)) { e.Handled = true; return; }
        if (Keyboard.Modifiers == ModifierKeys.Control && key == Key.K) { await ShowQuickSwitcherAsync(); e.Handled = true; return; }
        if (Keyboard.Modifiers == ModifierKeys.Control && key == Key.F)
        {
            if (IsFriends) _friendSearch.Focus();
            else ShowSearch(null, HeaderSearchButton.IsVisible && ChannelContent.IsVisible);
            e.Handled = true;
            return;
        }
        if (key == Key.F6) { FocusNextSection(Keyboard.Modifiers == ModifierKeys.Shift); e.Handled = true; return; }
        if (Keyboard.Modifiers == ModifierKeys.Control && key == Key.OemComma) { ShowSettings("个人资料"); e.Handled = true; return; }
        // When _windowSource is set, Ctrl+Shift+M and Ctrl+Shift+D are not handled by this
        // in-window handler.
        if (_windowSource is not null) return;
        if (Keyboard.Modifiers != (ModifierKeys.Control | ModifierKeys.Shift)) return;
        if (key == Key.M) { e.Handled = true; await ToggleMuteAsync(); }
        if (key == Key.D) { e.Handled = true; await ToggleDeafenAsync(); }
    }

    /// <summary>
    /// Acts as a toggle. An advanced publisher is stopped first, then a standard share; only when
    /// neither is running does the picker open.
    /// </summary>
    private async void Share_Click(object sender, RoutedEventArgs e)
    {
        if (_voice is not { } session) return;
        await Safe(async () =>
        {
            if (_advancedRoom is { } room && _advancedPublisher is { } advanced)
            { await StopAdvancedPublisherAsync(room, advanced); return; }
            if (session.IsSharing) { await session.StopShareAsync(); return; }
            await OpenScreenShareAsync(session);
        });
    }

    /// <summary>
    /// Starts a standard screen share for a chosen source. If the share had to include application
    /// audio and that step fails, the video share is stopped as well and the error rethrown, so no
    /// half-started share remains.
    /// </summary>
    private async Task StartStandardShareAsync(
        Cydario.Core.Media.VoiceSession session, ScreenShareChoice choice)
    {
        // The picker is asynchronous, so the session it was opened for may have been replaced; the
        // share is refused rather than started on the new session.
        if (_voice != session)
        {
            throw new InvalidOperationException(Cydario.Core.Localization.T("语音房间已改变，请重新选择共享。"));
        }
        _sharedSource = choice.Source;
        await session.StartShareAsync(choice.Source);
        try
        {
            if (choice.Audio)
            {
                // For a whole-monitor source the audio identity is built from this app's own
                // process id with excludeTree set; for a window it is the window's process.
                Cydario.Core.Media.AudioApplication app = await Cydario.Core.Media.ProcessAudio.IdentityAsync(
                    choice.Source.IsMonitor ? Environment.ProcessId : choice.Source.ProcessId,
                    choice.Source.Name);
                await session.StartApplicationAsync(app, excludeTree: choice.Source.IsMonitor);
            }
        }
        catch
        {
            await session.StopShareAsync();
            throw;
        }
        Notice(
            Cydario.Core.Localization.T("正在共享「") + choice.Source.Name + "」。",
            Cydario.Core.NoticeKind.Success);
    }

    /// <summary>
    /// Acts as a toggle: a running application-audio share is stopped; otherwise a modal lists
    /// applications that currently produce sound.
    /// </summary>
    private async void ShareAudio_Click(object sender, RoutedEventArgs e)
    {
        if (_voice is not { } session) return;
        await Safe(async () =>
        {
            if (session.IsSharingAudio) { await session.StopApplicationAsync(); return; }
            Panel content = OpenModal(
                Cydario.Core.Localization.T("一起听 · 应用声音"), 560);
            // Captured when the modal opens, so the start button can tell whether this modal and
            // session are still the ones on screen after awaits.
            SurfaceContext audioContext = CaptureSurfaceContext();
            UiKit.Heading(content, Cydario.Core.Localization.T("分享应用声音"), Cydario.Core.Localization.T("先让音乐或游戏播放声音，再选择对应应用。"));
            ListBox applications = new() { Height = 260 };
            content.Children.Add(applications);
            UiKit.Button(content, Cydario.Core.Localization.T("刷新应用列表"),
                async () => applications.ItemsSource = await Cydario.Core.Media.ProcessAudio.ListAsync());
            UiKit.Button(content, Cydario.Core.Localization.T("开始分享声音"), async () =>
            {
                if (applications.SelectedItem is not Cydario.Core.Media.AudioApplication app) throw new InvalidOperationException(Cydario.Core.Localization.T("请先选择应用。"));
                // Refused if the voice session changed while the modal was open; the user has to
                // pick again for the new room.
                if (!ReferenceEquals(_voice, session)) throw new InvalidOperationException(Cydario.Core.Localization.T("语音房间已改变，请重新选择应用。"));
                if (!audioContext.ModalCurrent(this)) return;
                await session.StartApplicationAsync(app);
                // After the awaited start, the modal is closed and the notice shown only if
                // nothing was replaced in the meantime.
                if (!audioContext.SameSession(this) || !ReferenceEquals(_voice, session)) return;
                if (audioContext.ModalCurrent(this)) CloseModal();
                Notice(Cydario.Core.Localization.T("正在分享 ") + app.Name + Cydario.Core.Localization.T(" 的声音。"),
                    Cydario.Core.NoticeKind.Success);
            }, primary: true);
            // The list is loaded after the modal is built, so the dialog is already visible while
            // processes are enumerated.
            applications.ItemsSource = await Cydario.Core.Media.ProcessAudio.ListAsync();
        });
    }

    private async void Watch_Click(object sender, RoutedEventArgs e)
    {
        if (_voice is not { } session || (sender as Button)?.Tag is not StreamItem stream) return;
        await Safe(Cydario.Core.Localization.T("观看共享"),
            () => WatchStreamAsync(session, stream.UserId, stream.Kind));
    }

    /// <summary>
    /// Switches the single watched stream. Asking for the stream already watched does nothing. The
    /// previous stream is stopped before the new one starts.
    /// </summary>
    private async Task WatchStreamAsync(
        Cydario.Core.Media.VoiceSession session, int userId, string kind)
    {
        if (_watchUser == userId && _watchKind == kind) return;
        int previousUser = _watchUser;
        string previousKind = _watchKind;
        // The new target is recorded and the old frames cleared at once, so frames still arriving
        // for the previous stream are not painted in the meantime.
        _watchUser = userId; _watchKind = kind;
        _videoFrames.Clear();
        // Later checks treat a changed frame generation, or a different session, as a newer
        // request or a leave having taken over. In that case this call leaves the UI alone.
        long watchGeneration = _videoFrames.Generation;
        VideoImage.Source = null;
        UpdateVideoPresentation();
        try
        {
            if (previousUser != 0) await StopWatchingStreamAsync(session, previousUser, previousKind);
            if (!ReferenceEquals(_voice, session) || watchGeneration != _videoFrames.Generation)
            { return; }
            if (kind == AdvancedScreenKind) await WatchAdvancedAsync(session, userId);
            else await session.WatchAsync(userId, kind);
        }
        catch
        {
            // On failure the view is reset to not watching only if this request is still current;
            // the error is rethrown for the caller's Safe wrapper to report. The previous stream
            // is not restored.
            if (ReferenceEquals(_voice, session) && watchGeneration == _videoFrames.Generation)
            {
                _watchUser = 0; _videoFrames.Clear(); VideoImage.Source = null; UpdateVideoPresentation();
            }
            throw;
        }
        if (ReferenceEquals(_voice, session) && watchGeneration == _videoFrames.Generation)
        { UpdateVideoPresentation(); }
    }

    /// <summary>
    /// Paints a decoded frame into the shared video image and the pop-out. Frames are dropped when
    /// no session exists or nothing is being watched. A pixel format other than RGB, BGR or BGRA
    /// throws.
    /// </summary>
    private void PaintFrame(Cydario.Core.Media.VideoFrame frame)
    {
        if (_voice is null || _watchUser == 0) return;
        WriteableBitmap? bitmap = VideoImage.Source as WriteableBitmap;
        PixelFormat format = frame.PixelFormat switch
        {
            SIPSorceryMedia.Abstractions.VideoPixelFormatsEnum.Rgb => PixelFormats.Rgb24,
            SIPSorceryMedia.Abstractions.VideoPixelFormatsEnum.Bgr => PixelFormats.Bgr24,
            SIPSorceryMedia.Abstractions.VideoPixelFormatsEnum.Bgra => PixelFormats.Bgra32,
            _ => throw new InvalidDataException($"Unsupported decoded pixel format: {frame.PixelFormat}")
        };
        // The existing bitmap is reused while size and format match; any change allocates a new
        // 96-DPI bitmap. Example: a stream going from 1280×720 to 1920×1080 gets a new bitmap on
        // its first larger frame.
        if (bitmap is null || bitmap.PixelWidth != frame.Width || bitmap.PixelHeight != frame.Height ||
            bitmap.Format != format)
            bitmap = new WriteableBitmap(frame.Width, frame.Height, 96, 96, format, null);
        // WritePixels needs a positive stride, so the absolute value of the frame's stride is
        // passed.
        bitmap.WritePixels(new Int32Rect(0, 0, frame.Width, frame.Height), frame.Pixels,
            Math.Abs(frame.Stride), 0);
        RecordPresentedFrame();
        // Source is reassigned, and the zoom controls refreshed, only when a new bitmap was
        // created; otherwise the pixel update alone repaints the image.
        if (!ReferenceEquals(VideoImage.Source, bitmap))
        {
            VideoImage.Source = bitmap;
            RefreshVideoZoomControls();
        }
        if (_popoutImage is not null) _popoutImage.Source = bitmap;
    }

    /// <summary>
    /// Only one pop-out exists at a time; a second click brings it forward. The pop-out shows the
    /// same bitmap that PaintFrame keeps updating.
    /// </summary>
    private void Popout_Click(object sender, RoutedEventArgs e)
    {
        if (_popout is not null) { _popout.Activate(); return; }
        _popoutImage = new Image { Source = VideoImage.Source, Stretch = Stretch.Uniform };
        _popout = CreateFloatingSurface(UserName(_watchUser) + Cydario.Core.Localization.T(" 的共享"),
            _popoutImage, 1000, 600, () =>
        {
            // Content is cleared before closing, so the image is detached from the window as it
            // closes.
            if (_popout is { } surface) { surface.Content = null; surface.Close(); }
        }, minWidth: 360);
        // Both fields are reset on close, which lets the next click create a fresh pop-out and
        // stops PaintFrame writing to a closed image.
        _popout.Closed += (_, _) => { _popout = null; _popoutImage = null; };
        _popout.Show();
    }

    private static void ShowManagementReadError(Panel panel, Exception error)
    {
        Cydario.Core.AppLog.Write("management-load", error.Message);
        // IOException details are logged but replaced on screen by a generic network or permission
        // message; other errors are shown as they are.
        UiKit.ShowError(panel, error is IOException
            ? new ArgumentException(Cydario.Core.Localization.T("加载失败，请检查网络连接；若权限已改变，请重新打开管理页面。"))
            : error);
    }

    /// <summary>
    /// Registers a permission recheck for a management page and returns a freshness check. Loaders
    /// call the check after each await before writing into panel. Only one recheck callback is
    /// kept, so tracking a new page replaces the previous one.
    /// </summary>
    private Func<bool> TrackManagementPage(Panel panel, string permission)
    {
        SurfaceContext scope = CaptureSurfaceContext();
        int generation = _settingsFormGeneration;
        _refreshManagementAccess = () =>
        {
            // The recheck acts only while the panel is still in the settings body. A changed
            // session or a lost platform permission replaces the page with an expiry notice, and
            // adds an exit button during an inspection of this session.
            if (SettingsBody.IsAncestorOf(panel) &&
                (!scope.SameSession(this) || !CanPlatform(permission)))
            {
                panel.Children.Clear();
                UiKit.Label(panel, Cydario.Core.Localization.T("管理权限已失效，请关闭此页面并重新登录或联系管理员。"));
                if (_inspectionActive && _inspectionScope?.SameSession(this) == true)
                    UiKit.Button(panel, Cydario.Core.Localization.T("退出巡查"), ExitInspectionAsync);
            }
        };
        // True only while the same scope, settings context and form generation are current,
        // settings is visible and the panel is still attached.
        return () => scope.SameScope(this) && SettingsContextCurrent &&
            generation == _settingsFormGeneration &&
            SettingsOverlay.Visibility == Visibility.Visible && SettingsBody.IsAncestorOf(panel);
    }

    /// <summary>
    /// One-time permission check when a management page opens. On denial the panel is replaced with
    /// the same expiry notice and false is returned, so the caller stops building.
    /// </summary>
    private bool ManagementAllowed(Panel panel, string permission)
    {
        if (CanPlatform(permission)) return true;
        panel.Children.Clear();
        UiKit.Label(panel, Cydario.Core.Localization.T("管理权限已失效，请关闭此页面并重新登录或联系管理员。"));
        return false;
    }
}
