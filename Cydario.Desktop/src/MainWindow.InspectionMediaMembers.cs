/*
 * Drives the main window's administrator inspection and audit pages, the full-window media viewer,
 * the member profile popup and the resizable member rail. Entering and leaving inspection both
 * hold _inspectionGate and compare a captured surface context with the live one, so a reply that
 * arrives after the user has moved on or changed session leaves the state alone. Each page moves
 * to older records by calling the same async method again with the server's nextCursor and the
 * same ManagementApi. The media viewer and the member card each keep one open instance in fields
 * and close the old one before opening another. The member rail width is clamped between 220 and a
 * limit that depends on the window width, and it is saved to settings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Drawing.Imaging;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using DrawingRectangle = System.Drawing.Rectangle;
using DrawingPoint = System.Drawing.Point;
using DrawingSize = System.Drawing.Size;
using HtmlAgilityPack;
using Cydario.Core;
using Microsoft.Win32;
using SIPSorceryMedia.Abstractions;
using WinForms = global::System.Windows.Forms;

#pragma warning disable CA1416

namespace Cydario.Desktop;

public partial class MainWindow : Window
{
	private async Task ExitInspectionAsync()
	{
		// This is a cheap early return taken without the gate. The same check runs again inside
		// the gate, because another call may change the state while this one waits.
		if (!_inspectionActive) return;
		// These values are captured before the await so that, once the gate is held, the code can
		// tell whether a different inspection or session has taken over.
		var scope=_inspectionScope; var api=_activeInspectionApi; var session=CaptureSurfaceContext();
		await _inspectionGate.WaitAsync();
		try { if(!_inspectionActive||!ReferenceEquals(scope,_inspectionScope)||!session.SameSession(this)) return;
			// When the recorded scope belongs to this session, the exit goes through the same api
			// that started the inspection. When no scope was recorded, the exit falls back to the
			// live connection, and only if that connection is connected.
			if(scope?.SameSession(this)==true&&api!=null)await api.Mutate("communities.exitInspection",null);
			else if(scope==null&&session.Connection?.Connected==true)await session.Connection.MutateAsync("communities.exitInspection");
			// The flags are cleared only if the scope is unchanged. A newer inspection that
			// replaced _inspectionScope during the mutation keeps its own state. If the mutation
			// throws, the flags stay set and the finally block still releases the gate.
			if(session.SameSession(this)&&ReferenceEquals(scope,_inspectionScope)){_inspectionActive=false;_inspectionScope=null;_activeInspectionApi=null;}
		} finally { _inspectionGate.Release(); }
	}

	private void ShowInspectionList(ManagementApi? api=null)
	{
		api??=ManagementClient();
		var panel=BeginSettingsPage(Core.Localization.T("服务器巡查"));TrackManagementPage(panel,"MANAGE_SETTINGS");
		UiKit.Heading(panel,Core.Localization.T("服务器巡查"),Core.Localization.T("查看文字频道会进入管理员巡查模式并记录操作。加入语音前需要明确加入服务器。"));
		// Without the permission, the page shows only its heading and the text added by
		// ManagementAllowed.
		if(!ManagementAllowed(panel,"MANAGE_SETTINGS"))return;
		if(_vm.Communities.Count==0)UiKit.Label(panel,Core.Localization.T("没有可巡查的服务器。"));
		foreach(var community in _vm.Communities)
		{
			var suffix=community.IsMember?Core.Localization.T(" · 已加入"):Core.Localization.T(" · 未加入");var label=community.Name+suffix;
			// The id is copied inside each iteration, so every button opens its own community.
			// Every button reuses one api, so the whole inspection runs against a single client.
			var button=UiKit.Button(panel,label,()=>{var id=community.Id;var current=api;return InspectCommunityAsync(id,api:current);});button.Content=UiKit.Text(label,14d,"#F2F3F5",false);AutomationProperties.SetName(button,label);
		}
	}

	/// <summary>
	/// With channelId null, the page shows the community overview. A channelId selects that text
	/// channel. A cursor asks for an older page of the same view.
	/// </summary>
	private async Task InspectCommunityAsync(int communityId,int? channelId=null,JsonNode? cursor=null,ManagementApi? api=null)
	{
		// Inspection is refused while a voice session exists. The user must leave voice first.
		if(_voice!=null){Notice(Core.Localization.T("你正在语音中。请先离开语音，再进入巡查模式。"),NoticeKind.Warning);return;}
		// If settings are already open, MayLeaveSettings can veto the switch. In that case nothing
		// below runs.
		if(SettingsOverlay.Visibility==Visibility.Visible&&!MayLeaveSettings())return;if(!SettingsContextCurrent)BindCommunitySettingsContext();SettingsOverlay.Visibility=Visibility.Visible;
		SettingsHeading.Text=Core.Localization.T("服务器巡查");SettingsNavigation.Children.Clear();
		// The current delegate is checked again after every await. Once it returns false, nothing
		// more is drawn into this panel.
		api??=ManagementClient();var scope=CaptureSurfaceContext();var panel=BeginSettingsPage(Core.Localization.T("服务器巡查"));var current=TrackManagementPage(panel,"MANAGE_SETTINGS");
		UiKit.Heading(panel,Core.Localization.T("服务器巡查"));if(!ManagementAllowed(panel,"MANAGE_SETTINGS"))return;UiKit.Label(panel,Core.Localization.T("正在加载巡查内容…"));
		// The cursor is deep-cloned because a JsonNode that already has a parent, such as the
		// nextCursor taken from an earlier reply, cannot be attached to a second JsonObject.
		var request=new JsonObject{["communityId"]=communityId,["cursor"]=cursor?.DeepClone()};if(channelId.HasValue)request["channelId"]=channelId.Value;
		// This is the same gate that ExitInspectionAsync uses, so an entry and an exit never
		// overlap.
		await _inspectionGate.WaitAsync();
		try
		{
			if(!current())return;JsonNode? data;
			try{data=await api.Query("communities.inspect",request);}
			catch(Exception error){await CancelInspectionPresentation();if(current()){panel.Children.Clear();UiKit.Heading(panel,Core.Localization.T("服务器巡查"));ShowManagementReadError(panel,error);UiKit.Button(panel,Core.Localization.T("重试"),()=>InspectCommunityAsync(communityId,channelId,cursor,api));}return;}
			// Permission is checked again after the reply, because it may have been revoked while
			// the query was in flight.
			if(!current()||!CanPlatform("MANAGE_SETTINGS")){await CancelInspectionPresentation();if(current())ManagementAllowed(panel,"MANAGE_SETTINGS");return;}
			if(data?["community"] is not JsonObject){await CancelInspectionPresentation();panel.Children.Clear();ShowManagementReadError(panel,new ArgumentException(Core.Localization.T("巡查内容暂不可用，请重试。")));UiKit.Button(panel,Core.Localization.T("重试"),()=>InspectCommunityAsync(communityId,channelId,cursor,api));return;}
			// Inspection state is recorded only after a reply with a community object has arrived.
			_inspectionActive=true;_inspectionScope=scope;_activeInspectionApi=api;panel.Children.Clear();
			UiKit.Heading(panel,Core.Json.Str(data["community"]!["name"]),Core.Localization.T("管理员巡查模式 · 当前操作已记录"));
			UiKit.Button(panel,Core.Localization.T("退出巡查"),()=>ExitInspectionAsync());
			var community=_vm.Communities.FirstOrDefault(c=>c.Id==communityId);
			if(community?.IsMember==false)UiKit.Button(panel,Core.Localization.T("正式加入此服务器"),()=>JoinInspectedCommunityAsync(community.Id),true);
			panel.Children.Add(UiKit.Text(Core.Localization.T("成员：")+string.Join("、",Core.Json.Arr(data["memberIds"]).Select(m=>UserName(Core.Json.Int(m)))),12d,"#B5BAC1",false));
			// Only real text channels become buttons. Group-DM roster entries and channels whose
			// inferred kind is not Text are left out.
			var channels=Core.Json.Arr(data["channels"]).Where(c=>c!=null&&Core.Json.Bool(c["isGroupDmRoster"])==false && IsTextChannelNode(c)).ToArray();
			if(channels.Length==0)UiKit.Label(panel,Core.Localization.T("没有可查看的文字频道。"));foreach(var channel in channels){var label="# "+Core.Json.Str(channel["name"]);var button=UiKit.Button(panel,label,()=>InspectCommunityAsync(communityId,Core.Json.Int(channel["id"]),api:api));button.Content=UiKit.Text(label,14d,"#F2F3F5",false);}
			// The "no messages" note appears only for a selected channel. The community overview
			// may return no messages at all.
			var messages=Core.Json.Arr(data["messages"]).Where(m=>m!=null).ToArray();if(channelId.HasValue&&messages.Length==0)UiKit.Label(panel,Core.Localization.T("该频道暂无消息。"));
			foreach(var message in messages)
			{
				var stack=new StackPanel();stack.Children.Add(UiKit.Text(UserName(Core.Json.Int(message["userId"])),12d,"#5865F2",false));stack.Children.Add(new RichMessage{Html=Core.Json.Str(message["content"])});
				panel.Children.Add(UiKit.Card(stack));
			}
			// For example, after page 1 of channel 5, the button asks for channel 5 again with
			// page 1's nextCursor. A reply without nextCursor adds no button.
			var next=data["nextCursor"];if(next!=null)UiKit.Button(panel,Core.Localization.T("查看更早的记录"),()=>InspectCommunityAsync(communityId,channelId,next,api));
		}
		finally { _inspectionGate.Release(); }
	}

	private async Task ShowAuditAsync(JsonNode? cursor=null,ManagementApi? api=null)
	{
		api??=ManagementClient();var panel=BeginSettingsPage(Core.Localization.T("巡查与管理记录"));var current=TrackManagementPage(panel,"MANAGE_SETTINGS");
		UiKit.Heading(panel,Core.Localization.T("巡查与管理记录"),Core.Localization.T("服务器访问与管理操作的审计记录。"));if(!ManagementAllowed(panel,"MANAGE_SETTINGS"))return;
		var loading=UiKit.Text(Core.Localization.T("正在加载管理记录…"),13d,"#F2F3F5",false);panel.Children.Add(loading);
		// A reply without an entries array is thrown into the same catch, so it gets the same
		// error text and retry button as a failed request.
		JsonNode? data;try{data=await api.Query("communities.audit",new JsonObject{["cursor"]=cursor?.DeepClone()});if(!current())return;if(!ManagementAllowed(panel,"MANAGE_SETTINGS"))return;if(data?["entries"] is not JsonArray)throw new ArgumentException(Core.Localization.T("管理记录暂不可用，请重试。"));}catch(Exception error){if(current()){panel.Children.Remove(loading);ShowManagementReadError(panel,error);UiKit.Button(panel,Core.Localization.T("重试"),()=>ShowAuditAsync(cursor,api));}return;}
		panel.Children.Remove(loading);
		var entries=Core.Json.Arr(data!["entries"]).Where(entry=>entry!=null).ToArray();if(entries.Length==0)UiKit.Label(panel,Core.Localization.T("暂无巡查或管理记录。"));
		foreach(var entry in entries)
		{
			// Known action codes are mapped to localized labels. Any other code is shown exactly
			// as the server sent it.
			var action=Core.Json.Str(entry["action"])switch{"inspected_text"=>Core.Localization.T("查看文字频道"),"inspected_server"=>Core.Localization.T("巡查服务器"),"joined_as_admin"=>Core.Localization.T("管理员加入服务器"),"created"=>Core.Localization.T("创建服务器"),"updated"=>Core.Localization.T("更新服务器"),"deleted"=>Core.Localization.T("删除服务器"),_=>Core.Json.Str(entry["action"])};
			var timestamp=Core.Json.Long(entry["createdAt"]);
			// FromUnixTimeMilliseconds throws outside the DateTimeOffset range, so the range is
			// checked first. For example, a value below -62135596800000 shows the unknown-time
			// text instead of throwing.
			var time=timestamp>=DateTimeOffset.MinValue.ToUnixTimeMilliseconds()&&timestamp<=DateTimeOffset.MaxValue.ToUnixTimeMilliseconds()?DateTimeOffset.FromUnixTimeMilliseconds(timestamp).LocalDateTime.ToString("yyyy-MM-dd HH:mm",CultureInfo.CurrentCulture):Core.Localization.T("时间未知");
			panel.Children.Add(UiKit.Card(UiKit.Text(Core.Json.Str(entry["actorName"])+" · "+action+" · "+Core.Json.Str(entry["communityName"])+"\n"+time,13d,"#F2F3F5",false)));
		}
		// Refresh drops the cursor and reloads the newest page.
		UiKit.Button(panel,Core.Localization.T("刷新"),()=>ShowAuditAsync(api:api));
		var next=data["nextCursor"];if(next!=null)UiKit.Button(panel,Core.Localization.T("更早的记录"),()=>ShowAuditAsync(next,api));
	}

	/// <summary>
	/// The returned delegate closes this viewer. Calling it twice is harmless, because close
	/// returns early once _closeMedia is null.
	/// </summary>
	/// <summary>
	/// Gives focus back to the element that held it before a surface opened, while that element is
	/// still shown and enabled.
	/// </summary>
	private static void RestorePreviousFocus(IInputElement? focus)
	{
		if(focus is UIElement previous&&previous.IsVisible&&previous.IsEnabled)Keyboard.Focus(previous);
	}
	/// <summary>
	/// Runs a surface's close callback and then closed; a failure of either is only logged under
	/// the operation's name, so the surface still finishes closing.
	/// </summary>
	private static void ProtectTransientCall(Action callback,Action? closed,string operation)
	{
		try{callback();}
		catch(Exception error){AppLog.Write("transient-surface",operation+": "+error.Message);}
		try{closed?.Invoke();}
		catch(Exception error){AppLog.Write("transient-surface",operation+": "+error.Message);}
	}
	internal Action OpenMediaSurface(UIElement content,Action? closed=null,AttachmentItem? attachment=null,int? sourceChannel=null,bool showDownload=true)
	{
		// Only one viewer is open at a time. An open one is closed through its own close first,
		// which also restores its focus.
		_closeMedia?.Invoke();
		// The focused element is captured here so that close can return focus to it.
		var focus=Keyboard.FocusedElement;var actions=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right,VerticalAlignment=VerticalAlignment.Top,Margin=new Thickness(14),Background=UiKit.Brush("#CC15161C")};
		// _closeMedia is cleared before the callback runs, so a close that re-enters from inside
		// the callback returns at once. ProtectTransientCall wraps the callback together with
		// closed. After that, the content is detached, the lightbox is emptied and hidden, and
		// focus returns.
		void close(){if(_closeMedia==null)return;ProtectTransientCall(()=>{var callback=_closeMedia;_closeMedia=null;callback();},closed,"显示全屏媒体失败");((FrameworkElement)MediaLightbox.Children[0]).DataContext=null;MediaLightbox.Children.Clear();MediaLightbox.Visibility=Visibility.Collapsed;_lightboxAttachment=null;RestorePreviousFocus(focus);}
		// Adds a button to the action bar; the icon name is kept in Tag.
		Button Action(string icon,string tip,System.Action click){var button=new Button{Tag=icon,Content=tip,ToolTip=tip};button.Click+=(_,_)=>click();actions.Children.Add(button);return button;}
		if(attachment!=null&&showDownload){var download=Action("download",Core.Localization.T("下载文件"),()=>{});download.Tag=attachment;download.Click+=Download_Click;}
		// The source channel is chosen by precedence. A positive sourceChannel wins, then the
		// attachment's positive SourceChannelId, then _channelId. For example, sourceChannel 0
		// with an attachment on channel 7 gives 7.
		_closeMedia=close;_mediaSourceChannel=sourceChannel>0?sourceChannel.Value:attachment?.SourceChannelId is >0?attachment.SourceChannelId:_channelId;_lightboxAttachment=attachment;MediaLightbox.Visibility=Visibility.Visible;MediaLightbox.Children.Add(content);if(actions.Children.Count>0)MediaLightbox.Children.Add(actions);MediaLightbox.Focus();
		return close;
	}

	private void CloseMemberCard(bool restoreFocus=false)
	{
		// The anchor is read before the fields are cleared, so focus can still return to it.
		var anchor=_memberCardAnchor;if(_memberCard!=null)_memberCard.IsOpen=false;
		_memberCard=null;_memberCardAnchor=null;_memberCardUserId=0;
		// Focus goes back only to an anchor that can still take it, meaning it is visible and
		// enabled.
		if(restoreFocus&&anchor!=null&&anchor.IsVisible&&anchor.IsEnabled)anchor.Focus();
	}

	private void MemberProfile_Click(object sender,RoutedEventArgs e)
	{
		if(sender is not FrameworkElement anchor||anchor.DataContext is not MemberItem member)return;
		e.Handled=true;
		// Clicking the same anchor while its card is open acts as a toggle and closes the card.
		if(_memberCard?.IsOpen==true&&ReferenceEquals(_memberCardAnchor,anchor)){CloseMemberCard();return;}
		CloseMemberCard();
		// No card is shown for a member whose user record is not in _users.
		var user=_users.GetValueOrDefault(member.Id);if(user==null)return;
		var stack=new StackPanel();
		var banner=new Grid{Height=116,ClipToBounds=true};
		var accent=new Border{Height=80,VerticalAlignment=VerticalAlignment.Top,Background=ProfileAccentBrush(ProfileAccent(user))};
		accent.Child=new RemoteImage{OwnerId=member.Id,ImageSlot="banner",File=user["banner"],Stretch=Stretch.UniformToFill};
		banner.Children.Add(accent);banner.Children.Add(new Border{Height=4,VerticalAlignment=VerticalAlignment.Top,Margin=new Thickness(0,80,0,0),Background=ProfileAccentBrush(ProfileAccent(user))});
		// The avatar is clipped to a circle of radius 32 centred at (32,32), which fills the 64×64
		// grid.
		var avatar=new Grid{Width=64,Height=64,Clip=new EllipseGeometry(new Point(32,32),32,32)};
		// The coloured initial sits underneath the remote image, so the initial shows until the
		// image covers it.
		var initial=UiKit.Text(member.Initial,24d,"#F2F3F5",true);initial.HorizontalAlignment=HorizontalAlignment.Center;initial.VerticalAlignment=VerticalAlignment.Center;avatar.Children.Add(new Border{Background=UiKit.Brush(member.Color),Child=initial});
		avatar.Children.Add(new RemoteImage{OwnerId=member.Id,File=member.Avatar,Width=64,Stretch=Stretch.UniformToFill});
		// The 72-pixel ring with 4 pixels of padding leaves exactly 64 pixels for the avatar.
		banner.Children.Add(new Border{Width=72,Height=72,CornerRadius=new CornerRadius(36),Background=UiKit.Brush("#111214"),Padding=new Thickness(4),Child=avatar,HorizontalAlignment=HorizontalAlignment.Left,VerticalAlignment=VerticalAlignment.Bottom,Margin=new Thickness(16,0,0,0)});
		stack.Children.Add(banner);var body=new StackPanel{Margin=new Thickness(18,8,18,18)};stack.Children.Add(body);
		body.Children.Add(UiKit.Text(member.Name,20d,"#F2F3F5",true));
		var presence=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(0,5,0,12)};
		presence.Children.Add(new Ellipse{Width=9,Height=9,Fill=UiKit.Brush(member.StatusColor),Margin=new Thickness(0,0,7,0)});presence.Children.Add(UiKit.Text(member.StatusText,12d,"#B5BAC1",false));body.Children.Add(presence);
		body.Children.Add(UiKit.Text("Cydario ID · "+member.Id,11d,"#949BA4",false));
		if(member.Roles.Length>0){UiKit.Label(body,Core.Localization.T("身份组"));body.Children.Add(UiKit.Text(member.Roles,12d,"#B5BAC1",false));}
		var bio=Core.Json.Str(user["bio"]);if(bio.Length>0){UiKit.Label(body,Core.Localization.T("关于我"));body.Children.Add(UiKit.Text(bio,13d,"#B5BAC1",false));}
		// No message button is offered for your own profile or for a blocked member.
		if(member.Id!=_ownId&&!IsBlocked(member.Id))UiKit.Button(body,Core.Localization.T("发送消息"),async()=>{CloseMemberCard();await OpenDmAsync(member);},true);
		UiKit.Button(body,Core.Localization.T("查看完整资料"),()=>{CloseMemberCard();ShowProfile(member.Id);return Task.CompletedTask;});
		// The card keeps at least 300 pixels of height. For example, a window 500 pixels tall
		// gives a MaxHeight of 410, and one 350 pixels tall gives 300.
		var card=new Border{Width=320,MaxHeight=Math.Max(300,ActualHeight-90),CornerRadius=new CornerRadius(9),BorderThickness=new Thickness(1),BorderBrush=UiKit.Brush("#42454C"),Background=UiKit.Brush("#111214"),Child=UiKit.Scroll(stack),Focusable=true};
		// Tab cycles inside the card, so keyboard focus does not leave the open popup.
		KeyboardNavigation.SetTabNavigation(card,KeyboardNavigationMode.Cycle);
		card.PreviewKeyDown+=(_,key)=>{if(key.Key==Key.Escape){key.Handled=true;CloseMemberCard(true);}};
		var popup=new Popup{PlacementTarget=anchor,Placement=PlacementMode.Left,HorizontalOffset=-10,AllowsTransparency=true,StaysOpen=false,Child=card};
		// StaysOpen=false lets an outside click close the popup. The fields are cleared only if
		// they still point at this popup, so a late Closed event from an older card cannot wipe a
		// newer one.
		popup.Closed+=(_,_)=>{if(ReferenceEquals(_memberCard,popup)){_memberCard=null;_memberCardAnchor=null;_memberCardUserId=0;}};
		popup.Opened+=(_,_)=>card.Focus();
		NavigationRow.Track(MemberList,anchor,popup);
		// The fields are set before IsOpen, so any code that runs while the popup opens already
		// sees this card as current.
		_memberCard=popup;_memberCardAnchor=anchor;_memberCardUserId=member.Id;popup.IsOpen=true;
	}

	private double MemberSidebarWidth=>SidebarColumn.Width.IsAbsolute?SidebarColumn.Width.Value:_settings.SidebarWidth;
	/// <summary>
	/// Before layout, ActualWidth is 0, so the declared Width is used instead. The result is the
	/// width left after the other columns and the minimum chat width are reserved.
	/// </summary>
	private double MemberRailRoom=>(ActualWidth>0?ActualWidth:Width)-ServerRailColumn.Width.Value-MemberSidebarWidth-SidebarSeparatorColumn.Width.Value-MinimumChatWidth;
	/// <summary>
	/// Math.Clamp raises a small room up to 220. For example, a room of 180 gives 220, and a room
	/// of 400 gives 320.
	/// </summary>
	private double MemberRailMaximum=>Math.Clamp(MemberRailRoom,220,320);
	/// <summary>
	/// Windows narrower than 1200 follow the separate _narrowMembers choice, not the saved
	/// ShowMembers setting.
	/// </summary>
	/// <summary>
	/// The drawer is shown docked beside the content rather than in its floating window.
	/// </summary>
	private bool IsDrawerDockVisible=>_drawerDocked&&DrawerPanel.Visibility==Visibility.Visible;
	private bool MemberRailPreference=>!IsHome&&((ActualWidth>0?ActualWidth:Width)<1200?_narrowMembers:_settings.ShowMembers);
	/// <summary>
	/// Rebuilds the member list from the known users through MemberRowBuilder: in a community only its members,
	/// banned and deleted users left out, higher role groups first, then by name.
	/// </summary>
	private void RefreshMembers()
	{
		var members=new MemberRowBuilder{window=this};
		members.community=Core.Json.Arr(_bootstrap?["communities"]).FirstOrDefault(members.IsCurrentCommunity);
		members.memberIds=members.community?["memberIds"] is System.Text.Json.Nodes.JsonArray ids?ids.Select(id=>Core.Json.Int(id)).ToHashSet():null;
		_vm.Members.Clear();
		foreach(var member in _users.Values.Where(members.IsListed).Select(members.ToMemberItem).OrderByDescending(m=>m.GroupPosition).ThenBy(m=>m.Name,StringComparer.CurrentCultureIgnoreCase))_vm.Members.Add(member);
	}
	// Member row builder for RefreshMembers (moved from MainWindow.ServerEventClosures.cs, which stays out of the build).
	private sealed class MemberRowBuilder
	{
		public MainWindow window;
		public HashSet<int> memberIds;
		public JsonNode community;
		internal bool IsCurrentCommunity(JsonNode c)
		{
			return c != null && Json.Int(c["id"]) == window._communityId;
		}
		internal bool IsListed(JsonNode u)
		{
			// Leaves out banned users and users named exactly "Deleted User". The member-id filter
			// applies only when a set exists and a community is selected; with community 0 every
			// remaining user passes.
			return !Json.Bool(u["banned"]) && Json.Str(u["name"], "") != "Deleted User" && (this.memberIds is null || this.window._communityId == 0 || this.memberIds.Contains(Json.Int(u["id"])));
		}
		internal MemberItem ToMemberItem(JsonNode u)
		{
			var id = Json.Int(u["id"]);
			// Status is lower-cased, so "DND" and "dnd" are handled the same way.
			var status = Json.Str(u["status"]).ToLowerInvariant();
			// Idle, away and do-not-disturb users count as online, so they get online grouping and
			// role groups.
			var online = status == "online"
				|| status == "idle"
				|| status == "away"
				|| status == "dnd";
			// Finds the first voice channel whose participant object has this user's id as a key.
			// If none has it, the default pair has a null Value, so voiceState becomes null.
			var voice = window._voiceUsers.FirstOrDefault(p => p.Value.ContainsKey(id.ToString()));
			var voiceState = voice.Value?[id.ToString()];
			// Voice activity takes priority: screen sharing, then muted, then plain voice. Without
			// voice, the label comes from online or offline status.
			var activity = voiceState != null
				? (Json.Bool(voiceState["sharingScreen"]) ? Localization.T("正在共享屏幕") : Json.Bool(voiceState["micMuted"]) ? Localization.T("语音中 · 已静音") : Localization.T("语音中"))
				: online ? Localization.T("在线")
				: Localization.T("离线");
			// Outside voice, idle/away and dnd replace the plain online label with their own. For
			// example, "dnd" with no voice state gives the dnd label.
			if (voiceState == null)
			{
				activity = status switch
				{
					"idle" or "away" => Localization.T("离开"),
					"dnd" => Localization.T("请勿打扰"),
					_ => activity
				};
			}
			// Role groups are used only for online members, so offline members always fall into
			// the offline group.
			var group = online ? this.community?["memberRoleGroups"]?[id.ToString()] : null;
			var roleNames = this.community?["memberRoleNames"]?[id.ToString()];
			var roles = RoleDisplay.Labels(roleNames is null ? Array.Empty<string>()
				: Json.Arr(roleNames).Select(n => Json.Str(n, "")), null);
			// Each status has its own color: offline, idle/away, dnd, and the remaining online
			// statuses.
			return new MemberItem(id, Json.Str(u["name"], ""), activity,
					!online ? "#80848E"
					: status is "idle" or "away" ? "#E2B45E"
					: status == "dnd" ? "#DA373C"
					: "#23A55A",
					online)
			{
				Avatar = u["avatar"],
				Roles = roles,
				Activity = voiceState != null ? activity : "",
				CustomStatus = this.window.UserCustomStatus(id),
				NameColor = this.window.CommunityRoleColor(id, this.window._communityId),
				DisplayGroup = group == null ? new MemberDisplayGroup(online ? 0 : -1, online ? Localization.T("在线") : Localization.T("离线")) : new MemberDisplayGroup(Json.Int(group["id"]), Json.Str(group["name"], "")),
				GroupPosition = group != null ? Json.Int(group["position"]) : (online ? 0 : -1)
			};
		}
	}
	private void ApplyMemberRail(bool visible)
	{
		// A watch presentation overrides the requested visibility with its own flag.
		if(HasWatchPresentation)visible=_watchMemberRailShown&&!IsHome;
		visible&=!IsDrawerDockVisible&&(ChannelActivityPanel.Visibility!=Visibility.Visible||!ChannelContent.IsVisible);
		// The rail and its resize handle are hidden whenever less than 220 pixels of room remain.
		visible&=MemberRailRoom>=220;MembersPanel.Visibility=MemberResizeHandle.Visibility=visible?Visibility.Visible:Visibility.Collapsed;
		MembersColumn.MinWidth=visible?220:0;MembersColumn.MaxWidth=visible?MemberRailMaximum:double.PositiveInfinity;
		// A stored width that is not finite falls back to 240. The width is then clamped, so 500
		// becomes the current maximum.
		MembersColumn.Width=new GridLength(visible?Math.Clamp(double.IsFinite(_settings.MemberListWidth)?_settings.MemberListWidth:240,220,MemberRailMaximum):0);
	}
	/// <summary>
	/// The width the user dragged to is clamped and saved. The rail is then applied again so that
	/// MinWidth and MaxWidth follow the new maximum.
	/// </summary>
	private void MemberRailResized(object sender,DragCompletedEventArgs e){_settings.MemberListWidth=Math.Clamp(MembersColumn.ActualWidth,220,MemberRailMaximum);_settings.Save();ApplyMemberRail(MembersPanel.IsVisible);}
	private void MemberRail_KeyDown(object sender,KeyEventArgs e)
	{
		// Home sets the minimum width and End sets the maximum. Left adds 10 and Right removes 10,
		// each within the limits. For example, 250 becomes 260 with Left.
		if(e.Key is Key.Left or Key.Right or Key.Home or Key.End){_settings.MemberListWidth=e.Key switch{Key.Home=>220,Key.End=>MemberRailMaximum,Key.Left=>Math.Min(MemberRailMaximum,MembersColumn.ActualWidth+10),_=>Math.Max(220,MembersColumn.ActualWidth-10)};e.Handled=true;ApplyMemberRail(true);_settings.Save();}
	}
}
