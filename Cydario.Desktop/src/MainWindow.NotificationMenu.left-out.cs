// Left out of the build (see the README): copies of MainWindow members from MainWindow.NotificationMenu.cs
// that another file builds. Kept here unchanged so that no line of the first commit is lost.

namespace Cydario.Desktop;

public partial class MainWindow
{
    async void Share_Click(object sender, RoutedEventArgs e)
    {
        if (_voice is null) return;
        await Safe(async () =>
        {
            if (_voice.IsSharing) { await _voice.StopShareAsync(); return; }
            var session = _voice;
            ShowSharePicker(async choice =>
            {
                // The picker is asynchronous, so the voice room may have been left or replaced
                // while it was open; starting a share on a stale session is refused.
                if (!ReferenceEquals(_voice, session))
                    throw new InvalidOperationException(Localization.T("语音房间已改变，请重新选择共享。"));
                _settings.ShareHeight = choice.Height; _settings.ShareFps = choice.Fps;
                _settings.ShareBitrateKbps = choice.Kbps; _settings.AdaptiveShareBitrate = choice.Adaptive; _settings.Save();
                _sharedSource = choice.Source;
                await session.StartShareAsync(choice.Source);
                // If application audio fails to start, the video share just started is stopped too
                // so no half-started share remains, and the error is rethrown for Safe to report.
                try
                {
                    if (choice.Audio)
                    {
                        var app = await ProcessAudio.IdentityAsync(
                            choice.Source.IsMonitor ? Environment.ProcessId : choice.Source.ProcessId,
                            choice.Source.Name);
                        await session.StartApplicationAsync(app, choice.Source.IsMonitor);
                    }
                }
                catch { await session.StopShareAsync(); throw; }
                Notice(Localization.T("正在共享「") + choice.Source.Name + "」。");
            });
        });
    }

    async void ShareAudio_Click(object sender, RoutedEventArgs e)
    {
        if (_voice is null) return;
        await Safe(async () =>
        {
            if (_voice.IsSharingAudio)
            {
                await _voice.StopApplicationAsync();
                return;
            }
            var session = _voice;
            var panel = (Panel)OpenModal(Localization.T("一起听 · 应用声音"), 560);
            UiKit.Heading(panel, Localization.T("分享应用声音"), Localization.T("先让音乐或游戏播放声音，再选择对应应用。"));
            var applications = new ListBox { Height = 260 };
            panel.Children.Add(applications);
            UiKit.Button(panel, Localization.T("刷新应用列表"), async () =>
                applications.ItemsSource = await ProcessAudio.ListAsync());
            UiKit.Button(panel, Localization.T("开始分享声音"), async () =>
            {
                if (applications.SelectedItem is not AudioApplication app)
                    throw new InvalidOperationException(Localization.T("请先选择应用。"));
                // The room may change while the modal is open, so the captured session is checked
                // against the current one at click time.
                if (!ReferenceEquals(_voice, session))
                    throw new InvalidOperationException(Localization.T("语音房间已改变，请重新选择应用。"));
                await session.StartApplicationAsync(app);
                CloseModal();
                Notice(Localization.T("正在分享 ") + app.Name + Localization.T(" 的声音。"));
            }, true);
            applications.ItemsSource = await ProcessAudio.ListAsync();
        });
    }

    async void Watch_Click(object sender, RoutedEventArgs e)
    {
        if (_voice is null || sender is not FrameworkElement { DataContext: MemberItem m } button) return;
        // While watching, the button either stops watching (when at latest) or first brings the
        // chat back to the latest messages; a second press then stops.
        if (_watchUser > 0)
        {
            if (_atLatest)
            {
                _watchUser=0; await SyncVoiceState(); return;
            }
            await ReturnToLatestMessagesAsync(); button.Focus();return;
        }
        try
        {
            // The watched id is set before WatchAsync so frames arriving during the call pass the
            // check in PaintFrame.
            _watchUser = m.Id;await _voice.WatchAsync(m.Id,PaintFrame);await SyncVoiceState();
            if (!_atLatest) await ReturnToLatestMessagesAsync();
            button.Focus();
        }
        catch(Exception x){_watchUser=0;Notice(x.Message);await SyncVoiceState();}
    }

