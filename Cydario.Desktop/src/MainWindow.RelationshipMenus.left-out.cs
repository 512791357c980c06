// Left out of the build (see the README): copies of MainWindow members from MainWindow.RelationshipMenus.cs
// that another file builds. Kept here unchanged so that no line of the first commit is lost.
#nullable enable

namespace Cydario.Desktop;

public partial class MainWindow
{
    private async Task ShowFriendsAsync()
    {
        // The generation counters are bumped first, so async loads started for the previous view
        // see they are stale and drop their results.
        _socialNavigationGeneration++;
        RememberMessageViewport();
        CancelMessageViewportRestore();
        _loadGeneration++;
        RememberComposerDraft();
        _communityId = 0; _channelId = 0;
        CommunityList.SelectedItem = null;
        _settings.LastWorkspace = "home"; _settings.Save();
        if (!_replayingHistory) _channelHistory.Visit(0);
        PopulateDirectChannels();
        _vm.Messages.Clear();
        RestoreComposerDraft(new ComposerDraft());
        HomePanel.Visibility = ChannelContent.Visibility = Visibility.Collapsed;
        CloseDrawer();
        CloseModal();
        SetHomeShell(true, true);
        // Rendered once from cached data for immediate display, then again after the refresh
        // brings in server state.
        RenderFriends();
        await RefreshSocialAsync();
        RenderFriends();
    }

    private Task OpenSocialDmAsync(int id)=>OpenDmAsync(new(id,UserName(id),"",""));
    private async void SocialAction_Click(object sender,RoutedEventArgs e)
    {
        if(sender is not Button { DataContext: SocialPerson person } button) return; e.Handled=true;
        var action=button.Tag?.ToString()??"";
        if(action=="message") { await Safe(()=>OpenSocialDmAsync(person.UserId)); return; }
        if(action=="more") { ShowSocialMenu(button,person); return; }
        // A single cancel button covers both directions: an incoming request is declined and an
        // outgoing one is withdrawn.
        if(action=="cancel") action=person.Incoming?"decline":"cancel";
        if(action=="close") await Safe(async()=>{await _server!.MutateAsync("dms.close",new ChannelRequest(person.ChannelId));if(_channelId==person.ChannelId)await ShowFriendsAsync();else await RefreshSocialAsync();});
        else await Safe(()=>ChangeSocialAsync(person.UserId,action));
    }
    private async void SocialProfile_Click(object sender,RoutedEventArgs e)
    {
        if(sender is not Button { DataContext: SocialPerson person }) return;
        await Safe(()=>ToggleMemberCardAsync(new MemberItem(person.UserId,person.Name,"",person.Relation)));
    }
    private void DirectRow_ContextMenu(object sender,ContextMenuEventArgs e)
    {
        if(sender is FrameworkElement { DataContext: SocialPerson person } row) { ShowSocialMenu(row,person); e.Handled=true; }
    }

