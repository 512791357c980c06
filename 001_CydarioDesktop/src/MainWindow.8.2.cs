using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Cydario.Core;
using Cydario.Core.Media;
using static Cydario.Core.Localization;
namespace Cydario.Desktop;
public partial class MainWindow:Window{
 async Task OpenDirectMessageAsync(MemberItem member){
  var notice=await _server.MutateAsync("dms.open",new{accountId=member.Id});
  await LoadDirectMessagesAsync(notice is null?null:Json.Int(notice["channelId"],0));
 }
 Func<Task> SelectChannelAction(ChannelItem channel)=>()=>SelectChannelAsync(channel,null);
 async Task JoinVoiceAsync(ChannelItem channel,bool recovering=false){
  // forceTokyo is true on a fresh join or a channel switch, and false when rejoining the channel
  // already active, as during recovery.
  bool forceTokyo=channel.Id!=_activeVoiceChannel?.Id;
  Func<Task> recoverFresh=()=>RecoverVoiceAsync(channel,true);
  Func<Task> leave=()=>LeaveVoiceAsync(false);
  Func<Task> recoverMedia=()=>RecoverVoiceAsync(channel,false);
  Action<string> notify=text=>Ui(()=>Notice(text));
  Action<float> level=value=>_microphoneLevel=value;
  Func<StreamItem,bool> ownScreen=s=>s.UserId==_ownId&&s.Kind=="screen";
  Action<int,string,bool> streamStateChanged=(id,kind,active)=>Ui(()=>{
   if(kind is not("screen" or "video"))return;
   var existing=_vm.Streams.FirstOrDefault(s=>s.UserId==id&&s.Kind==kind);
   if(existing!=null)_vm.Streams.Remove(existing);
   // An active stream replaces any existing entry for the same user and kind, so the list holds at
   // most one of each.
   if(active){_vm.Streams.Add(new StreamItem(id,kind,(kind=="screen"?"▣ ":"● ")+UserName(id)+(kind=="screen"?T(" 的屏幕"):T(" 的摄像头"))));return;}
   // An inactive stream that is being watched also tears down the video panel and any popout.
   if(_watchUser==id&&_watchKind==kind){
    _watchUser=0;
    _videoFrames.Clear();
    UpdateVideoPresentation();
    VideoPanel.Visibility=Visibility.Collapsed;
    VideoImage.Source=null;
    _popout?.Close();
   }
  });
  var session=new VoiceSession(_server,$"{Splitter.VoiceHostPath}/Media",channel.Id,channel.Name,forceTokyo,_ownId,_server.AccessToken,_server.MachineToken);
  bool sharingAnnounced=false;
  Func<Task> previewOwnScreen=async()=>{
   if(_watchUser!=0)await session.StopWatchingAsync(_watchUser,_watchKind);
   _watchUser=_ownId;_watchKind="screen";
   _videoFrames.Clear();
   await session.SetLocalPreviewAsync(true);
   VideoPanel.Visibility=Visibility.Visible;
   UpdateVideoPresentation();
  };
  session.StatusChanged+=text=>Ui(()=>{if(_voice==session)_vm.VoiceStatus=text;});
  // Every session handler checks _voice==session, so events from a session that has been replaced
  // or disposed never touch the current call.
  session.RecoveryRequested+=()=>Ui(()=>{if(_voice==session)Safe(recoverFresh,false);});
  session.Removed+=()=>Ui(()=>{
   if(_voice==session){_desiredVoiceChannel=null;Safe(leave,false);}
  });
  session.MediaRecoveryRequested+=()=>Ui(()=>{if(_voice==session)Safe(recoverMedia,false);});
  session.SharingChanged+=sharing=>Ui(()=>{
   if(_voice!=session)return;
   UpdateSharingButtons();
   var own=_vm.Streams.FirstOrDefault(ownScreen);
   if(sharing&&own==null){
    _vm.Streams.Add(new StreamItem(_ownId,"screen",T("你的屏幕")));
    Safe(previewOwnScreen,false);
   }
   if(!sharing&&own!=null){
    _vm.Streams.Remove(own);
    if(_watchUser==_ownId){
     _watchUser=0;
     _videoFrames.Clear();
     VideoPanel.Visibility=Visibility.Collapsed;
     VideoImage.Source=null;
     _popout?.Close();
    }
   }
   // sharingAnnounced makes the tone play only when sharing actually flips, not on every repeated
   // SharingChanged event.
   if(sharingAnnounced!=sharing)PlaySound(sharing?NotificationTone.ScreenShareStarted:NotificationTone.ScreenShareStopped);
   sharingAnnounced=sharing;
  });
  session.SharingStateChanged+=_=>Ui(()=>{
   if(_voice==session){UpdateSharingButtons();RefreshVoiceLabels();}
  });
  // A disconnect raised while JoinAsync is still running is ignored here; a failed join is cleaned
  // up by the catch block below instead.
  session.Disconnected+=()=>Ui(()=>{if(_voice==session&&!_joiningVoice)Safe(leave,false);});
  session.VideoFrameReceived+=(id,kind,frame)=>{
   // Generation is read before the session and watch checks so a Clear() that runs between this
   // read and Submit can be recognised by the frame store through the stale generation.
   long generation=_videoFrames.Generation;
   if(_voice!=session||id!=_watchUser||kind!=_watchKind)return;
   _videoFrames.Submit(frame,generation);
  };
  session.StreamStateChanged+=streamStateChanged;
  session.Notice+=notify;
  session.MicrophoneLevelChanged+=level;
  // The session becomes current before JoinAsync so its events raised during the join pass the
  // _voice==session checks.
  _voice=session;_activeVoiceChannel=channel;
  _joiningVoice=true;
  try{
   await session.JoinAsync();
   if(!recovering)PlaySound(NotificationTone.JoinVoice);
  }catch{
   // Only clear _voice if no newer join has already replaced it, then dispose this session and
   // rethrow to the caller.
   if(_voice==session)_voice=null;
   await session.DisposeAsync();
   throw;
  }finally{_joiningVoice=false;}
 }
 async Task OpenStreamAsync(StreamItem stream){
  if(_watchUser!=0)await _voice.StopWatchingAsync(_watchUser,_watchKind);
  _watchUser=stream.UserId;
  _watchKind=stream.Kind;
  _videoFrames.Clear();
  await _voice.WatchAsync(stream.UserId,stream.Kind);
  VideoPanel.Visibility=Visibility.Visible;
  UpdateVideoPresentation();
 }
 void OpenLightbox(UIElement content,IEnumerable<(string Kind,string Label,Action Action)> commands,Action? closed){
  MediaLightbox.Children.Clear();
  // Focus is captured before any children are cleared or added so it can be handed back to the
  // same element when the viewer closes.
  IInputElement? focus=Keyboard.FocusedElement;
  var actions=new StackPanel{VerticalAlignment=VerticalAlignment.Bottom,HorizontalAlignment=HorizontalAlignment.Center,Orientation=Orientation.Horizontal,Margin=new Thickness(24)};
  // Preserve an active text edit or voice-leave confirmation when the
  // archival viewer closes. A dangling keyboard focus otherwise prevents
  // ordinary character keystrokes from reaching the composer.
  Action? close=null;
  close=()=>{
   // Only the closer that is still installed may act; a later OpenLightbox replaces _closeMedia,
   // so an earlier Escape or click becomes a no-op instead of clearing the newer viewer.
   if(_closeMedia!=close)return;
   _closeMedia=null;
   closed?.Invoke();
   MediaLightbox.Children.Clear();
   MediaLightbox.Visibility=Visibility.Collapsed;
   if(focus is not null)Keyboard.Focus(focus);
  };
  _closeMedia=close;
  Button AddAction(string kind,string label,Action action){var b=new Button{Content=new VoiceIcon{Kind=kind,Width=20,Height=20},Padding=new Thickness(10),Background=Brushes.Transparent,Foreground=Brushes.White,ToolTip=label};AutomationProperties.SetName(b,label);b.Click+=(_,_)=>action();actions.Children.Add(b);return b;}
  var close_=new Button{FontSize=24,Content="✕",Foreground=Brushes.White,Background=Brushes.Transparent,Padding=new Thickness(12),HorizontalAlignment=HorizontalAlignment.Right,VerticalAlignment=VerticalAlignment.Top};
  close_.Click+=(_,_)=>close();
  close_.KeyDown+=(_,k)=>{if(k.Key==Key.Escape)close();};
  MediaLightbox.Children.Add(new Border{MinWidth=360,MinHeight=260,Background=new SolidColorBrush(Color.FromArgb(235,0,0,0)),HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center,Child=new Grid{Children={new Viewbox{Stretch=Stretch.Uniform,Child=content},close_}}});
  foreach(var (kind,label,action) in commands)AddAction(kind,label,action);
  MediaLightbox.Children.Add(actions);
  MediaLightbox.Visibility=Visibility.Visible;
 }
 (Func<string,Task> Launch,Func<Task> LaunchTactics) CreateActivityLaunchers(){
  // The launchers capture the current voice session and server; Launch refuses to run once either
  // has been replaced, so a stale menu cannot start an activity in another room.
  var voice=_voice;var server=_server;
  async Task Launch(string game){
   if(!ReferenceEquals(_voice,voice)||!ReferenceEquals(_server,server))throw new InvalidOperationException(T("语音房间已改变，请重新选择活动。"));
   if(game=="tactics")await OpenTacticsAsync();
   else await OpenGameAsync(game);
  }
  return (new Func<string,Task>(Launch),()=>Launch("tactics"));
 }
 RoutedEventHandler ApplyNotificationMode(string key,bool channel,int id,MessageNotificationMode? mode)=>(_,_)=>{
  // A null mode removes the override so the default applies; choosing any mode for a channel also
  // unmutes it.
  if(mode is {} value)_settings.NotificationOverrides[key]=value;
  else _settings.NotificationOverrides.Remove(key);
  if(channel)_settings.MutedChannels.Remove(id);
  _settings.Save();
  RefreshNavigationBadges();
 };
 RoutedEventHandler ApplyMentionSuppression(string key,MenuItem item,bool everyone)=>(_,_)=>{
  // A missing entry starts with both suppressions off, and only the flag selected by everyone is
  // changed.
  var current=_settings.GroupMentionSuppressions.GetValueOrDefault(key)??new GroupMentionSuppression(false,false);
  _settings.GroupMentionSuppressions[key]=everyone?current with{Everyone=item.IsChecked}:current with{Roles=item.IsChecked};
  _settings.Save();
 };
 static Func<JsonNode,bool> MatchesChannel(int channelId)=>item=>Json.Int(item["id"],0)==channelId;
 Func<bool> IsMessageViewportCurrent(int channel,int generation,int restore)
  =>()=>channel==_channelId&&generation==_loadGeneration&&restore==_messageViewportRestore;
}
