using Cydario.Core;
using Cydario.Core.Media;
using Microsoft.Win32;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using ComboBox = System.Windows.Controls.ComboBox;
using Control = System.Windows.Controls.Control;
using DataFormats = System.Windows.DataFormats;
using DragDrop = System.Windows.DragDrop;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;

namespace Cydario.Desktop;

public partial class MainWindow : Window
{
  private async Task<string> UploadAsync(string path,IProgress<double>? progress=null)
  {
    using var stream=File.OpenRead(path);
    return await _server!.UploadAsync(stream,Path.GetFileName(path),progress:progress);
  }
  private async Task LoadDirectMessagesAsync(int? destination)
  {
    if(_server is null)return;
    // Each call takes a new generation number; if another social navigation starts during the
    // refresh below, this older call stops without touching the selection.
    int intent=++_socialNavigationGeneration;
    RememberComposerDraft();
    await RefreshSocialAsync();
    if(intent!=_socialNavigationGeneration)return;
    _communityId=0;
    CommunityList.SelectedItem=null;
    PopulateDirectChannels();
    // With no destination, the current channel is kept if it is a direct message, otherwise the
    // first conversation is used; an explicit destination that is not in the list falls through to
    // the friends view.
    var channel=destination is null?_vm.Channels.FirstOrDefault(c=>c.Id==_channelId)??_vm.Channels.FirstOrDefault():_vm.Channels.FirstOrDefault(c=>c.Id==destination);
    if(channel is null){await ShowFriendsAsync();return;}
    SetHomeShell(true);
    await SelectChannelAsync(channel);
    RefreshSocialRows();
  }
  private async Task OpenDmAsync(MemberItem member)
  {
    if(_server is null||member.Id==_ownId)return;
    await Safe(async()=>{
      var result=await FriendAsync("createDm",member.Id);
      await LoadDirectMessagesAsync(Json.Int(result["channelId"]));
    },false);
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
}