    private void PlaySound(NotificationTone tone,bool preview=false,double? volume=null)
    {
        // Previews skip QA mode and every user setting, so a sound that is switched off can still
        // be auditioned; message tones also need the separate NotificationSound switch.
        if(_exit||_qaMode&&!preview) return; if(!preview&&(!_settings.InterfaceSounds||_settings.DisabledSounds.Contains(tone.ToString())||(tone is NotificationTone.MessageReceived or NotificationTone.MessageSent && !_settings.NotificationSound))) return;
        // Throttles each tone to once per 100 ms and caps concurrent playback at four; a tone
        // dropped here is not queued, and its timestamp is left unchanged.
        long now=Environment.TickCount64; if(_lastSound.TryGetValue(tone,out var previous)&&now-previous<100||_playingSounds>=4) return;
        // The timestamp and counter are updated before the background play starts, so a burst of
        // calls in the same tick cannot all pass the checks above.
        _lastSound[tone]=now; Interlocked.Increment(ref _playingSounds); string output=_settings.OutputDevice; double level=Math.Clamp(volume??_settings.SoundEffectVolume,0,1);
        // The finally block always gives the slot back, even when playback throws, so a failing
        // device cannot use up the four slots for good.
        Task.Run(async()=>{try{await NotificationTones.PlayAsync(tone,output,level);}catch(Exception ex){AppLog.Write("sound",ex.Message);}finally{Interlocked.Decrement(ref _playingSounds);}});
    }
    private void RenderSoundSettings(Panel panel)
    {
        CheckBox enabled=UiKit.Toggle(panel,Cydario.Core.Localization.T("启用提示音（总开关）"),_settings.InterfaceSounds);
        UiKit.Label(panel,Cydario.Core.Localization.T("提示音音量（不影响语音通话音量）"));var volume=new Slider{Minimum=0,Maximum=1,Value=_settings.SoundEffectVolume,IsMoveToPointEnabled=true};panel.Children.Add(volume);
        var choices=new[]{new SoundChoice(NotificationTone.UserJoined,Cydario.Core.Localization.T("自己加入语音")),new(NotificationTone.UserLeft,Cydario.Core.Localization.T("自己离开语音")),new(NotificationTone.PeerUserJoined,Cydario.Core.Localization.T("朋友加入语音")),new(NotificationTone.PeerUserLeft,Cydario.Core.Localization.T("朋友离开语音")),new(NotificationTone.MuteOn,Cydario.Core.Localization.T("关闭麦克风")),new(NotificationTone.MuteOff,Cydario.Core.Localization.T("开启麦克风")),new(NotificationTone.DeafenOn,Cydario.Core.Localization.T("关闭耳机")),new(NotificationTone.DeafenOff,Cydario.Core.Localization.T("开启耳机")),new(NotificationTone.MessageReceived,Cydario.Core.Localization.T("收到消息")),new(NotificationTone.MessageSent,Cydario.Core.Localization.T("发送消息")),new(NotificationTone.ScreenShareOn,Cydario.Core.Localization.T("开始屏幕共享")),new(NotificationTone.ScreenShareOff,Cydario.Core.Localization.T("停止屏幕共享")),new(NotificationTone.PeerScreenShareOn,Cydario.Core.Localization.T("朋友开始共享")),new(NotificationTone.PeerScreenShareOff,Cydario.Core.Localization.T("朋友停止共享")),new(NotificationTone.CameraOn,Cydario.Core.Localization.T("开启摄像头")),new(NotificationTone.CameraOff,Cydario.Core.Localization.T("关闭摄像头")),new(NotificationTone.Reconnect,Cydario.Core.Localization.T("服务器连接中断"))};
        var selected=UiKit.Select(panel,Cydario.Core.Localization.T("试听提示音"),choices,choices[0]); UiKit.Button(panel,Cydario.Core.Localization.T("试听"),()=>{PlaySound(((SoundChoice)selected.SelectedItem).Tone,true,volume.Value);return Task.CompletedTask;},false); selected.Tag="sound-preview";
        var individual=new Dictionary<NotificationTone,CheckBox>();
        panel=AddSettingsSection(Cydario.Core.Localization.T("单独控制提示音"),Cydario.Core.Localization.T("保留需要的提醒，每种声音都可以试听或关闭。"));
        foreach(var choice in choices)
        {
            var row=new DockPanel(); var play=new Button{Content="▶",ToolTip=Cydario.Core.Localization.T("试听：")+choice.Name,Margin=new Thickness(14,0,0,0),Padding=new Thickness(10,5,10,5),VerticalAlignment=VerticalAlignment.Center}; play.Click+=(_,_)=>PlaySound(choice.Tone,true,volume.Value);DockPanel.SetDock(play,Dock.Right);row.Children.Add(play);individual[choice.Tone]=UiKit.Toggle(row,choice.Name,!_settings.DisabledSounds.Contains(choice.Tone.ToString()));panel.Children.Add(row);
        }
        UiKit.Button(panel,Cydario.Core.Localization.T("保存提示音设置"),()=>{_settings.InterfaceSounds=enabled.IsChecked==true;_settings.SoundEffectVolume=volume.Value;_settings.DisabledSounds=individual.Where(p=>p.Value.IsChecked!=true).Select(p=>p.Key.ToString()).ToHashSet();_settings.Save();return Task.CompletedTask;});
    }