    void PaintFrame(VideoFrame frame)
    {if (_voice is null || _watchUser == 0) return;
        var bitmap=VideoImage.Source as WriteableBitmap;
        var pixelFormat=frame.PixelFormat switch{
            SIPSorceryMedia.Abstractions.VideoPixelFormatsEnum.Rgb=>PixelFormats.Rgb24,
            SIPSorceryMedia.Abstractions.VideoPixelFormatsEnum.Bgr=>PixelFormats.Bgr24,
            SIPSorceryMedia.Abstractions.VideoPixelFormatsEnum.Bgra=>PixelFormats.Bgra32,
            _=>throw new InvalidDataException($"Unsupported decoded pixel format: {frame.PixelFormat}")};
        // The bitmap is reused while size and format match and reallocated only when they change.
        if (bitmap is null || bitmap.PixelWidth != frame.Width || bitmap.PixelHeight != frame.Height || bitmap.Format != pixelFormat)
            bitmap = new WriteableBitmap(frame.Width, frame.Height, 96, 96, pixelFormat, null);
        bitmap.WritePixels(new Int32Rect(0, 0, frame.Width, frame.Height), frame.Pixels,
            Math.Abs(frame.Stride), 0);
        RecordPresentedFrame();
        VideoImage.Source = bitmap;
        if (_popoutImage != null) _popoutImage.Source = bitmap;
    }

    void Popout_Click(object sender, RoutedEventArgs e)
    {
        if (_popout != null) { _popout.Activate(); return; }
        // Starts on the current frame; later frames reach it through PaintFrame.
        _popoutImage = new Image { Source = VideoImage.Source, Stretch = Stretch.Uniform };
        _popout = new Window { Title = UserName(_watchUser) + Localization.T(" 的共享 · Cydario"), Width = 1000, Height = 600,
            MinWidth = 420, MinHeight = 280, Content = _popoutImage, Background = Brushes.Black,
            WindowStartupLocation = WindowStartupLocation.CenterScreen };
        // Clearing both fields lets the next click build a new window and stops PaintFrame from
        // writing to a closed one.
        _popout.Closed += (_, _) => { _popout = null; _popoutImage = null; };
        _popout.Show();
    }


