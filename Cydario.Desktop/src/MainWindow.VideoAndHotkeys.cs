/*
 * Places the shared-video panel in one of five presentations (hidden, mini, stage, focus,
 * fullscreen) and steps the window in and out of full screen. It also joins communities from
 * invite codes and previews the target voice channel, drives push-to-talk and the global mute and
 * deafen hotkeys, and refreshes the voice dock with live statistics. Presentation state lives in
 * _videoLevel (0 normal, 1 focus, 2 fullscreen) plus _videoPreviewMini, and every change funnels
 * into UpdateVideoPresentation. That method also runs on each voice-panel tick and on overlay
 * resizes. Push-to-talk is re-evaluated on every input-timer tick, with the speaking check run
 * after it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using XamlAnimatedGif;
using Cydario.Core;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Media.Effects;
using Microsoft.Win32;
using SIPSorceryMedia.Abstractions;
using static Cydario.Core.Localization;

namespace Cydario.Desktop
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Derives the presentation from the voice session, the watched user, the login panel and
        /// _videoLevel. It then relabels the controls, moves VideoPanel into the right host and
        /// sizes it. This is the single place other handlers call after changing presentation
        /// state.
        /// </summary>
        void UpdateVideoPresentation()
        {
            // Moving and resizing VideoPanel can raise VideoOverlay_SizeChanged, which calls back
            // in here; the flag stops that re-entry. The finally block clears it even when a step
            // throws.
            if (VideoOverlay == null || _updatingVideoPresentation) return;
            _updatingVideoPresentation = true;
            try
            {
                RefreshRemoteUi();
            var subscribed = _voice != null && _watchUser != 0; var login = LoginPanel.Visibility == Visibility.Visible;
            if (!subscribed || login)
            {
                // Losing the subscription or showing login drops any enlarged view, and the window
                // is restored only if it had been put into fullscreen.
                if (_videoLevel > 0) { var wasFullscreen = _videoLevel == 2; _videoLevel = 0; if (wasFullscreen) RestoreVideoWindow(); }
                if (!subscribed || login) { _watchMemberRailShown = false; _videoPreviewMini = false; }
            }
            var stage = Stage.Visibility == Visibility.Visible && _channelId == _voice?.ChannelId && ChannelContent.IsVisible;
            // Priority order: hidden, then fullscreen, then focus, then stage (only when the voice
            // channel is the open channel and the user has not asked for the mini preview), and
            // mini otherwise.
            var presentation = !subscribed || login ? "hidden" : _videoLevel == 2 ? "fullscreen" : _videoLevel == 1 ? "focus" : stage && !_videoPreviewMini ? "stage" : "mini";
            var watchChanged = _presentationWatchUser != _watchUser || _presentationWatchKind != _watchKind;
            var changed = _videoPresentation != presentation;
            _presentationWatchUser = _watchUser; _presentationWatchKind = _watchKind;
            // Any change of watched stream or presentation closes the watch menu, so it never
            // stays open over a different stream or layout.
            if (watchChanged || changed) CloseWatchMenu(false);
            RefreshWatchStatus();
            RecordScreenButton.Visibility = ShowingScreen ? Visibility.Visible : Visibility.Collapsed;
            VideoSettingsButton.Content = T("观看设置"); VideoPinControls.Content = T("常显操作栏");
            VideoShowParticipants.Content = T("显示参与者缩略栏");
            VideoShowParticipants.IsEnabled = presentation != "mini";
            VideoMiniPreviewButton.Content = T(_videoPreviewMini ? "返回房间视图" : "小窗预览");
            VideoMiniPreviewButton.Visibility = stage ? Visibility.Visible : Visibility.Collapsed;
            VideoZoomLabel.Text = T("画面缩放");
            VideoSettingsClose.Content = VideoReceiveClose.Content = T("关闭");
            // At level 0 the main button enlarges to focus (tag "focus-view"); at level 1 it goes
            // to fullscreen. It is hidden at level 2, where the restore button takes over.
            VideoFullscreenButton.Content = _videoLevel == 0 ? T("铺满右侧") : T("全屏");
            VideoFullscreenButton.Tag = _videoLevel == 0 ? "focus-view" : "fullscreen";
            VideoFullscreenButton.Visibility = _videoLevel == 2 ? Visibility.Collapsed : Visibility.Visible;
            VideoDirectFullscreenButton.Content = T("全屏");
            VideoDirectFullscreenButton.Visibility = _videoLevel == 0 ? Visibility.Visible : Visibility.Collapsed;
            VideoRestoreButton.Content = _videoLevel == 2 ? T("退出全屏") : T("还原画面");
            VideoRestoreButton.Visibility = _videoLevel > 0 ? Visibility.Visible : Visibility.Collapsed;
            ReturnVoiceButton.Content = T("返回语音");
            ReturnVoiceButton.Visibility = presentation == "mini"
                ? Visibility.Visible : Visibility.Collapsed;
            SharingCaption.Text = _watchUser == 0 ? "" : UserName(_watchUser) + T(" 的共享");
            SharingCaption.ToolTip = SharingCaption.Text;
            // The member rail preference is reapplied only when the presentation string actually
            // changes, not on every tick.
            if (changed) ApplyMemberRail(MemberRailPreference);
            var host = presentation == "stage" ? (Panel)InlineVideoHost : VideoOverlay;
            // In stage the panel lives inline in the channel view; every other presentation puts
            // it on the overlay canvas. It is reparented only when the host differs, and mouse
            // capture is released first so a drag does not stay bound to the old parent.
            if (!Equals(VideoPanel.Parent, host))
            {
                if (VideoPanel.IsMouseCaptureWithin) Mouse.Capture(null);
                if (VideoPanel.Parent is Panel old) old.Children.Remove(VideoPanel);
                host.Children.Add(VideoPanel);
            }
            _videoPresentation = presentation;
            var activityVisible = ChannelActivityPanel.IsVisible;
            // Voice cards and the stream selector stay visible unless the video is shown inline on
            // the stage, and they come back while the activity panel is open.
            var showVoiceControls = !subscribed || presentation != "stage" || activityVisible;
            VoiceCards.Visibility = StreamSelector.Visibility = showVoiceControls ? Visibility.Visible : Visibility.Collapsed;
            UpdateFocusFilmstrip();
            VideoPanel.Visibility = presentation == "hidden" || activityVisible ? Visibility.Collapsed : Visibility.Visible;
            if (VideoPanel.Visibility == Visibility.Collapsed)
            {
                CloseWatchMenu(false);
                _watchControlsTimer?.Stop();
            }
            VideoOverlay.Visibility = presentation is "hidden" or "stage" || activityVisible ? Visibility.Collapsed : Visibility.Visible;
            VideoOverlay.Background = null;
            // Fullscreen stretches the overlay over both grid rows so it also covers the top row;
            // the other presentations keep it in row 1.
            Grid.SetRow(VideoOverlay, presentation == "fullscreen" ? 0 : 1);
            Grid.SetRowSpan(VideoOverlay, presentation == "fullscreen" ? 2 : 1);
            if (watchChanged || changed) ShowWatchControls();
            // In stage, NaN sizes let the inline host lay the panel out, so no canvas position is
            // set.
            if (presentation == "stage") { VideoPanel.Width = VideoPanel.Height = double.NaN; return; }
            if (presentation is "fullscreen" or "focus")
            {
                // Focus leaves the first three workspace columns uncovered, so the panel starts at
                // their summed width and fills the rest; fullscreen starts at 0.
                var left = presentation == "focus" ? Workspace.ColumnDefinitions.Take(3).Sum(c => c.ActualWidth) : 0;
                Canvas.SetLeft(VideoPanel, left); Canvas.SetTop(VideoPanel, 0);
                VideoPanel.Width = Math.Max(0, VideoOverlay.ActualWidth - left);
                VideoPanel.Height = Math.Max(0, VideoOverlay.ActualHeight);
                return;
            }
            if (presentation == "mini")
            {
                // Mini is a corner window at most 440 wide, 12 from the right edge and 60 from the
                // top. For a 1000×700 overlay with a 30-high toolbar: width 440, height min(247.5
                // + 34, 700 − 72) = 281.5, left 1000 − 440 − 12 = 548, top 60.
                VideoPanel.Width = Math.Min(440, Math.Max(0, VideoOverlay.ActualWidth - 24));
                VideoPanel.Height = Math.Min(VideoPanel.Width * 9 / 16 + Math.Max(34, VideoToolbar.ActualHeight), Math.Max(0, VideoOverlay.ActualHeight - 60 - 12));
                // A dragged position replaces the corner and is clamped so the panel stays inside
                // the overlay.
                var position = _miniPosition ?? new Point(Math.Max(0, VideoOverlay.ActualWidth - VideoPanel.Width - 12),
                    Math.Min(60, VideoOverlay.ActualHeight));
                Canvas.SetLeft(VideoPanel, Math.Clamp(position.X, 0, Math.Max(0, VideoOverlay.ActualWidth - VideoPanel.Width)));
                Canvas.SetTop(VideoPanel, Math.Clamp(position.Y, 0, Math.Max(0, VideoOverlay.ActualHeight - VideoPanel.Height)));
            }
            }
            finally { _updatingVideoPresentation = false; }
        }

        /// <summary>
        /// Advances one step each click: 0 goes to focus, 1 goes to fullscreen through
        /// VideoDirectFullscreen_Click, and 2 steps back. It does nothing without a watched user
        /// and a voice session.
        /// </summary>
        void VideoFullscreen_Click(object sender, RoutedEventArgs e)
        {
            if (_watchUser == 0 || _voice == null) return;
            if (_videoLevel == 2) { StepBackVideoPresentation(); return; }
            if (VideoPanel.IsMouseCaptureWithin) Mouse.Capture(null);
            if (_videoLevel == 1) { VideoDirectFullscreen_Click(sender, e); return; }
            // Keyboard focus moves to the restore button only when the clicked button had it,
            // because the clicked button's label and role change after the update.
            var keepFocus = sender is System.Windows.Controls.Button b && b.IsKeyboardFocused;
            _videoLevel = 1; UpdateVideoPresentation();
            if (keepFocus) VideoRestoreButton.Focus();
        }
        void VideoDirectFullscreen_Click(object sender, RoutedEventArgs e)
        {
            if (_watchUser == 0 || _voice == null || _videoLevel == 2) return;
            CloseWatchMenu(false);
            if (VideoPanel.IsMouseCaptureWithin) Mouse.Capture(null);
            // The window state and the level are saved here so that stepping back can return to
            // both. The window passes through Normal first, so the later Maximized assignment is a
            // state change even when the window was already maximized.
            _videoWindowState = WindowState;
            if (WindowState == WindowState.Maximized) WindowState = WindowState.Normal;
            _videoLevelBeforeFullscreen = _videoLevel;
            _videoLevel = 2;
            WindowState = WindowState.Maximized;
            UpdateVideoPresentation();
            if (sender is Button) VideoRestoreButton.Focus();
        }
        void VideoRestore_Click(object sender, RoutedEventArgs e)
        {
            StepBackVideoPresentation();
        }
        /// <summary>
        /// From fullscreen it returns to the level saved before fullscreen (0 or focus) and
        /// restores the window; from focus it goes to 0.
        /// </summary>
        void StepBackVideoPresentation()
        {
            if (_videoLevel == 0) return;
            var keepFocus = VideoPanel.IsKeyboardFocusWithin;
            if (VideoPanel.IsMouseCaptureWithin) Mouse.Capture(null);
            var fullscreen = _videoLevel == 2;
            _videoLevel = fullscreen ? _videoLevelBeforeFullscreen : 0;
            if (fullscreen) RestoreVideoWindow();
            UpdateVideoPresentation();
            if (keepFocus) VideoFullscreenButton.Focus();
        }

        /// <summary>
        /// Unlike StepBackVideoPresentation, this always lands at level 0, even when fullscreen was
        /// entered from focus.
        /// </summary>
        void ExitVideoFullscreen()
        {
            if (_videoLevel == 0) return;
            var fullscreen = _videoLevel == 2; _videoLevel = 0;
            if (VideoPanel.IsMouseCaptureWithin) Mouse.Capture(null);
            if (fullscreen) RestoreVideoWindow();
            UpdateVideoPresentation();
        }

        /// <summary>
        /// When the saved state was Maximized and the window is still maximized, it passes through
        /// Normal first, so the final assignment is a real change and reapplies the saved state.
        /// </summary>
        void RestoreVideoWindow() { if (WindowState == WindowState.Maximized && _videoWindowState == WindowState.Maximized) WindowState = WindowState.Normal; WindowState = _videoWindowState; }
        void VideoImage_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double clicks are left alone while remote control is active, so they reach the
            // remote side instead of changing the view.
            if (e.ClickCount == 2 && _remote?.IsControlling != true)
            {
                VideoFullscreen_Click(sender, e);
                e.Handled = true;
            }
        }
        void VideoOverlay_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateVideoPresentation();

        /// <summary>
        /// Builds the API used by invite flows. Mutations go to the server captured at creation and
        /// throw when there is none. The refresh re-syncs community structure and drops the result
        /// if the session changed or channel access was revised during the await.
        /// </summary>
        AdminFormApi InvitationApi() { var scope = CaptureSurfaceContext(); var server = _server;
            return new AdminFormApi((route, input) => server?.MutateAsync(route, input) ?? throw new InvalidOperationException(T("尚未连接服务器。")), async () => {
            if (server?.Connected != true || !scope.SameSession(this)) return;
            var r = _messageChannelAccessRevision;
            var structure = await server.QueryAsync("communities.sync"); if (structure == null || !scope.SameSession(this) || r != _messageChannelAccessRevision) return;
            // Deep clones are stored so the bootstrap cache does not share nodes with the
            // structure that ApplyStructure receives.
            foreach (var key in new[] { "communities", "channels", "categories", "channelPermissions" }) _bootstrap[key] = structure[key]?.DeepClone();
            ApplyStructure(structure); });
        }

        /// <summary>
        /// True only when the server supports channel-targeted invites, the user may manage
        /// invites, and the channel passes the same join checks used when accepting an invite.
        /// </summary>
        bool CanInviteVoice(int id)
        {
            return SupportsServerFeature("channelTargetInvites") && CommunityPermission("MANAGE_INVITES")
                && InviteVoiceChannel(_communityId, id) != null;
        }

        ChannelItem? InviteVoiceChannel(int community, int id)
        {
            // The channel must belong to the given community, be a voice channel and not be a DM.
            // Even when found, it yields null unless the platform allows joining voice and the
            // channel allows JOIN.
            var node = _allChannels.FirstOrDefault(c => Json.Int(c["id"]) == id && Json.Int(c["communityId"]) == community && Json.Str(c["type"]) == "VOICE" && !Json.Bool(c["isDm"]));
            return node == null || !CanPlatform("JOIN_VOICE_CHANNELS") || !ChannelAllows(id, "JOIN") ? null : ChannelItem.From(node);
        }

        /// <summary>
        /// Returns false without opening anything when the result is not a JSON object, the feature
        /// is unsupported, or there is neither a positive target nor an unavailable flag. Otherwise
        /// it opens the modal and returns true, so callers can fall back when nothing was shown.
        /// </summary>
        bool ShowInviteTargetPreview(System.Text.Json.Nodes.JsonNode? result, Func<ChannelItem, Task>? join = null, Func<bool>? externalCurrent = null)
        {
            if (result is not System.Text.Json.Nodes.JsonObject || !SupportsServerFeature("channelTargetInvites")) return false;
            var target = Json.Int(result["targetChannelId"]);
            if (target <= 0 && !Json.Bool(result["targetUnavailable"])) return false;
            var community = Json.Int(result["communityId"]);
            var panel = OpenModal(T("语音频道邀请"), 460);
            var scope = CaptureSurfaceContext(); var origin = _channelId;
            var channel = InviteVoiceChannel(community, target);
            if (channel == null || Json.Bool(result["targetUnavailable"]))
            { UiKit.Label(panel, T("已加入服务器。目标语音频道暂不可用，或你没有加入权限。")); return true; }
            UiKit.Heading(panel, channel.Name, T("已接受邀请。预览不会加入语音或开启麦克风。"));
            UiKit.Label(panel, _voice != null && _voice.ChannelId != channel.Id ? T("加入后将离开当前语音频道并切换到这里。") : T("点击加入语音后才会连接音频，麦克风沿用你的设置。"));
            // The join re-checks state at click time. A caller test that returns false cancels;
            // switching channels since the preview leaves a notice instead of joining; and the
            // channel is resolved again so a lost permission yields no join. Without a join
            // callback it joins through JoinVoiceAsync while the scope captured here is current.
            // Once the voice session lands on the channel, the preview closes.
            UiKit.Button(panel, T("加入语音"), async () => { if (externalCurrent?.Invoke() == false) return; if (_channelId != origin) { Notice(T("已取消加入语音：你在邀请预览中切换了频道。"), NoticeKind.Info); return; } var current = InviteVoiceChannel(community, target); if (current == null) return; if (join != null) await join(current); else await JoinVoiceAsync(current, stillCurrent: () => scope.SameSession(this)); if (_voice?.ChannelId == current.Id && scope.ModalCurrent(this)) CloseModal(); }, primary: true);
            return true;
        }
        void ShowAcceptedInviteWithoutVoiceTarget(bool accepted = true) => UiKit.Label(OpenModal(T("服务器邀请"), 460), accepted ? T("已接受邀请，但未提供可用的语音频道目标。请从服务器列表查看；不会自动加入语音。") : T("已登录，但当前服务未提供可用的语音频道目标。请从服务器列表查看；不会自动加入语音。"));

        /// <summary>
        /// Joins the community from an invite code, refreshes structure and shows the target voice
        /// preview. Current() is checked after every await, so a session or channel change while
        /// waiting abandons the flow quietly.
        /// </summary>
        async Task OpenLoginVoiceInviteAsync(string code, AdminFormApi? supplied = null, bool preserveWorkspace = false)
        {
            if (!SupportsServerFeature("channelTargetInvites")) { if (preserveWorkspace) ShowAcceptedInviteWithoutVoiceTarget(false); return; }
            var api = supplied ?? InvitationApi(); var panel = OpenModal(T("语音频道邀请"), 460);
            var scope = CaptureSurfaceContext();
            var origin = _channelId;
            bool Current() => scope.SameSession(this) && _channelId == origin;
            UiKit.Label(panel, T("正在核对邀请的目标频道…"));
            try { if (SupportsServerFeature("invitePreview")) { var existing = await _server.QueryAsync("invites.preview", new { code }); if (!Current()) return;
                     // The preview must carry a real boolean "temporary"; a missing or non-boolean
                     // value is treated as an error and reaches the retry path.
                     if (existing?["temporary"] is not System.Text.Json.Nodes.JsonValue tv || !tv.TryGetValue<bool>(out bool temporary)) throw new InvalidOperationException(T("邀请预览不可用，请重试。"));
                     // A temporary invite for a non-member goes to the community join dialog
                     // instead of joining directly.
                     if (temporary && !Json.Bool(existing["alreadyMember"])) { ShowJoinCommunity(api, code, null, preserveWorkspace); return; } }
                 var result = await api.Mutate("communities.join", new { code }); if (!Current()) return; await api.Refresh(); if (!Current()) return;
                 // With no voice target, a login flow that keeps the workspace explains why
                 // nothing was joined; otherwise the modal just closes.
                 if (!ShowInviteTargetPreview(result)) { if (preserveWorkspace) ShowAcceptedInviteWithoutVoiceTarget(true); else CloseModal(); } }
            catch (Exception error) { if (!Current()) return; panel.Children.Clear(); UiKit.Label(panel, UserError.Format(error)); UiKit.Button(panel, T("重试"), () => OpenLoginVoiceInviteAsync(code, api, preserveWorkspace)); }
        }

        /// <summary>
        /// Below 300 wide, the transfer rates move under the buttons and the share button shrinks
        /// to an icon.
        /// </summary>
        void VoiceStatusPanel_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            var stacked = e.NewSize.Width < 300;
            DisconnectLabel.Visibility = Visibility.Visible; ShareButtonLabel.Visibility = stacked ? Visibility.Collapsed : Visibility.Visible;
            ShareButton.MinWidth = stacked ? 36 : 90;
            Grid.SetRow(DockTransferRates, stacked ? 1 : 0); Grid.SetColumn(DockTransferRates, stacked ? 0 : 1);
            DockTransferRates.Margin = stacked ? new Thickness(18, 1, 0, 0) : new Thickness(10, 0, 0, 0);
        }

        /// <summary>
        /// True only when focus is in a text or password box inside an active window that is this
        /// window or owned by it through the Owner chain. Push-to-talk uses this so typing the key
        /// in the app's own fields does not transmit.
        /// </summary>
        bool EditingOwnText()
        {
            if (Keyboard.FocusedElement is not DependencyObject f || (f is not System.Windows.Controls.Primitives.TextBoxBase && f is not System.Windows.Controls.PasswordBox)) return false;
            var w = Window.GetWindow(f)!;
            if (w?.IsActive != true) return false;
            while (w != null) { if (ReferenceEquals(w, this)) return true; w = w.Owner; }
            return false;
        }

        /// <summary>
        /// Counts as speaking only when the voice session is settled, not muted or deafened,
        /// push-to-talk (if enabled) is held, and the microphone level is above .015.
        /// </summary>
        bool LocalMicrophoneSpeaking => _voice != null && !_joiningVoice && !_reconnecting && !_muted && !_deafened && (!_settings.PushToTalk || _pushToTalkHeld) && _microphoneLevel > .015f;

        /// <summary>
        /// Turns the raw key state into the push-to-talk flag sent to the voice session. The key
        /// must be released and pressed again after any session or settings change, or after a
        /// press made while blocked. A release keeps the mic open until a delay deadline passes.
        /// </summary>
        void UpdatePushToTalk()
        {
            // On a session change, the old session is told to stop transmitting and the new one
            // starts with the release latch set, so a key held across the switch does not open the
            // new microphone.
            if (!ReferenceEquals(_talkSession, _voice))
            {
                _talkSession?.SetPushToTalk(false);
                _talkSession = _voice;
                _talkContext = CaptureSurfaceContext();
                _talkReleaseRequired = true;
                _talkPhysicalHeld = false;
                _talkReleaseDeadline = 0;
            }
            if (_talkKey != _settings.PushToTalkKey || _talkEnabled != _settings.PushToTalk || _talkDelay != _settings.PushToTalkReleaseDelayMs)
            {
                _talkKey = _settings.PushToTalkKey; _talkEnabled = _settings.PushToTalk; _talkDelay = _settings.PushToTalkReleaseDelayMs;
                _talkReleaseRequired = true; _talkPhysicalHeld = false; _talkReleaseDeadline = 0;
            }
            var physicalHeld = _talkEnabled && _readTalkKey(_talkKey);
            var blocked = _voice == null || _joiningVoice || _reconnecting || _muted || _deafened || _talkContext?.SameSession(this) != true || EditingOwnText();
            // The latch clears only when the key is seen up, and is set when the key is held while
            // blocked, such as while muted or typing.
            if (!physicalHeld) _talkReleaseRequired = false;
            else if (blocked) _talkReleaseRequired = true;
            var now = _talkClock();
            var physicalAccepted = physicalHeld && !blocked && !_talkReleaseRequired;
            if (blocked || !_talkEnabled || _talkReleaseRequired) _talkReleaseDeadline = 0;
            else if (_talkPhysicalHeld && !physicalHeld) _talkReleaseDeadline = now + _talkDelay;
            if (physicalAccepted) _talkReleaseDeadline = 0;
            _talkPhysicalHeld = physicalAccepted;
            _pushToTalkHeld = !blocked && _talkEnabled && !_talkReleaseRequired && (physicalAccepted || now < _talkReleaseDeadline);
            _voice?.SetPushToTalk(_pushToTalkHeld);
        }

        void TickVoiceInput() { UpdatePushToTalk(); TickSpeaking(); }

        /// <summary>
        /// Must run after the window has a handle. It hooks window messages and registers two
        /// global hotkeys; a failed registration is only logged, and the app runs without that
        /// hotkey.
        /// </summary>
        void InitializeHotkeys()
        {
            _inputTimer.Tick += (_, _) => TickVoiceInput();
            _inputTimer.Start();
            _windowSource = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            _windowSource?.AddHook(WindowMessage);
            var handle = new WindowInteropHelper(this).Handle;
            if (!RegisterHotKey(handle, 5101, 0x4006, (uint)KeyInterop.VirtualKeyFromKey(Key.M)))
                AppLog.Write("hotkey", "Ctrl+Shift+M is already in use");
            if (!RegisterHotKey(handle, 5102, 0x4006, (uint)KeyInterop.VirtualKeyFromKey(Key.D)))
                AppLog.Write("hotkey", "Ctrl+Shift+D is already in use");
        }

        /// <summary>
        /// Forwards message 0x20E to the remote-control wheel handler. For message 0x312 it
        /// dispatches on the id in param, and the ids match those registered in InitializeHotkeys
        /// plus ReclaimHotkeyId.
        /// </summary>
        IntPtr WindowMessage(IntPtr handle, int message, IntPtr param, IntPtr data, ref bool handled)
        {
            if (message == 0x20E)
            {
                handled = ForwardRemoteHorizontalWheel(param, data);
                return IntPtr.Zero;
            }
            if (message != 0x312) return IntPtr.Zero;
            if (param == (IntPtr)5101)
            {
                // The toggle task is not awaited, so the hook returns at once.
                handled = true; ToggleMuteAsync();
            }
            else if (param == (IntPtr)5102)
            {
                handled = true; ToggleDeafenAsync();
            }
            else if (param == (IntPtr)ReclaimHotkeyId)
            {
                handled = true; ReclaimFromHotkey();
            }
            return IntPtr.Zero;
        }
        /// <summary>
        /// Periodic refresh of the voice dock. It updates the video presentation and stream
        /// statistics, then reads fresh statistics and updates the latency history, status texts
        /// and share controls.
        /// </summary>
        void TickVoicePanel()
        {
            UpdateRecordingControls();
            UpdateAudioSessionCard();
            UpdateMemberVolumeControls();
            UpdateVideoPresentation();
            TickStreamStatistics();
            var subscribedShare = _voice != null && _watchUser > 0 && _watchUser != _ownId
                && (_watchKind == "screen" || _watchKind == AdvancedScreenKind);
            WatchingRoomButton.Visibility = subscribedShare ? Visibility.Visible : Visibility.Collapsed;
            WatchingRoomLabel.Text = subscribedShare ? F("正在看 {0} 的屏幕", UserName(_watchUser)) : "";
            AutomationProperties.SetName(WatchingRoomButton, WatchingRoomLabel.Text);
            // With no voice session, statistics and latency history are cleared and the viewer and
            // share-status controls are hidden before returning.
            if (_voice == null)
            {
                _voiceStatistics = null; _latencyHistory.Clear(); UpdateDockConnection(false, null);
                ScreenViewersButton.Visibility = PublisherShareStatus.Visibility = Visibility.Collapsed;
                return;
            }
            _voiceStatistics = _voice.GetStatistics();
            _latencyHistory.Enqueue(_voiceStatistics.RoundTripMilliseconds);
            while (_latencyHistory.Count > 45) _latencyHistory.Dequeue();
            var s = _voiceStatistics;
            // Until a round-trip time is measured, the detail line shows only the send and receive
            // rates with a measuring note.
            _vm.ConnectionDetail = s.RoundTripMilliseconds is { } ms ? $"{ms:F0} ms · ↑ {s.SendKbps:F0}  ↓ {s.ReceiveKbps:F0} kbps" : F("↑ {0:F0}  ↓ {1:F0} kbps · 正在测量延迟", s.SendKbps, s.ReceiveKbps);
            if (_voice.IsConnected) _vm.VoiceStatus = T("语音已连接");
            UpdateDockConnection(_voice.IsConnected && !_reconnecting, s);
            // The meter has 8 cells filled by level × 15, clamped to 0–8. A level of 0.3 gives
            // 4.5, truncated to 4 filled and 4 empty cells.
            _vm.MicLevelText = _muted || _deafened ? T("麦克风已静音") : T("麦克风 ") + new string('▰', Math.Clamp((int)(_microphoneLevel * 15), 0, 8)) + new string('▱', 8 - Math.Clamp((int)(_microphoneLevel * 15), 0, 8));
            if (_voiceDetailsPopup?.IsOpen == true && _voiceDetailsBody != null) RenderVoiceStatistics();
            CameraButton.Content = _voice.IsCameraOn ? T("关闭摄像头") : T("摄像头");
            var ordinaryScreen = WatchingOrdinaryRemoteScreen;
            ScreenViewersButton.Visibility = ordinaryScreen || _voice.IsSharing ? Visibility.Visible : Visibility.Collapsed;
            // The viewer button sits in row 0 while watching an ordinary remote screen and in row
            // 1 while only the user's own share is live.
            Grid.SetRow(ScreenViewersButton, ordinaryScreen ? 0 : 1);
            if (ScreenViewersButton.Visibility == Visibility.Visible) UpdateDockViewerCount(DockScreenViewers());
            if (_drawerMode == "screen-viewers" && _statsBody != null) RenderScreenViewers();
            UpdateSharingButtons();
        }
    }
}