    private void RememberSyncEvent(JsonNode? data)
    {
        long sequence=data==null?0:Json.Long(data["_syncSequence"],0);
        if(sequence>0) _seenSyncEvents.Add(sequence);
        // Past 4096 remembered sequence numbers the set is emptied and the cursor becomes "reset",
        // so memory stays bounded at the cost of a fresh resync rather than risking a missed or
        // duplicated event.
        if(_seenSyncEvents.Count>4096) { _seenSyncEvents.Clear(); _syncCursor="reset"; }
    }
    private void TickStateSync()
    {
        if(_server?.Connected!=true||_reconnecting||string.IsNullOrEmpty(_syncCursor)||_stateSyncRunning||DateTime.UtcNow<_nextStateSync) return;
        _=Safe(()=>SynchronizeStateAsync(_server));
    }
    private void TickStreamStatistics()
    {
        if(!ReferenceEquals(_rateSession,_voice))
        {
            // A new voice session starts every rate sampler and the presented-frame count from
            // zero, so old byte totals do not turn into a bogus rate.
            _rateSession=_voice; _sendRates=new(); _receiveRates=new(); _wasSharing=false; _rateUser=0; _paintedFrames=0;
        }
        bool sharing=_voice?.IsSharing==true;
        // Starting or stopping a share resets the send sampler, so the first rate is not taken
        // across the gap.
        if(sharing!=_wasSharing) { _sendRates=new(); _wasSharing=sharing; }
        OwnShareStatistics.Visibility=sharing?Visibility.Visible:Visibility.Collapsed;
        long now=Environment.TickCount64;
        var send=_voice?.ShareSendStatistics;
        var localCounters=_voice?.ShareVideoCounters;
        var localRates=sharing&&send is not null?_sendRates.Sample(now,send.PayloadBytes,send.SentFrames):null;
        OwnShareStatistics.Text="↑ "+FormatStreamStatistics(localCounters,localRates);
        OwnShareStatistics.ToolTip=Cydario.Core.Localization.T("实际发送：视频码率包含补发数据，不含语音；帧率为发送完成的帧数。每秒更新。")+"\n"+OwnShareStatistics.Text;
        // Switching the watched stream resets the receive sampler for the same reason.
        if(_rateUser!=_watchUser||_rateKind!=_watchKind) { _rateUser=_watchUser;_rateKind=_watchKind;_receiveRates=new(); }
        VideoStatisticsBadge.Visibility=_voice!=null&&_watchUser!=0?Visibility.Visible:Visibility.Collapsed;
        // Watching your own screen share reuses the local send counters rather than asking for
        // receive counters.
        bool localSelection=_watchUser==_ownId&&_watchKind=="screen";
        var counters=localSelection?localCounters:_voice?.GetVideoReceiveCounters(_watchUser,_watchKind);
        // Frame counts belong to whichever stream was last painted; when that differs from the
        // watched one, zero is passed in place of another stream's frames.
        long paintedFrames=_paintUser==_watchUser&&_paintKind==_watchKind?_paintedFrames:0;
        var selectedRates=localSelection?localRates:counters is null?null:_receiveRates.Sample(now,counters.PayloadBytes,paintedFrames);
        // Receive health is logged at most every 2000 ms.
        if(!localSelection&&counters is not null&&selectedRates is not null&&now-_lastReceiveDiagnostic>=2000)
        {
            _lastReceiveDiagnostic=now;
            AppLog.Write("watch-health",$"size={counters.Width}x{counters.Height}, receivedAndPresented={selectedRates}");
            // Only one detailed diagnostic write runs at a time; the flag is cleared in finally
            // even when reading the diagnostics throws.
            if(Interlocked.CompareExchange(ref _receiveDiagnosticPending,1,0)==0)
            {
                // Session and user are captured here, so the background task logs the values from
                // this tick even if the selection changes.
                var session=_voice;int remote=_watchUser;
                Task.Run(()=>{try{AppLog.Write("watch-stages",$"remote={remote}, sampledAt={now}, video={session?.VideoReceiveDiagnostics}, sharedAudio={session?.SharedAudioDiagnostics}, sync={session?.SharedSyncDiagnostics}");}catch(Exception ex){AppLog.Write("watch-stages",ex.GetType().Name);}finally{Volatile.Write(ref _receiveDiagnosticPending,0);}});
            }
        }
        VideoStatisticsText.Text=(localSelection?"↑ ":"↓ ")+FormatStreamStatistics(counters,selectedRates);
        VideoStatisticsBadge.ToolTip=localSelection?OwnShareStatistics.ToolTip:Cydario.Core.Localization.T("实际观看：视频接收码率包含补发数据，不含语音；帧率为应用实际呈现的帧数。每秒更新。")+"\n"+VideoStatisticsText.Text;
    }
    private void RecordPresentedFrame()
    {
        // When the watched stream changes, the paint count restarts at zero before this frame is
        // counted.
        if(_paintUser!=_watchUser||_paintKind!=_watchKind) { _paintUser=_watchUser;_paintKind=_watchKind;_paintedFrames=0; }
        _paintedFrames++;
    }
    private void Tactics_Click(object sender,RoutedEventArgs e) => OpenActivityLauncher();
    private async Task OpenTacticsAsync()
    {
        if(_openingTactics||_voice==null||_server==null) return;
        // An existing board is just shown again without reconnecting.
        if(_tactics!=null) { _gameVisible=false;_tacticsVisible=true;UpdateTacticsVisibility();return; }
        // This only checks for an installed WebView2 runtime; when none is found, an install
        // prompt appears and nothing else is opened.
        try{CoreWebView2Environment.GetAvailableBrowserVersionString(null,null);}catch(WebView2RuntimeNotFoundException) { var modal=OpenModal(Cydario.Core.Localization.T("安装战术板运行组件"),460);modal.Children.Add(UiKit.Text(Cydario.Core.Localization.T("战术板需要 Microsoft Edge WebView2 Runtime。请从微软官网下载并安装，然后重新打开战术板。语音和屏幕共享可继续使用。"),14,"#F2F3F5",false));UiKit.Button(modal,Cydario.Core.Localization.T("打开微软下载页面"),()=>{Process.Start(new ProcessStartInfo("https://developer.microsoft.com/microsoft-edge/webview2/"){UseShellExecute=true});return Task.CompletedTask;});UiKit.Button(modal,Cydario.Core.Localization.T("关闭"),()=>{CloseModal();return Task.CompletedTask;},false);return; }
        var connection=_server!; var voice=_voice!; int channel=voice.ChannelId;
        _openingTactics=true; TacticsBoardView? view=null;
        try
        {
            // A read with -1 confirms the server supports the board before any view is made;
            // NOT_FOUND is caught below.
            await connection.QueryAsync("tactics.read",new BoardReadRequest(channel,-1));
            if(!ReferenceEquals(_voice,voice)||!ReferenceEquals(_server,connection)) return;
            // Each board call checks again that the same voice session and connection are still
            // active, so a board left open after leaving the channel fails with FORBIDDEN.
            view=new(channel,_settings.Server+":"+_ownId,async(method,input,token)=>
                ReferenceEquals(_voice,voice)&&ReferenceEquals(_server,connection)
                ?method=="read"?await connection.QueryAsync("tactics.read",input,token):await connection.MutateAsync("tactics.write",input,token)
                :throw new RpcException(Cydario.Core.Localization.T("请先加入此语音频道。"),"FORBIDDEN"));
            _gameVisible=false;_tactics=view;_tacticsChannel=channel;_tacticsVisible=true;TacticsContent.Content=view;ExitVideoFullscreen();UpdateTacticsVisibility();
            await view.InitializeAsync();
            // Closing during initialization replaces or clears _tactics; the now-orphaned view
            // must not subscribe.
            if(!ReferenceEquals(_tactics,view)) return;
            _tacticsConnection=connection;
            int subscription=await connection.SubscribeAsync("tactics.onChange",_=>Ui(()=>{if(ReferenceEquals(_tactics,view))view.Refresh();}),new ChannelRequest(channel));
            // When the view was dropped during the subscribe await, the new subscription is
            // released straight away so it does not leak.
            if(ReferenceEquals(_tactics,view)) _tacticsSubscription=subscription; else await connection.UnsubscribeAsync(subscription);
        }
        catch(RpcException ex) when(ex.Code is "NOT_FOUND") { DisposeTactics();throw new InvalidOperationException(Cydario.Core.Localization.T("服务器尚未启用战术板，此功能暂不可用。")); }
        catch { if(ReferenceEquals(_tactics,view))DisposeTactics();throw; }
        finally { _openingTactics=false; }
    }
    private void UpdateTacticsVisibility()
    {
        // The board shows only while viewing the channel it was opened for; the stage is hidden
        // whenever the board or a game covers it.
        bool visible=_tactics!=null&&_tacticsVisible&&_channelId==_tacticsChannel;
        TacticsPanel.Visibility=visible?Visibility.Visible:Visibility.Collapsed;
        bool gameVisible=_gameVisible&&_gameView!=null&&_channelId==_gameChannel;
        GamesPanel.Visibility=gameVisible?Visibility.Visible:Visibility.Collapsed;
        Stage.Visibility=visible||gameVisible||_vm.Channels.FirstOrDefault(c=>c.Id==_channelId)?.IsVoice!=true?Visibility.Collapsed:Visibility.Visible;
        TacticsButton.IsEnabled=_voice?.ChannelId==_channelId;
    }
    private void DisposeTactics()
    {
        // The unsubscribe goes through the connection the subscription was made on, which may no
        // longer be _server, and runs fire-and-forget with errors only logged.
        if(_tacticsSubscription!=0) { var connection=_tacticsConnection;if(connection!=null)_=StopTacticsSubscriptionAsync(connection,_tacticsSubscription); }
        _tacticsSubscription=0;_tacticsConnection=null;_tactics?.Dispose();_tactics=null;_tacticsChannel=0;_tacticsVisible=false;TacticsContent.Content=null;TacticsPanel.Visibility=Visibility.Collapsed;UpdateTacticsVisibility();
    }
    private static async Task StopTacticsSubscriptionAsync(ServerConnection connection,int subscription)
    {
        try{await connection.UnsubscribeAsync(subscription);}catch(Exception ex){AppLog.Write("tactics","subscription cleanup: "+ex.Message);}
    }
}
