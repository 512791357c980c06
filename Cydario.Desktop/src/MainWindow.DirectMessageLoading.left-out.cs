// Left out of the build (see the README): copies of MainWindow members from MainWindow.DirectMessageLoading.cs
// that another file builds. Kept here unchanged so that no line of the first commit is lost.

namespace Cydario.Desktop;

public partial class MainWindow
{
  private async Task SendMessageAsync()
  {
    // Voice channels have no composer, so no send is attempted there.
    if (_vm.Channels.FirstOrDefault(c => c.Id == _channelId)?.IsVoice == true)
      return;
    if(_sending || _server?.Connected != true || _channelId == 0 || (string.IsNullOrWhiteSpace(Composer.Text) && _attachmentPaths.Count == 0))
      return;
    // The composer state is refreshed as well as the notice shown, so a permission lost after the
    // composer was enabled also disables it.
    if(!ChannelAllows(_channelId,"SEND_MESSAGES")||!CanPlatform("SEND_MESSAGES")){RefreshComposerAccess();Notice(Localization.T("你没有在此频道发送消息的权限。"));return;}
    var forum=_vm.Channels.FirstOrDefault(c=>c.Id==_channelId)?.IsForum==true;
    var forumTitle=ForumTitleInput.Text.Trim();
    if(forum&&string.IsNullOrWhiteSpace(forumTitle)){Notice(Localization.T("请填写帖子标题。"));ForumTitleInput.Focus();return;}
    _sending=true;
    SendButton.IsEnabled=false;
    var channel=_channelId;
    var sent=CaptureComposerDraft();
    var connection=_server;
    var html=ComposeHtml(sent.Text,sent.Mentions);
    // The draft is stored before the await so that switching channels mid-send cannot lose it.
    StoreComposerDraft(channel,sent);
    await Safe(async()=>{
      try
      {
        var uploads=new List<string>();
        foreach(var path in sent.Attachments)
        {
          // The login can change while uploads are awaited; checking identity before each upload
          // stops files from going to a different server session than the one captured at the
          // start.
          if(!ReferenceEquals(_server,connection))
            throw new OperationCanceledException(Localization.T("登录状态已改变，已停止发送。"));
          uploads.Add(await UploadMessageAttachmentAsync(path,channel));
        }
        var fields=new JsonObject{["channelId"]=channel,["content"]=html,["files"]=Json.Node(uploads)};
        if(forum)
        {
          fields["forumTitle"]=forumTitle;
          fields["forumTags"]=new JsonArray((_forumSelectedTags.GetValueOrDefault(channel)??new()).Select(t=>JsonValue.Create(t)!).ToArray());
        }
        if(!forum&&sent.ReplyId is not null)
          fields["replyToMessageId"]=sent.ReplyId.Value;
        // The attempt id is taken from the channel and the final fields, so forum title, tags and
        // reply must already be set here. Complete is called only after the send returns, which
        // leaves a failed send's id in place for a later attempt.
        var sendId=_sendAttempts.Identify(channel,fields);
        fields["clientMessageId"]=sendId;
        await connection.MutateAsync("messages.send",fields);
        _sendAttempts.Complete(channel,sendId);
        // Once the server has changed, the sent draft must not be cleared against the new
        // session's state, so the local cleanup below is skipped.
        if(!ReferenceEquals(_server,connection))
          return;
        // The title is cleared only if it still equals the one that was sent; a title typed during
        // the upload is kept.
        if(forum&&_forumTitles.GetValueOrDefault(channel)==forumTitle)
        {
          _forumTitles.Remove(channel);
          if(channel==_channelId) ForumTitleInput.Clear();
        }
        PlaySound(NotificationTone.Send);
        foreach(var path in sent.Attachments)
          _attachmentUploads.Remove((channel,path));
        // Text typed while the send was in flight is kept: CompleteSend takes the sent draft away
        // from whatever the composer holds now, not from the snapshot.
        var visible=channel==_channelId?CaptureComposerDraft():GetComposerDraft(channel);
        var remaining=visible.CompleteSend(sent);
        StoreComposerDraft(channel,remaining);
        if(channel==_channelId)
        {
          RestoreComposerDraft(remaining);
          Composer.Focus();
        }
      }
      finally
      {
        // This runs even when the send throws, so the composer never stays locked with _sending
        // left true.
        _sending=false;
        RefreshComposerAccess();
      }
    },false);
  }
  private async void Composer_TextChanged(object sender,TextChangedEventArgs e)
  {
    TrackComposerMentions();
    // During a channel switch the text box is refilled from another draft; saving or sending
    // typing here would attach that text to the wrong channel.
    if(_switchingChannel)
      return;
    RememberComposerDraft();
    // Typing signals are sent at most once every 3 seconds per window, and never for an empty
    // composer.
    if(_server?.Connected!=true || _channelId==0 || Composer.Text.Length==0 || DateTime.UtcNow-_lastTypingSent < TimeSpan.FromSeconds(3))
      return;
    _lastTypingSent=DateTime.UtcNow;
    // A failed typing signal is only logged, because this async void handler has no caller to
    // report to.
    try{await _server.MutateAsync("messages.signalTyping",new{channelId=_channelId});}catch(Exception x){AppLog.Write("typing",x.Message);}
  }
  private void CancelComposerContext()
  {
    _replyId=null;ComposerContext.Visibility=Visibility.Collapsed;ComposerContextBar.Visibility=Visibility.Collapsed;RememberComposerDraft();
  }
  private void Message_ContextMenu(object sender,ContextMenuEventArgs e)
  {
    if(sender is not FrameworkElement frame||frame.DataContext is not MessageItem message)return;
    e.Handled=true;ShowMessageMenu(frame,message);
  }
  private static void AddMenu(ContextMenu menu,string label,Action action)
  {var item=new MenuItem{Header=label};item.Click+=(_,_)=>action();menu.Items.Add(item);}
  private void Attach_Click(object sender,RoutedEventArgs e)
  {
    var dialog=new OpenFileDialog{Title=Localization.T("选择发送的附件"),Multiselect=true};
    if(dialog.ShowDialog(this)==true)AddAttachments(dialog.FileNames);
  }
  private async void Download_Click(object sender,RoutedEventArgs e)
  {
    if(sender is not Button{Tag:string id}||_server?.Httpbase is null)return;
    var save=new Microsoft.Win32.SaveFileDialog{Title=Localization.T("保存附件"),FileName=id};
    if(save.ShowDialog(this)!=true)return;
    await Safe(()=>_server.DownloadAsync($"media/download/{Uri.EscapeDataString(id)}",save.FileName),false);
  }
  private static string? ExtractInvite(string text)
  {
    if(string.IsNullOrWhiteSpace(text))return null;
    if(!Uri.TryCreate(text.Trim(),UriKind.Absolute,out var uri))return text.Trim();
    // For an invite link the "invite=" query value wins; otherwise the last path segment is taken.
    // Text that is not an absolute URI is returned as a bare code.
    var code=uri.Query.TrimStart('?').Split('&').FirstOrDefault(p=>p.StartsWith("invite="));
    // code[7..] strips the seven characters of "invite=".
    return code is null?uri.Segments.Last().Trim('/'):Uri.UnescapeDataString(code[7..]);
  }
  private void NewCommunity_Click(object sender,RoutedEventArgs e)=>ShowNewCommunity();
  private void DiscoverCommunity_Click(object sender,RoutedEventArgs e)=>ShowCommunityDirectory("");
  private void NewChannel_Click(object sender,RoutedEventArgs e)=>ShowNewChannel();
  private void Invite_Click(object sender,RoutedEventArgs e)=>ShowInvite(false);
  private void Search_Click(object sender,RoutedEventArgs e)=>ShowSearch();
  private async Task NavigateToMessageAsync(int channelId,int? messageId)
  {
    // Only non-DM channels are matched here; any other id is treated as a direct message and
    // loaded that way.
    var raw=_allChannels.FirstOrDefault(c=>Json.Int(c["id"])==channelId&&!Json.Bool(c["isDm"]));
    if(raw is not null)
    {
      var community=_vm.Communities.FirstOrDefault(c=>c.Id==Json.Int(raw["communityId"])&&c.IsMember)??throw new IOException(Localization.T("你目前没有这个频道的访问权限。"));
      CommunityList.SelectedItem=community;
    }
    else
      await LoadDirectMessagesAsync(channelId);
    var channel=_vm.Channels.FirstOrDefault(c=>c.Id==channelId)??throw new IOException(Localization.T("这个频道已不存在或无法访问。"));
    // The flag suppresses the selection-changed handler so that SelectChannelAsync below is the
    // only path that loads the channel and target message.
    _loadingChannels=true;
    try{ChannelList.SelectedItem=channel;}finally{_loadingChannels=false;}
    await SelectChannelAsync(channel,messageId);
  }

