// Left out of the build (see the README): copies of MainWindow members from MainWindow.LightboxAndOpeners.cs
// that another file builds. Kept here unchanged so that no line of the first commit is lost.

namespace Cydario.Desktop;

public partial class MainWindow
{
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
}
