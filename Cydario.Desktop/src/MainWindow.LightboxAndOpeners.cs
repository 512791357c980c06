/*
 * Window handlers that open a direct message, a watched stream, a modal media lightbox with icon
 * buttons, or an activity, plus factories for the closures that menus and loaders call later. Many
 * methods capture their arguments now and run afterwards. Some closures recheck live window fields
 * when run, so a stale one throws or reports false. The fields _closeMedia and
 * _watchUser/_watchKind hold the open lightbox's close action and the single watched stream.
 */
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
  // A null reply from the mutation loads direct messages with a null channel id.
  await LoadDirectMessagesAsync(notice is null?null:Json.Int(notice["channelId"],0));
 }
 Func<Task> SelectChannelAction(ChannelItem channel)=>()=>SelectChannelAsync(channel,null);
 async Task OpenStreamAsync(StreamItem stream){
  // A zero user id means no stream is being watched, so the previous stream is stopped only when
  // one exists.
  if(_watchUser!=0)await _voice.StopWatchingAsync(_watchUser,_watchKind);
  _watchUser=stream.UserId;
  _watchKind=stream.Kind;
  // Clearing the frames stops the previous stream's frames from showing in the new view.
  _videoFrames.Clear();
  await _voice.WatchAsync(stream.UserId,stream.Kind);
  VideoPanel.Visibility=Visibility.Visible;
  UpdateVideoPresentation();
 }
 void OpenLightbox(UIElement content,IEnumerable<(string Kind,string Label,Action Action)> commands,Action? closed){
  MediaLightbox.Children.Clear();
  IInputElement? focus=Keyboard.FocusedElement;
  var actions=new StackPanel{VerticalAlignment=VerticalAlignment.Bottom,HorizontalAlignment=HorizontalAlignment.Center,Orientation=Orientation.Horizontal,Margin=new Thickness(24)};
  // Preserve an active text edit or voice-leave confirmation when the
  // archival viewer closes. A dangling keyboard focus otherwise prevents
  // ordinary character keystrokes from reaching the composer.
  Action? close=null;
  // The close lambda compares itself with _closeMedia, so the variable has to exist before it is
  // assigned.
  close=()=>{
   // A close from a lightbox that a newer one has replaced does nothing, and a second call returns
   // early because _closeMedia is already null.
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
  // Escape closes the lightbox only while this close button has keyboard focus.
  close_.KeyDown+=(_,k)=>{if(k.Key==Key.Escape)close();};
  MediaLightbox.Children.Add(new Border{MinWidth=360,MinHeight=260,Background=new SolidColorBrush(Color.FromArgb(235,0,0,0)),HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center,Child=new Grid{Children={new Viewbox{Stretch=Stretch.Uniform,Child=content},close_}}});
  foreach(var (kind,label,action) in commands)AddAction(kind,label,action);
  MediaLightbox.Children.Add(actions);
  MediaLightbox.Visibility=Visibility.Visible;
 }
 (Func<string,Task> Launch,Func<Task> LaunchTactics) CreateActivityLaunchers(){
  // The voice and server objects are captured when the launchers are created, so a later
  // replacement of either is detectable.
  var voice=_voice;var server=_server;
  async Task Launch(string game){
   // Launch throws if either object has been swapped since the launchers were created.
   if(!ReferenceEquals(_voice,voice)||!ReferenceEquals(_server,server))throw new InvalidOperationException(T("语音房间已改变，请重新选择活动。"));
   if(game=="tactics")await OpenTacticsAsync();
   else await OpenGameAsync(game);
  }
  return (new Func<string,Task>(Launch),()=>Launch("tactics"));
 }
 RoutedEventHandler ApplyNotificationMode(string key,bool channel,int id,MessageNotificationMode? mode)=>(_,_)=>{
  // A null mode removes the override instead of storing one.
  if(mode is {} value)_settings.NotificationOverrides[key]=value;
  else _settings.NotificationOverrides.Remove(key);
  // For a channel, choosing any mode also clears that channel's mute.
  if(channel)_settings.MutedChannels.Remove(id);
  _settings.Save();
  RefreshNavigationBadges();
 };
 RoutedEventHandler ApplyMentionSuppression(string key,MenuItem item,bool everyone)=>(_,_)=>{
  // A missing entry starts with both flags false, and the with expression changes only the flag
  // that was toggled.
  var current=_settings.GroupMentionSuppressions.GetValueOrDefault(key)??new GroupMentionSuppression(false,false);
  _settings.GroupMentionSuppressions[key]=everyone?current with{Everyone=item.IsChecked}:current with{Roles=item.IsChecked};
  _settings.Save();
 };
 static Func<JsonNode,bool> MatchesChannel(int channelId)=>item=>Json.Int(item["id"],0)==channelId;
 /// <summary>
 /// Returns true only while the channel, load generation and viewport-restore counter all match
 /// their values at creation.
 /// </summary>
 Func<bool> IsMessageViewportCurrent(int channel,int generation,int restore)
  =>()=>channel==_channelId&&generation==_loadGeneration&&restore==_messageViewportRestore;
}
