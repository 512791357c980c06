/*
 * Keeps the tray icon in step with voice and unread state, runs background update checks that end
 * in a restart-to-install, and drives the shared-screen viewer controls. RefreshTrayStatus
 * throttles and resolves a TrayPresence, ApplyTrayPresence skips repeated states, and TrayIcon
 * draws each icon once and caches it. CheckForUpdatesAsync runs from a timer, at startup or on
 * demand, and stores the downloaded release in _availableUpdate and _updateInstaller.
 * UpdateReady_Click verifies that release again before it starts the installer and closes the
 * window. The viewer shows its controls on activity and hides them after two seconds unless they
 * are pinned, a menu is open or focus is inside; zoom stays between 1 and 5, and pan is clamped to
 * the overflow.
 */
using Forms = System.Windows.Forms;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Resources;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Runtime;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Cydario.Core;
using Cydario.Core.Media;
using Cydario.RemoteControl.Integration;

namespace Cydario.Desktop {
public partial class MainWindow {
    /// <summary>
    /// Icons are cached per (Kind, Unread) pair, so each pair is drawn at most once; the cache owns
    /// them until DisposeTrayIcons.
    /// </summary>
    private System.Drawing.Icon TrayIcon(TrayPresence state) {
        var key = (state.Kind, state.Unread);
        if (_trayStateIcons.TryGetValue(key, out var cached)) return cached;
        using(var bitmap=new System.Drawing.Bitmap(32,32)) {
            using(var g=System.Drawing.Graphics.FromImage(bitmap)) {
                g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // Falls back to the system application icon when no base icon is loaded.
                g.DrawIcon(_trayBaseIcon ?? System.Drawing.SystemIcons.Application,new System.Drawing.Rectangle(0,0,32,32));
                if(state.Kind!=TrayPresenceKind.Disconnected) {
                    // The badge is a 16px circle in the lower-right quarter: green for speaking,
                    // blue for connected, and red for muted, deafened and any other non-offline
                    // kind.
                    var color=state.Kind==TrayPresenceKind.Muted || state.Kind==TrayPresenceKind.Deafened ? System.Drawing.Color.FromArgb(218,55,60) : state.Kind==TrayPresenceKind.Speaking ? System.Drawing.Color.FromArgb(35,165,90) : state.Kind==TrayPresenceKind.Connected ? System.Drawing.Color.FromArgb(88,101,242) : System.Drawing.Color.FromArgb(218,55,60);
                    using(var status=new System.Drawing.SolidBrush(color))
                    using(var border=new System.Drawing.Pen(System.Drawing.Color.White,1.5f)) {
                        g.FillEllipse(status,15,15,16,16); g.DrawEllipse(border,15,15,16,16);
                        using(var mark=new System.Drawing.Pen(System.Drawing.Color.White,2)) {
                            if(state.Kind==TrayPresenceKind.Deafened) {
                                // Deafened glyph: a headphone band arc, two ear lines and a
                                // diagonal slash from lower-left to upper-right.
                                g.DrawArc(mark,19,19,8,8,180,180);
                                g.DrawLine(mark,19,23,19,27); g.DrawLine(mark,27,23,27,27);
                                g.DrawLine(mark,18,28,28,18);
                            } else if(state.Kind==TrayPresenceKind.Muted) {
                                // Muted glyph: a microphone stem and cup with the same slash as
                                // deafened.
                                g.DrawLine(mark,23,19,23,25);
                                g.DrawArc(mark,20,21,6,6,0,180);
                                g.DrawLine(mark,18,28,28,18);
                            } else if(state.Kind==TrayPresenceKind.Speaking) {
                                // Speaking shows three bars with the middle one tallest; any
                                // remaining kind gets a small white dot.
                                g.DrawLine(mark,19,22,19,26); g.DrawLine(mark,23,19,23,28); g.DrawLine(mark,27,22,27,26);
                            } else using(var dot=new System.Drawing.SolidBrush(System.Drawing.Color.White)) g.FillEllipse(dot,21,21,4,4);
                        }
                    }
                }
                // The 9px unread dot sits in the top-left corner and is drawn only when the state
                // is also connected.
                if(state.Unread && state.Connected) {
                    using(var unread=new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(218,55,60)))
                        g.FillEllipse(unread,1,1,9,9);
                }
            }
            // The handle from GetHicon is destroyed in finally even if cloning fails; the clone,
            // not the FromHandle wrapper, is what gets cached.
            var handle=bitmap.GetHicon();
            try { cached=(System.Drawing.Icon)System.Drawing.Icon.FromHandle(handle).Clone(); }
            finally { DestroyIcon(handle); }
        }
        _trayStateIcons[key]=cached; return cached;
    }
    /// <summary>
    /// Without force, calls are limited to one per 120 ms: after a refresh at tick 1000, a call at
    /// 1100 returns early and one at 1121 runs.
    /// </summary>
    private void RefreshTrayStatus(bool force=false) {
        if(_tray==null || _exit) return;
        long now=Environment.TickCount64;
        if(!force && now-_lastTrayTick<120) return;
        _lastTrayTick=now;
        bool speaking=LocalMicrophoneSpeaking;
        // Unread counts when the inbox has items or is flagged unread manually.
        ApplyTrayPresence(TrayPresence.Resolve(_voice?.IsConnected==true,_muted,_deafened,speaking,_vm.InboxCount>0 || _readState.ManualChannels.Count>0));
    }
    private void ApplyTrayPresence(TrayPresence state) {
        // A state equal to the last one returns here, so the icon, text and menu items change only
        // when something does.
        if(_tray==null || state==_lastTrayPresence) return;
        _lastTrayPresence=state; _tray.Icon=TrayIcon(state);
        string voiceState=state.Kind==TrayPresenceKind.Deafened ? Localization.T("耳机和麦克风已关闭")
            : state.Kind==TrayPresenceKind.Muted ? Localization.T("麦克风已静音")
            : state.Kind==TrayPresenceKind.Speaking ? Localization.T("正在发言")
            : state.Kind==TrayPresenceKind.Connected ? Localization.T("语音已连接")
            : state.Kind==TrayPresenceKind.Unread ? Localization.T("有未读消息")
            : Localization.T("未连接语音");
        // The unread suffix is added only while connected; the voice state text already covers the
        // unread kind.
        _tray.Text="Cydario · "+voiceState+(state.Connected && state.Unread ? Localization.T(" · 有未读消息") : "");
        // Mute and deafen menu items are disabled while not connected, but their check marks still
        // follow the state.
        if(_trayMuteItem!=null) { _trayMuteItem.Checked=state.Muted; _trayMuteItem.Enabled=state.Connected; }
        if(_trayDeafenItem!=null) { _trayDeafenItem.Checked=state.Deafened; _trayDeafenItem.Enabled=state.Connected; }
    }
    /// <summary>
    /// After this, the next TrayIcon call redraws on the system icon, because the base icon is
    /// gone.
    /// </summary>
    private void DisposeTrayIcons() {
        foreach(var icon in _trayStateIcons.Values) icon.Dispose();
        _trayStateIcons.Clear();
        _trayBaseIcon?.Dispose(); _trayBaseIcon=null;
    }
    private void InitializeUpdates() {
        // Under ControlLabProfile no timer is started and no check runs.
        if(ControlLabProfile.Enabled) { SetUpdateStatus(ControlLabProfile.UpdatesDisabledMessage); return; }
        // Each tick reads the setting again, so switching AutomaticUpdates takes effect without
        // restarting the timer.
        _updateTimer.Tick+=(_,_)=>{ if(_settings.AutomaticUpdates) _=CheckForUpdatesAsync(false); }; _updateTimer.Start();
        if(_settings.AutomaticUpdates) _=CheckForUpdatesAsync(false);
    }
    /// <summary>
    /// The status is also kept in a field so later views and notices can show it when the text
    /// block does not exist yet.
    /// </summary>
    private void SetUpdateStatus(string status) {
        _updateStatus=status;
        if(_updateStatusText!=null) _updateStatusText.Text=status;
    }
    private async Task CheckForUpdatesAsync(bool manual=true) {
        if(ControlLabProfile.Enabled) {
            SetUpdateStatus(ControlLabProfile.UpdatesDisabledMessage);
            if(manual) Notice(_updateStatus);
            return;
        }
        // Only one check runs at a time; a manual request during a check just repeats the current
        // status.
        if(_checkingUpdate) { if(manual) Notice(_updateStatus); return; }
        _checkingUpdate=true;
        // Each run gets a fresh token source; cancelling it sends both the check and the download
        // to the paused branch.
        _updateCancellation?.Dispose();
        _updateCancellation=new CancellationTokenSource();
        var cancellation=_updateCancellation.Token;
        var updateStep=Localization.T("检查客户端更新");
        try {
            SetUpdateStatus(Localization.T("正在检查更新…"));
            // Redirects are refused and buffered responses are capped at 64,000 bytes; the
            // 15-minute timeout bounds the whole download.
            using(var http=new HttpClient(new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromMinutes(15),MaxResponseContentBufferSize=64_000}) {
                var current=Assembly.GetExecutingAssembly().GetName().Version;
                // A build counts as preview when its informational version has a hyphen, for
                // example 1.2.0-beta.
                bool currentIsPreview=Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Contains('-')==true;
                // Only the check phase has a 20-second limit; the download below uses the run
                // token alone.
                using var checkTimeout=CancellationTokenSource.CreateLinkedTokenSource(cancellation);
                checkTimeout.CancelAfter(TimeSpan.FromSeconds(20));
                var release=await DesktopUpdate.CheckAsync(http,new Uri(ServiceEndpoints.Downloads),current,checkTimeout.Token,currentIsPreview);
                // A null release means nothing newer exists, so the status shows the current
                // version.
                if(release==null) { SetUpdateStatus(DesktopUpdate.DisplayVersion(current,currentIsPreview)+" · "+Localization.T("当前已是最新版本。")); if(manual) Notice(_updateStatus); return; }
                SetUpdateStatus(Localization.F("正在下载 {0}，你可以继续聊天和通话…",DesktopUpdate.DisplayVersion(release.Version,release.IsPreview)));
                // updateStep names the phase in error texts, so a failure after this point is
                // reported as a download or verification failure.
                updateStep=Localization.T("下载并验证更新包");
                var directory=Path.Combine(Settings.DataDirectory,"Updates");
                var installer=await DesktopUpdate.DownloadAsync(http,release,directory,cancellation);
                // These two fields are what UpdateReady_Click needs before it can install.
                _availableUpdate=release; _updateInstaller=installer;
                SetUpdateStatus(Localization.F("{0} 已下载并校验完成，重启后即可使用。",DesktopUpdate.DisplayVersion(release.Version,release.IsPreview)));
                UpdateReadyButton.Content=Localization.F("新版本 {0} · 重启并更新",DesktopUpdate.DisplayVersion(release.Version,release.IsPreview));
                UpdateReadyButton.Visibility=Visibility.Visible;
                if(manual) Notice(_updateStatus);
            }
        } catch(OperationCanceledException) when(cancellation.IsCancellationRequested) {
            SetUpdateStatus(Localization.T("更新检查或下载已暂停，可以稍后重试。"));
        } catch(OperationCanceledException) {
            SetUpdateStatus(Localization.F("「{0}」超时。请检查网络后重新检查更新。",updateStep));
            if(manual) Notice(_updateStatus);
        } catch(Exception e) {
            // Other failures become a user-facing message for the current step and are also
            // logged.
            SetUpdateStatus(UserError.ForAction(updateStep,e));
            AppLog.Write("update", e.Message);
            if(manual) Notice(_updateStatus);
        } finally { _checkingUpdate=false; }
    }
    /// <summary>
    /// Needs a downloaded update, no open navigation, and MayLeaveSettings to allow leaving
    /// settings.
    /// </summary>
    private async void UpdateReady_Click(object sender,RoutedEventArgs e) {
        await Safe(async()=>{
            if(ControlLabProfile.Enabled) { Notice(ControlLabProfile.UpdatesDisabledMessage); return; }
            if(_availableUpdate==null || _updateInstaller==null || _navigationOpen || !MayLeaveSettings())
                return;
            // Confirmation is asked only when voice is active or joining, because the restart ends
            // the call.
            if(_voice!=null || _joiningVoice) {
                var dialog=Dialogs.Create(this,Localization.T("重启并更新 Cydario？"),out var content,430);
                content.Children.Add(UiKit.Text(Localization.T("当前语音和共享会断开。更新完成后将重新打开 Cydario。"),14,"#F2F3F5"));
                Dialogs.Button(content,Localization.T("稍后更新"),()=>dialog.DialogResult=false,false);
                Dialogs.Button(content,Localization.T("结束通话并更新"),()=>dialog.DialogResult=true,true);
                if(dialog.ShowDialog()!=true) return;
            }
            // The file sits on disk between download and click, so it is checked against the
            // release again; on a mismatch the button is hidden and the exception surfaces through
            // Safe.
            if(!await DesktopUpdate.VerifyAsync(_updateInstaller,_availableUpdate)) {
                _updateInstaller=null; UpdateReadyButton.Visibility=Visibility.Collapsed;
                throw new IOException(Localization.T("更新安装包已变化，请重新检查更新。"));
            }
            // A trailing separator is trimmed from the install directory passed as /D.
            var target=AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            // The installer receives the silent flag, this process id, the restart flag and the
            // install directory.
            var process=Process.Start(new ProcessStartInfo(_updateInstaller) {
                UseShellExecute=false,
                Arguments=$"/S /UPDATEPID={Environment.ProcessId} /RESTART /D={target}"});
            if(process==null) throw new IOException(Localization.T("无法启动更新安装程序。"));
            // _exit is set before Close, and RefreshTrayStatus already returns early once it is
            // set.
            _exit=true; Close();
        },false);
    }
    private bool _videoFullscreen => _videoLevel > 0;
    private bool ShowingScreen =>
        _voice!=null && _watchUser!=0 && _watchKind=="screen";
    private bool HasWatchPresentation =>
        _voice!=null && _watchUser!=0 && LoginPanel.Visibility!=Visibility.Visible;
    /// <summary>
    /// Zoom applies only to a screen share with a frame on show and is off while remote control is
    /// active.
    /// </summary>
    private bool CanZoomVideo => ShowingScreen && VideoImage.Source!=null && _remote?.IsControlling!=true;
    private bool ToggleWatchMemberRail() {
        if(!HasWatchPresentation) return false;
        _watchMemberRailShown=!_watchMemberRailShown; ApplyMemberRail(_watchMemberRailShown); return true;
    }
    /// <summary>
    /// The settings menu is checked first if both menus are visible.
    /// </summary>
    private FrameworkElement OpenWatchMenu => VideoSettingsMenu.Visibility==Visibility.Visible ? VideoSettingsMenu
        : VideoReceiveMenu.Visibility==Visibility.Visible ? VideoReceiveMenu : null;
    private void SetWatchControlsVisible(bool visible) {
        VideoControls.Opacity=visible ? 1 : 0; VideoControls.IsHitTestVisible=visible;
    }
    /// <summary>
    /// The two-second hide timer is created once and restarted on every call, so each bit of
    /// activity extends the time the controls stay visible.
    /// </summary>
    private void ShowWatchControls() {
        if(!VideoPanel.IsVisible) return;
        SetWatchControlsVisible(true);
        if(_watchControlsTimer==null) {
            _watchControlsTimer=new DispatcherTimer{Interval=TimeSpan.FromSeconds(2)};
            _watchControlsTimer.Tick+=(_,__)=> {
                _watchControlsTimer.Stop();
                // Conditions are checked again at tick time, since a menu may have opened or the
                // controls may have been pinned meanwhile.
                if(!_pinWatchControls && OpenWatchMenu==null && !VideoPanel.IsKeyboardFocusWithin)
                    SetWatchControlsVisible(false);
            };
        }
        _watchControlsTimer.Stop();
        if(!_pinWatchControls && OpenWatchMenu==null && !VideoPanel.IsKeyboardFocusWithin)
            _watchControlsTimer.Start();
    }
    private void VideoPanel_PreviewMouseMove(object sender,MouseEventArgs e) {
        bool wasHidden=!VideoControls.IsHitTestVisible;
        ShowWatchControls();
        // While controlling remotely without remote buttons, the first move over the hidden bar
        // only reveals it and is not routed further.
        if(wasHidden && (_remote?.IsControlling==true && _remoteButtons.Count==0)
                && new Rect(VideoControls.RenderSize).Contains(e.GetPosition(VideoControls)))
            e.Handled=true;
    }
    /// <summary>
    /// This is deferred at Input priority so that IsKeyboardFocusWithin reflects the new focus when
    /// it is read.
    /// </summary>
    private void VideoPanel_KeyboardFocusChanged(object sender,KeyboardFocusChangedEventArgs e) =>
        Dispatcher.BeginInvoke(new Action(ShowWatchControls),DispatcherPriority.Input);
    private void VideoPanel_PreviewMouseDown(object sender,MouseButtonEventArgs e) {
        var menu=OpenWatchMenu;
        // Clicks inside the menu or on either menu button are left alone so those buttons can
        // toggle it themselves.
        if(menu==null || menu.IsMouseOver || VideoSettingsButton.IsMouseOver || PlayerShareStatus.IsMouseOver) return;
        CloseWatchMenu(false);
        // A click on the video that closed a menu is consumed so it doesn't also act on the video.
        if(VideoViewport.IsMouseOver && !VideoControls.IsMouseOver) e.Handled=true;
    }
    private bool CloseWatchMenu(bool restoreFocus) {
        var menu=OpenWatchMenu; if(menu==null) return false;
        menu.Visibility=Visibility.Collapsed;
        // Focus returns to the button that opens this menu.
        if(restoreFocus) (menu==VideoSettingsMenu ? (Control)VideoSettingsButton : PlayerShareStatus).Focus();
        ShowWatchControls();
        return true;
    }
    private void ToggleWatchMenu(FrameworkElement menu,Control first) {
        if(OpenWatchMenu==menu) { CloseWatchMenu(true); return; }
        // UpdateLayout realizes the newly visible menu so its first control can take focus.
        CloseWatchMenu(false); menu.Visibility=Visibility.Visible; VideoPanel.UpdateLayout(); first.Focus(); ShowWatchControls();
    }
    private void VideoSettings_Click(object sender,RoutedEventArgs e) => ToggleWatchMenu(VideoSettingsMenu,VideoPinControls);
    private void PlayerShareStatus_Click(object sender,RoutedEventArgs e) {
        // For the user's own screen or advanced share, the button opens the advanced status
        // instead of the receive menu.
        if(_watchUser==_ownId && (_watchKind==AdvancedScreenKind || ShowingScreen)) {
            CloseWatchMenu(false); AdvancedStatus_Click(sender,e);
        } else ToggleWatchMenu(VideoReceiveMenu,VideoReceiveClose);
    }
    private void VideoMenuClose_Click(object sender,RoutedEventArgs e) => CloseWatchMenu(true);
    private void VideoPinControls_Click(object sender,RoutedEventArgs e) {
        _pinWatchControls=VideoPinControls.IsChecked==true; ShowWatchControls();
    }
    private void VideoMemberVolumes_Click(object sender,RoutedEventArgs e) {
        CloseWatchMenu(true); MemberVolumes_Click(sender,e);
    }
    private bool HandleWatchEscape(KeyEventArgs e) {
        // Repeated keys are consumed but do nothing, so holding Escape never steps out several
        // levels.
        if(e.IsRepeat) return OpenWatchMenu!=null || _videoFullscreen;
        // Order matters: an open menu closes first, and only then does fullscreen step back.
        if(CloseWatchMenu(true)) return true;
        if(!_videoFullscreen) return false;
        StepBackVideoPresentation(); return true;
    }
    private void VideoMiniPreview_Click(object sender,RoutedEventArgs e) {
        // The mini preview toggles and fullscreen is always left.
        CloseWatchMenu(false); _videoPreviewMini=!_videoPreviewMini; ExitVideoFullscreen();
        UpdateVideoPresentation();
        (ReturnVoiceButton.IsVisible ? ReturnVoiceButton : VideoSettingsButton).Focus();
    }
    private void VideoReturnVoice_Click(object sender,RoutedEventArgs e) {
        if(_videoPreviewMini) { _videoPreviewMini=false; UpdateVideoPresentation();
            // If the presentation is still mini after clearing the flag, this goes to the voice
            // room.
            if(_videoPresentation=="mini") VoiceRoom_Click(sender,e); else VideoSettingsButton.Focus();
        } else VoiceRoom_Click(sender,e);
    }
    private void VideoControls_SizeChanged(object sender,SizeChangedEventArgs e) {
        // Keeps the settings menu 12px above the control bar as it resizes.
        if(VideoSettingsMenu!=null) VideoSettingsMenu.Margin=new Thickness(8,6,8,e.NewSize.Height+12);
    }
    private void RefreshVideoZoomControls() {
        if(VideoZoomControls==null || VideoScale==null || VideoPan==null) return;
        // Zoom and pan reset when the watched user or kind changes or zooming stops being allowed.
        if(_zoomWatchUser!=_watchUser || _zoomWatchKind!=_watchKind || !CanZoomVideo) {
            _zoomWatchUser=_watchUser; _zoomWatchKind=_watchKind;
            VideoScale.ScaleX=VideoScale.ScaleY=1; VideoPan.X=VideoPan.Y=0;
        }
        VideoZoomControls.Visibility=ShowingScreen ? Visibility.Visible : Visibility.Collapsed;
        VideoZoomInButton.IsEnabled=CanZoomVideo && VideoScale.ScaleX<5;
        VideoZoomOutButton.IsEnabled=CanZoomVideo && VideoScale.ScaleX>1;
    }
    private void ChangeVideoZoom(double step) {
        if(!CanZoomVideo) return;
        // Pan scales by next/old so the same image point stays under the centre: going from 2 to
        // 2.25 with pan 100 gives 112.5.
        double old=VideoScale.ScaleX, next=Math.Clamp(old+step,1,5);
        VideoScale.ScaleX=VideoScale.ScaleY=next;
        SetVideoPan(VideoPan.X*next/old,VideoPan.Y*next/old);
        RefreshVideoZoomControls();
    }
    private void SetVideoPan(double x,double y) {
        // Maximum pan is half of the overflow: an 800px viewport at 1.5 gives ±200, and at scale 1
        // pan is pinned to 0.
        double maxX=VideoViewport.ActualWidth*(VideoScale.ScaleX-1)/2,
               maxY=VideoViewport.ActualHeight*(VideoScale.ScaleY-1)/2;
        VideoPan.X=Math.Clamp(x,-maxX,maxX); VideoPan.Y=Math.Clamp(y,-maxY,maxY);
    }
    private void VideoZoomIn_Click(object sender,RoutedEventArgs e) => ChangeVideoZoom(.25);
    private void VideoZoomOut_Click(object sender,RoutedEventArgs e) => ChangeVideoZoom(-.25);
    private void VideoViewport_SizeChanged(object sender,SizeChangedEventArgs e) {
        // Resizing clamps the pan again against the new viewport size.
        if(VideoPan!=null && VideoScale!=null) SetVideoPan(VideoPan.X,VideoPan.Y);
    }
    private void VideoImage_PreviewKeyDown(object sender,KeyEventArgs e) {
        // Arrows pan only when zoomed and no modifier is held; each press moves 40px, and Left
        // raises X to bring more of the left side into view.
        if(!CanZoomVideo || VideoScale.ScaleX==1 || Keyboard.Modifiers!=ModifierKeys.None) return;
        switch(e.Key) { case Key.Left: SetVideoPan(VideoPan.X+40,VideoPan.Y); break;
            case Key.Right: SetVideoPan(VideoPan.X-40,VideoPan.Y); break;
            case Key.Up: SetVideoPan(VideoPan.X,VideoPan.Y+40); break;
            case Key.Down: SetVideoPan(VideoPan.X,VideoPan.Y-40); break;
            // Other keys are left unhandled so they keep their normal behaviour.
            default: return; }
        e.Handled=true;
    }
}
}