    void CloseMemberCard(bool restoreFocus = false)
    {
        var anchor = _memberCardAnchor;
        if (_memberCard != null) _memberCard.IsOpen = false;
        _memberCard=null;_memberCardAnchor=null;
        if(restoreFocus&&anchor!=null&&anchor.IsVisible&&anchor.IsEnabled)anchor.Focus();
    }
    void MemberProfile_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement anchor || anchor.DataContext is not MemberItem member) return;
        e.Handled=true;
        // Clicking the same anchor while its card is open toggles the card closed.
        if ((_memberCard?.IsOpen ?? false) && ReferenceEquals(_memberCardAnchor, anchor))
        {CloseMemberCard();return;}
        CloseMemberCard();
        var u = _users.GetValueOrDefault(member.Id);
        // Without a loaded user record no card is shown.
        if (u is null) return;
        const double Avatar = 64, Ring = 4, Pad = 16;
        var panel = new StackPanel();
        // Banner height adds half the avatar so the avatar overlaps the banner's lower edge by
        // half its size: 80 + 4 + 32 = 116.
        var banner = new Grid { Height = 80 + Ring + Avatar / 2 };
        banner.ClipToBounds = true;
        var bg = new Border { Height = 80, VerticalAlignment = VerticalAlignment.Top,
            Background = UiKit.Brush(ProfileAccent(u)) };
        bg.Child = new RemoteImage { OwnerId = member.Id, ImageSlot = "banner", File = u["banner"],
            Stretch = Stretch.UniformToFill };
        banner.Children.Add(bg);
        banner.Children.Add(new Border { Height = Ring, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 80, 0, 0), Background = UiKit.Brush(ProfileAccent(u)) });
        var avatar = new Grid { Width = Avatar, Height = Avatar };
        avatar.Clip = new System.Windows.Media.EllipseGeometry(new Point(Avatar / 2, Avatar / 2), Avatar / 2, Avatar / 2);
        var fallback = UiKit.Text(member.Initial, 24, "#F2F3F5", true);
        fallback.HorizontalAlignment = HorizontalAlignment.Center; fallback.VerticalAlignment = VerticalAlignment.Center;
        avatar.Children.Add(new Border { Background = UiKit.Brush(member.Color), Child = fallback });
        avatar.Children.Add(new RemoteImage { OwnerId = member.Id, File = member.Avatar, Stretch = Stretch.UniformToFill });
        // Outer ring is the avatar plus a ring on each side, 64 + 8 = 72, with radius 36 so it is
        // a circle.
        banner.Children.Add(new Border { Width = Avatar + Ring * 2, Height = Avatar + Ring * 2, CornerRadius = new CornerRadius((Avatar + Ring * 2) / 2), Background = UiKit.Brush("#111214"), Padding = new Thickness(Ring), Child = avatar,
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(Pad, 0, 0, 0) });
        panel.Children.Add(banner);
        var body = new StackPanel { Margin = new Thickness(18, 8, 18, 18) };panel.Children.Add(body);
        body.Children.Add(UiKit.Text(member.Name, 20, "#F2F3F5", true));
        var status=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(0,5,0,12)};
        status.Children.Add(new System.Windows.Shapes.Ellipse{Width=9,Height=9,Fill=UiKit.Brush(member.StatusColor),Margin=new Thickness(0,0,7,0)});
        status.Children.Add(UiKit.Text(member.StatusText,12,"#B5BAC1"));
        body.Children.Add(status);
        body.Children.Add(UiKit.Text("Cydario ID · " + member.Id, 11, "#949BA4"));
        if (member.Roles.Length > 0) { UiKit.Label(body, Localization.T("身份组")); body.Children.Add(UiKit.Text(member.Roles, 12, "#B5BAC1")); }
        var bio = Json.Str(u["bio"], "");
        if (bio.Length > 0) { UiKit.Label(body, Localization.T("关于我")); body.Children.Add(UiKit.Text(bio, 13, "#B5BAC1")); }
        // No message button for yourself or for blocked users.
        if (member.Id != _ownId && !IsBlocked(member.Id))
            UiKit.Button(body, Localization.T("发送消息"), async () => { CloseMemberCard();await OpenDmAsync(member); }, true);
        UiKit.Button(body, Localization.T("查看完整资料"), () => { CloseMemberCard();ShowProfile(member.Id); return System.Threading.Tasks.Task.CompletedTask; });
        var card = new Border
        {Width=320,MaxHeight=Math.Max(300,ActualHeight-90),CornerRadius=new CornerRadius(9),
            BorderThickness=new Thickness(1),BorderBrush=UiKit.Brush("#42454C"),Background=UiKit.Brush("#111214"),
            Child=UiKit.Scroll(panel),Focusable=true};
        KeyboardNavigation.SetTabNavigation(card,KeyboardNavigationMode.Cycle);
        card.PreviewKeyDown+=(_,key)=>{if(key.Key==Key.Escape){key.Handled=true;CloseMemberCard(true);}};
        var popup=new Popup{PlacementTarget=anchor,Placement=PlacementMode.Left,HorizontalOffset=-10,
            AllowsTransparency=true,StaysOpen=false,Child=card};
        popup.Closed+=(_,_)=>
        {if(ReferenceEquals(_memberCard,popup)){_memberCard=null;_memberCardAnchor=null;}};
        popup.Opened+=(_,_)=>card.Focus();
        _memberCard=popup;_memberCardAnchor=anchor;popup.IsOpen=true;
    }
    void UpdateLatestIndicator()
    {
        if(_atLatest&&!_messageHistoryDetached){
            // Reaching the latest clears this channel's arrived-while-reading count.
            _arrivedWhileReading.Remove(_channelId);
            JumpLatest.Visibility=Visibility.Collapsed;
        }else
            JumpLatest.Visibility=Visibility.Visible;
        var n=_arrivedWhileReading.GetValueOrDefault(_channelId)?.Count??0;
        JumpLatest.Content=n>0
            ?Localization.F("{0} 条新消息 · 回到最新",n)
            :Localization.T("回到最新消息");
    }
    bool ShouldNotifyMessage(JsonNode data)
    {
        // Own messages and do-not-disturb status never notify.
        if(Json.Int(data["userId"],0)==_ownId||_users.GetValueOrDefault(_ownId)?["status"].Str()=="dnd")
            return false;
        if(_settings.DefaultNotificationMode==MessageNotificationMode.None)return false;
        var channelId=Json.Int(data["channelId"],0);
        var channel=_allChannels.FirstOrDefault(item=>Json.Int(item["id"],0)==channelId);
        // Direct messages and unknown channels use 0 as the ancestor key, not a community.
        var ancestor=channel!=null&&Json.Bool(channel["isDm"],false)
            ?0:channel!=null?Json.Int(channel["communityId"],0):0;
        var suppression=_settings.GroupMentionSuppressions.GetValueOrDefault(
            MessageNotifications.Key(_settings,_ownId,ancestor,false))??new GroupMentionSuppression(false,false);
        // Per-user mention sources, when present, are filtered by the group-mention suppression;
        // otherwise mentions are read from content and mentioned ids. Direct messages always count
        // as targeted.
        var sources=data["mentionSources"]?[_ownId.ToString(CultureInfo.InvariantCulture)];
        var targeted=(sources is not null
            ?MessageNotifications.AllowsMentionSource(sources.Int(),suppression)
            :MessageNotifications.HasMention(data["content"].Str(),_ownId,Json.Arr(data["mentionedUserIds"]).Select(item=>Json.Int(item,0))))
             ||(channel is not null&&Json.Bool(channel["isDm"],false));
        var reply=Json.Int(data["replyToMessageId"],0)>0&&data["replyTo"]?[ "userId"].Int()==_ownId;
        // Both the global default and the resolved server or channel mode must allow the message.
        return MessageNotifications.Includes(_settings.DefaultNotificationMode,targeted,reply)
               &&MessageNotifications.Includes(MessageNotifications.Resolve(_settings,_ownId,ancestor,channelId),targeted,reply);
    }
    ScrollViewer? MessageScrollViewer()=>VisualDescendants(MessageList)
        .OfType<ScrollViewer>().FirstOrDefault();
    internal void PreserveMediaReadingPosition(FrameworkElement media)
    {
        // Skipped while a channel switch or viewport restore is running, when already following
        // the latest messages, or for media outside the message list; only one correction is
        // queued at a time, so several media items resizing together share one pass.
        if(_mediaLayoutQueued||_switchingChannel||_restoringMessageViewport||_atLatest||
           !MessageList.IsAncestorOf(media)) return;
        // Captured before layout changes so the anchor message's position can be compared
        // afterwards.
        var viewport=CaptureMessageViewport();
        var channel=_channelId;
        var generation=_loadGeneration;
        _mediaLayoutQueued=true;
        // Runs at Loaded priority so the media's new size has gone through layout before
        // measuring.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,() =>
        {
            _mediaLayoutQueued=false;
            // Channel and load generation are compared so a correction queued for older content
            // never scrolls the list now shown.
            if(channel!=_channelId||generation!=_loadGeneration||_restoringMessageViewport||_atLatest||
               MessageScrollViewer() is not {} scroll) return;
            var item=_vm.Messages.FirstOrDefault(message=>message.Id==viewport.MessageId);
            if(item is null||MessageList.ItemContainerGenerator.ContainerFromItem(item)
                is not FrameworkElement element) return;
            // The item's current top relative to the viewport, measured once layout has settled.
            var top=element.TransformToAncestor(scroll).Transform(default).Y;
            // Distance the anchor message moved on screen once the scroll already applied is
            // netted out. Example: captured Top 120 at Offset 800; now Top 180 at Offset 800 gives
            // change 60, so the view scrolls down 60 to put the message back where it was.
            var change=top-viewport.Top+(scroll.VerticalOffset-viewport.Offset);
            // Sub-pixel drift is ignored so rounding does not cause endless tiny scrolls.
            if(Math.Abs(change)<0.5) return;
            SmoothScroll.Shift(scroll,change);
            // Offset is clamped at 0 because a negative offset is not a valid scroll position.
            scroll.ScrollToVerticalOffset(Math.Max(0,scroll.VerticalOffset+change));
        });
    }
}