  private async void DirectMessages_Click(object sender,RoutedEventArgs e)=>await Safe(()=>ShowFriendsAsync(),false);
  private Task LoadDirectMessagesAsync()=>LoadDirectMessagesAsync(default);
  private void PopulateDirectChannels()
  {
    _loadingChannels=true;
    try
    {
      _vm.Channels.Clear();
      foreach(var c in _conversations)
      {
        // A null conversation entry gets channel id 0 instead of throwing.
        var id=c is null?0:Json.Int(c["channelId"]);
        _vm.Channels.Add(new ChannelItem{Id=id,Name=ConversationName(c),IsDm=true,CategoryName=Localization.T("私信"),Unread=_unread.GetValueOrDefault(id)>0?_unread[id].ToString():""});
      }
    }finally{_loadingChannels=false;}
  }
  private void Member_ContextMenu(object sender,ContextMenuEventArgs e)
  {
    if(sender is not FrameworkElement{DataContext:MemberItem member})return;
    var menu=new ContextMenu();
    AddMenu(menu,Localization.T("查看资料和音量"),()=>ShowProfile(member.Id));
    AddMenu(menu,Localization.T("发送私信"),async()=>await OpenDmAsync(member));
    AddRelationshipMenu(menu,member.Id);
    if(Can("MANAGE_USERS"))AddMenu(menu,Localization.T("管理成员"),()=>ShowMemberManagement(member.Id));
    if(sender is FrameworkElement owner){menu.PlacementTarget=owner;owner.ContextMenu=menu;}
    e.Handled=true;menu.IsOpen=true;
  }
  private void Settings_Click(object sender,RoutedEventArgs e)=>ShowSettings("个人资料");
  private async void JoinVoice_Click(object sender,RoutedEventArgs e)
  {
    if(ChannelList.SelectedItem is ChannelItem{IsVoice:true} channel)await JoinVoiceAsync(channel);
  }
  private async void ChannelHeader_MouseDown(object sender,MouseButtonEventArgs e)
  {
    if(!_vm.CanJoin||IsQuickControl(e.OriginalSource))return;
    var channel=ChannelList.SelectedItem as ChannelItem;
    if(channel?.IsVoice!=true)return;
    if(e.ClickCount>1&&!_videoFullscreen)
    {
      e.Handled=true;
      await JoinVoiceAsync(channel,true);
      return;
    }
    if(_voice is not null)PrepareWindowDrag();
  }
  private async void ChannelHeader_MouseUp(object sender,MouseButtonEventArgs e)
  {
    var pressedQuickControl=_windowPress is ChannelHeader or null&&IsQuickControl(e.OriginalSource);
    if(pressedQuickControl)
    {
      ResetWindowPress();
      return;
    }
    bool openStage=ReleaseWindowPress(e);
    if(!_vm.CanJoin||IsQuickControl(e.OriginalSource)||ChannelList.SelectedItem is not ChannelItem{IsVoice:true})
      return;
    if(openStage&&_voice is not null)
      await Safe(()=>OpenVideoPresentationAsync(null,false),false);
  }
  private void VoiceParticipant_Click(object sender,RoutedEventArgs e)
  {
    e.Handled=true;
    if((sender as FrameworkElement)?.DataContext is VoiceParticipantItem member)ShowProfile(member.Id);
  }
  private async void LeaveVoice_Click(object sender,RoutedEventArgs e)
  {
    await Safe(()=>LeaveVoiceAsync(),false);
  }
  private async Task LeaveVoiceAsync(bool preserveIntent=false)
  {
    // A plain leave clears the desired channel so that recovery will not rejoin it; passing
    // preserveIntent keeps it.
    if(!preserveIntent)_desiredVoiceChannel=null;
    await _voiceLifecycle.WaitAsync();
    try{await LeaveVoiceCoreAsync();}finally{_voiceLifecycle.Release();}
  }
  private async Task LeaveVoiceCoreAsync()
  {
    try{StopMicrophoneCheck();}catch(Exception x){AppLog.Write("voice-leave","microphone monitor: "+x);}
    DetachRemoteControl();DisposeGames();
    DisposeTactics();
    // _voice is cleared before the await, so handlers that fire during disposal already see no
    // session.
    var voice=_voice;
    _voice=null;
    // The leave tone plays only if the join tone played, and not during a reconnect.
    var playLeft=_voiceJoinedSound;
    _voiceJoinedSound=false;
    try{if(voice is not null)await voice.DisposeAsync();}
    catch(Exception x){AppLog.Write("voice-leave","cleanup: "+x);}
    if(playLeft&&!_reconnecting)
      PlaySound(NotificationTone.VoiceLeave);
    VoiceStatusPanel.Visibility=Visibility.Collapsed;
    VideoPanel.Visibility=Visibility.Collapsed;
    _vm.Streams.Clear();
    VideoImage.Source=null;
    _popout?.Close();
    _watchUser=0;
    _videoFrames.Clear();
    _vm.VoiceStatus=Localization.T("未连接语音");
    _vm.StageSubtitle=Localization.T("加入语音，和朋友一起玩。");
    JoinVoiceButton.Visibility=ChannelList.SelectedItem is ChannelItem{IsVoice:true} ? Visibility.Visible : Visibility.Collapsed;
    UpdateSharingButtons();
    ShareButton.IsEnabled=false;AudioShareButton.IsEnabled=false;SidebarCameraButton.IsEnabled=false;
    _microphoneLevel=0f;
    UpdateMuteButtons();
  }
  private async void Mute_Click(object sender,RoutedEventArgs e)
  {
    await ToggleMuteAsync();
  }
  private async Task ToggleMuteAsync()
  {
    StopMicrophoneCheck();
    // Unmuting while deafened is not possible through this toggle: the result is muted = false
    // only when neither flag was set, and unmuting also undeafens.
    _muted=!_muted && !_deafened;
    if(!_muted)_deafened=false;
    // The update starts before the tone plays, so the sound does not delay the network call.
    var task=ApplyMuteAsync();
    PlaySound(_muted || _deafened ? NotificationTone.Mute : NotificationTone.Unmute);
    await task;
  }
  private async void Deafen_Click(object sender,RoutedEventArgs e)
  {
    await ToggleDeafenAsync();
  }
  private async Task ToggleDeafenAsync()
  {
    StopMicrophoneCheck();
    _deafened=!_deafened;
    var task=ApplyMuteAsync();
    PlaySound(_deafened ? NotificationTone.Deafen : NotificationTone.Undeafen);
    await task;
  }
  private async Task ApplyMuteAsync()
  {
    var voice=_voice;var update=voice?.SetMuteAsync(_muted,_deafened);
    // The level meter is zeroed at once so it does not show stale input while muted.
    if(_muted||_deafened)_microphoneLevel=0;
    UpdateMuteButtons();
    if(update is not null) await Safe(async()=>await update,false);
  }
  private void UpdateMuteButtons()
  {
    bool mutedState=_muted || _deafened;
    MuteIcon.IsOff=mutedState;DeafenIcon.IsOff=_deafened;
    MuteButton.Foreground=(Brush)FindResource(mutedState ? "DangerBrush" : "MutedBrush");
    DeafenButton.Foreground=_deafened ? MuteButton.Foreground : (Brush)FindResource("MutedBrush");
    MuteButton.Background=mutedState ? (Brush)FindResource("DangerSurfaceBrush") : Brushes.Transparent;
    DeafenButton.Background=_deafened ? (Brush)FindResource("DangerSurfaceBrush") : Brushes.Transparent;
    var muteLabel=mutedState ? Localization.T("开启麦克风") : Localization.T("关闭麦克风");
    var deafenLabel=_deafened ? Localization.T("开启耳机") : Localization.T("关闭耳机");
    MuteButton.ToolTip=(mutedState ? Localization.T("麦克风已关闭 · ") : Localization.T("麦克风已开启 · "))+muteLabel+"（Ctrl+Shift+M）";
    DeafenButton.ToolTip=(_deafened ? Localization.T("耳机已关闭 · ") : Localization.T("耳机已开启 · "))+deafenLabel+"（Ctrl+Shift+D）";
    System.Windows.Automation.AutomationProperties.SetName(MuteButton,muteLabel);
    System.Windows.Automation.AutomationProperties.SetName(DeafenButton,deafenLabel);
    RefreshVoiceLabels();RenderVoiceCards();
  }
  private async void Shortcut_KeyDown(object sender,KeyEventArgs e)
  {
    // While media is open, only Escape is handled here and every other shortcut is blocked.
    if(_closeMedia is not null)
    {
      if(e.Key==Key.Escape){_closeMedia?.Invoke();e.Handled=true;}
      return;
    }
    if(_remote?.IsControlling==true&&RemoteInputFocused)return;
    if(e.Key==Key.Escape)
    {
      if(_voiceDetailsPopup?.IsOpen==true)
      {
        _voiceDetailsPopup.IsOpen=false;
        e.Handled=true;
        return;
      }
    }
    if(_navigationOpen)return;
    // Alt combinations and IME input report their real key in SystemKey and ImeProcessedKey, so
    // those are used for matching.
    var key=e.Key==Key.System ? e.SystemKey : e.Key==Key.ImeProcessed ? e.ImeProcessedKey : e.Key;
    if(key==Key.Escape&&_videoFullscreen&&_modalHost is null)
    {
      StepBackVideoPresentation();
      e.Handled=true;
      return;
    }
    // Escape closes the innermost surface first: popups, fullscreen video, open dropdowns, modals,
    // emoji, message edit, then settings, the drawer and the composer context.
    if(key==Key.Escape)
    {
      var openCombo=VisualDescendants(this).OfType<ComboBox>().FirstOrDefault(c=>c.IsDropDownOpen);
      if(openCombo is not null)
      {
        openCombo.IsDropDownOpen=false;
        e.Handled=true;
        return;
      }
    }
    if(_modalHost is not null)
    {
      if(key==Key.Escape)
      {
        CloseModal();
        e.Handled=true;
      }
      return;
    }
    if(key==Key.Escape&&_emojiPopup?.IsOpen==true)
    {
      _emojiPopup.IsOpen=false;
      Composer.Focus();
      e.Handled=true;
      return;
    }
    if(key==Key.Escape&&e.OriginalSource is TextBox{DataContext:MessageItem editing}&&editing.Editing)
    {
      CancelMessageEdit(editing);
      e.Handled=true;
      return;
    }
    if(key==Key.Escape)
    {
      if(SettingsOverlay.Visibility==Visibility.Visible)
        CloseSettings_Click(this,new RoutedEventArgs());
      else if(DrawerPanel.Visibility==Visibility.Visible)
        CloseDrawer();
      else
        CancelComposerContext();
      e.Handled=true;
      return;
    }
    if(Workspace.Visibility!=Visibility.Visible||SettingsOverlay.IsVisible||_navigationOpen||DrawerPanel.Visibility==Visibility.Visible) return;
    if(await HandleNavigationKeys(key,Keyboard.Modifiers,e))
    {
      e.Handled=true;
      return;
    }
    if(Keyboard.Modifiers==ModifierKeys.Control&&key==Key.K)
    {
      await ShowQuickSwitcherAsync();
      e.Handled=true;
      return;
    }
    if(Keyboard.Modifiers==ModifierKeys.Control&&key==Key.F)
    {
      if(IsFriends)_friendSearch.Focus();
      else ShowSearch();
      e.Handled=true;
      return;
    }
    if(key==Key.F6&&DrawerPanel.Visibility!=Visibility.Visible)
    {
      FocusNextSection(Keyboard.Modifiers==ModifierKeys.Shift);
      e.Handled=true;
      return;
    }
    if(Keyboard.Modifiers==ModifierKeys.Control&&key==Key.OemComma)
    {
      ShowSettings("个人资料");
      e.Handled=true;
      return;
    }
    // The mute and deafen shortcuts are ignored while _windowSource is set.
    if(_windowSource is not null)return;
    if(Keyboard.Modifiers!=(ModifierKeys.Control|ModifierKeys.Shift))return;
    if(key==Key.M)
    {
      e.Handled=true;
      await ToggleMuteAsync();
    }
    if(key==Key.D)
    {
      e.Handled=true;
      await ToggleDeafenAsync();
    }
  }
  private async Task JoinVoiceAsync(ChannelItem channel,bool forceTokyo=false,bool recovering=false)
  {
    // Rejoining the channel already joined is ignored unless this is a forced or recovery join.
    if(_server?.Connected!=true||_exit||_joiningVoice||(!recovering&&!forceTokyo&&_voice?.ChannelId==channel.Id))return;
    // Recovery attempts keep the user's chosen channel; only an explicit join replaces it.
    if(!recovering)
      _desiredVoiceChannel=channel;
    _joiningVoice=true;
    await Safe(async()=>{
    // The lifecycle semaphore serialises join and leave, so two sessions never coexist.
    await _voiceLifecycle.WaitAsync();
    try
    {
    await LeaveVoiceCoreAsync();
    var session=new VoiceSession(_server,_ownId,_media,this);
    try
    {
      var joinedChannel=channel.Id;
      await session.JoinAsync(channel.Id,forceTokyo);
      // A recovery join that finishes after the login, the chosen channel or the viewed channel
      // has changed is dropped instead of taking over.
      if(recovering&&(!ReferenceEquals(_server,session.Connection)||
          _desiredVoiceChannel is null||
          !ReferenceEquals(_desiredVoiceChannel,channel)||
          _channelId!=joinedChannel))
      {
        await session.DisposeAsync();
        return;
      }
      // The session is published before the preferences call, so a failure there still leaves
      // _voice set while the catch disposes the session.
      _voice=session;
      await session.MutateAsync("voice.setPreferences",JsonNode.Parse(JsonSerializer.Serialize(_voicePreferences.Options))!,true);
      RefreshVoiceSelf();
      StartVoiceHistoryCleanup();
      _voice.StateChanged+=()=>Dispatcher.Invoke(ApplyVoiceState);
      _voice.Closed+=reason=>Dispatcher.Invoke(()=>{if(ReferenceEquals(_voice,_currentGame?.Host))CloseGame();if(!_exit&&!_reconnecting)_=TryRecoverVoiceAsync(reason,"closed");});
      _voice.Ended+=summary=>Dispatcher.Invoke(()=>{
        if(_closeActivity?.Target.TryGetTarget(out var modal)==true)
        {
          _closeActivity=null;
          CloseModal(modal);
        }
      });
      // The media engine is warmed only once per window, in the background, so the join is not
      // delayed.
      if (!_mediaEngineWarmed)
      {
        _mediaEngineWarmed=true;
        _ = Task.Run(()=>_media.EnsureVoiceModeAsync(VoiceAudioMode.WindowsAlternate));
      }
      await ApplyMuteAsync();
      VoiceStatusPanel.Visibility=Visibility.Visible;
      _vm.VoiceName=channel.Name.ToUpperInvariant();
      _vm.VoiceRegion=_voice.IsRelay?Localization.T("中继"):"";
      // The semaphore is released early so that the microphone check and the UI updates below do
      // not hold up a leave. The finally block releases it only if it is still held, which
      // prevents a double release.
      _voiceLifecycle.Release();
      _ = StartMicrophoneCheckAsync();
      if(!_reconnecting)
        PlaySound(NotificationTone.VoiceJoin);
      _voiceJoinedSound=true;
      ApplyVoiceState();
      MarkVoiceReconnectSucceeded();
    }
    catch(VoiceConnectException ex)
    {
      _media.StopAudioLab(true);
      await session.DisposeAsync();
      // If the server changed during the join, the failure belongs to an old session and nothing
      // is reported.
      if(!ReferenceEquals(_server,session.Connection))
        return;
      if(_reconnecting)
      {
        ScheduleVoiceRecoveryProbe();
        Notice(Localization.T("语音连接失败，继续尝试恢复。")+" "+ex.Message);
      }
      else if(ex.Retry is { } retry)
      {
        var direction=retry.OfferFallback&&retry.Destination!="tokyo"?Localization.T("是否改由东京中继重试？"):Localization.T("是否立即重试？");
        MessageBoxResult answer=MessageBoxResult.None;
        answer=ModernDialog.Show(this,retry.Server,retry.Direct,retry.Relay,$"{retry.Reason}\n\n{direction}",
            destination:channel.Name,primaryButtonText:retry.OfferFallback&&retry.Destination!="tokyo"
            ? Localization.T("改由东京尝试") : Localization.T("再次尝试"),
            cancelButtonText:Localization.T("取消"),
            icon:ModernDialog.DialogIcon.Network);
        if((retry.OfferFallback&&retry.Destination!="tokyo")
          ? answer==MessageBoxResult.OK
          : answer==MessageBoxResult.OK)
        {
          var next=channel;
          // The retry waits 500 ms on a worker, then rejoins on the UI thread as a recovery join,
          // so the user's chosen channel is left unchanged.
          _=Task.Run(async()=>{try{await Task.Delay(500);await Dispatcher.InvokeAsync(async()=>await JoinVoiceAsync(next,!retry.OfferFallback||retry.Destination=="tokyo",true));}catch(Exception x){AppLog.Write("voice-retry",x.Message);}});
        }
        else
          Notice(Localization.T("已取消加入语音。"));
      }
      else
        Notice(Localization.T("加入语音失败，请稍后再试。")+" "+ex.Message);
      return;
    }
    catch(Exception ex)
    {
      _media.StopAudioLab(true);
      await session.DisposeAsync();
      if(!ReferenceEquals(_server,session.Connection))
        return;
      if(_reconnecting)
      {
        ScheduleVoiceRecoveryProbe();
        Notice(Localization.T("加入语音失败，继续尝试恢复。")+" "+ex.Message);
      }
      else
      {
        Notice(Localization.T("加入语音失败，请稍后再试。")+" "+ex.Message);
      }
      return;
    }
    }
    finally
    {
      _joiningVoice=false;
      if(_voiceLifecycle.CurrentCount==0)
        _voiceLifecycle.Release();
    }
    },false);
  }
  private async Task<string> UploadAsync(string path,IProgress<double>? progress=null)
  {
    using var stream=File.OpenRead(path);
    return await _server!.UploadAsync(stream,Path.GetFileName(path),progress:progress);
  }
}
