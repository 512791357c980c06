/*
 * Builds the member profile dialog, the server and channel context menus, the message list's wheel
 * and scroll handling, and new-message notifications for the main window. The profile dialog reads
 * the user record from _users, role names from the current community in the bootstrap data, and
 * per-server volumes from _settings. Its sliders write each change both to settings and to the
 * live voice session. Menus are built fresh on every open, with entries gated by Can and
 * ManageCommunity. The scroll handlers share _atLatest and the viewport-restore flags, so the list
 * follows new messages only while the reader is at the bottom.
 */
#pragma warning disable WPF0041
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Cydario.Core;
using Cydario.Core.Media;
using CoreVoice=Cydario.Core.Media.VoiceSession;
using WpfApplication=System.Windows.Application;
namespace Cydario.Desktop
{
    public partial class MainWindow:Window
    {
        private void ShowProfile(int id)
        {
            // An unknown id returns before any dialog is opened.
            if(!_users.TryGetValue(id,out var user))return;
            var modal=OpenModal(Localization.T("个人资料"),460);_openProfileUserId=id;
            modal.Children.Add(new Border{Height=125,CornerRadius=new CornerRadius(12),Background=UiKit.Brush(ProfileAccent(user)),Child=new RemoteImage{OwnerId=id,ImageSlot="banner",File=user["banner"],Height=125,Stretch=Stretch.UniformToFill}});
            modal.Children.Add(new Border{Height=4,Background=UiKit.Brush(ProfileAccent(user)),Margin=new Thickness(0,4,0,0)});
            var avatarFrame=new Grid{Height=72,Width=72,Margin=new Thickness(0,6,0,14),HorizontalAlignment=HorizontalAlignment.Left};
            // The ellipse centred at 36,36 with radius 36 clips the 72×72 frame to a circle; the
            // image is added after the coloured initial, so it draws on top of it.
            avatarFrame.Clip=new EllipseGeometry(new Point(36,36),36,36);
            var initial=UiKit.Text(MainModel.Initial(UserName(id)),28,"#F2F3F5",true);initial.HorizontalAlignment=HorizontalAlignment.Center;initial.VerticalAlignment=VerticalAlignment.Center;
            avatarFrame.Children.Add(new Border{Background=UiKit.Brush(MainModel.UserColor(id)),Child=initial});
            avatarFrame.Children.Add(new RemoteImage{OwnerId=id,File=user["avatar"],Stretch=Stretch.UniformToFill});
            modal.Children.Add(avatarFrame);
            modal.Children.Add(UiKit.Text($"Cydario ID  #{id}",12,"#949BA4",false));
            var member=_vm.Members.FirstOrDefault(m=>m.Id==id);
            // The subtitle is the own-profile text for yourself, else the member's status, else
            // the plain "member" label when the user is not in the member list.
            UiKit.Heading(modal,UserName(id),id==_ownId?Localization.T("这是你的个人资料"):member?.StatusText ?? Localization.T("成员"));AddProfileCustomStatus(modal,id);
            var currentCommunity=Json.Arr(_bootstrap?["communities"]).FirstOrDefault(c=>c!=null&&Json.Int(c["id"],0)==_communityId);
            // Role names are keyed by the user id as a string; a missing community or entry gives
            // an empty role line.
            var serverRoles=currentCommunity?["memberRoleNames"]?[id.ToString()];
            // Roles join with " · ", so ["Admin","Mod"] shows as "Admin · Mod"; non-string entries
            // become empty strings.
            modal.Children.Add(UiKit.Text(string.Join(" · ",(serverRoles==null?Array.Empty<string>():Json.Arr(serverRoles).Select(r=>Json.Str(r,""))).ToArray()),12,"#5865F2",false));
            UiKit.Label(modal,Localization.T("关于我"));modal.Children.Add(UiKit.Text(Json.Str(user["bio"],"")is{Length:>0}bio?bio:Localization.T("这个人还没有写下自我介绍。"),14,"#B5BAC1",false));
            // Your own profile stops here, so the DM, friend, volume and management controls never
            // appear for yourself.
            if(id==_ownId){UiKit.Button(modal,Localization.T("编辑个人资料"),()=>{CloseModal();ShowSettings(Localization.T("个人资料"));return Task.CompletedTask;},true);return;}
            // 已屏蔽的用户不能发送私信。
            if(!IsBlocked(id))UiKit.Button(modal,Localization.T("发送私信"),async()=>{CloseModal();await OpenDmAsync(new MemberItem(id,UserName(id),"","",false));},true);
            if(_socialAvailable)
            {
                // A user with no recorded relation maps to "", which falls through to the
                // add-friend label and the "request" action.
                var relation=_relationships.GetValueOrDefault(id,"");
                var label=relation=="friend"?Localization.T("已是好友 · 更多操作"):relation=="incoming"?Localization.T("接受好友申请"):relation=="outgoing"?Localization.T("取消好友申请"):relation=="blocked"?Localization.T("解除屏蔽"):Localization.T("添加好友");
                // The button is declared before it is assigned so the click handler can use it as
                // the menu's placement target.
                Button? relationship=null;
                relationship=UiKit.Button(modal,label,async()=>
                {
                    // For friends the click opens the relationship menu instead of sending a
                    // change.
                    if(relation=="friend")
                    {
                        var contextMenu=new ContextMenu();
                        AddRelationshipMenu(contextMenu,id);
                        contextMenu.PlacementTarget=relationship;
                        contextMenu.IsOpen=true;
                        return;
                    }
                    // The action comes from the relation captured when the dialog was built.
                    // ShowProfile runs again afterwards so the label reflects the new state; if
                    // the call throws, that refresh is skipped.
                    var action=relation=="incoming"?"accept":relation=="outgoing"?"cancel":relation=="blocked"?"unblock":"request";
                    await ChangeSocialAsync(id,action);ShowProfile(id);
                },false);
            }
            // Cydario 的本机音量滑杆：只改当前用户播放层，不改变成员频道/管理音量。
            UiKit.Label(modal,Localization.T("此成员的语音音量"));
            // Volumes are kept per server, member and stream kind, as the call's volume panel
            // reads them; a missing entry means 1.0, shown as 100%.
            var volumeServer=_settings.Server;var volumeLabel=UiKit.Text($"{_settings.GetUserVolume(volumeServer,id,"audio")*100:F0}%",12,"#F2F3F5",false);
            modal.Children.Add(volumeLabel);
            // The range 0–2 maps to 0%–200%, so a value of 1.5 shows as "150%".
            var slider=new Slider{Minimum=0,Maximum=2,Value=_settings.GetUserVolume(volumeServer,id,"audio"),Margin=new Thickness(0,10,0,16)};
            // With no voice session (_voice null) the value is only stored; otherwise it also
            // applies to the current call at once.
            slider.ValueChanged+=(_,_)=>{var v=(float)slider.Value;volumeLabel.Text=$"{v*100:F0}%";_settings.SetUserVolume(volumeServer,id,"audio",v);_voice?.SetRemoteVolume(id,"audio",v);};
            // Settings are written to disk when a thumb drag ends, not on every value change.
            slider.AddHandler(System.Windows.Controls.Primitives.Thumb.DragCompletedEvent,new System.Windows.Controls.Primitives.DragCompletedEventHandler((_,_)=>_settings.Save()));
            modal.Children.Add(slider);
            UiKit.Label(modal,Localization.T("此成员的应用声音"));
            // The same scheme applies to the member's shared application audio ("screen_audio"),
            // but without a percentage label.
            var appSlider=new Slider{Minimum=0,Maximum=2,Value=_settings.GetUserVolume(volumeServer,id,"screen_audio"),Margin=new Thickness(0,10,0,16)};
            appSlider.ValueChanged+=(_,_)=>{_settings.SetUserVolume(volumeServer,id,"screen_audio",(float)appSlider.Value);_voice?.SetRemoteVolume(id,"screen_audio",(float)appSlider.Value);};
            appSlider.AddHandler(System.Windows.Controls.Primitives.Thumb.DragCompletedEvent,new System.Windows.Controls.Primitives.DragCompletedEventHandler((_,_)=>_settings.Save()));
            modal.Children.Add(appSlider);
            if(Can("MANAGE_USERS"))UiKit.Button(modal,Localization.T("管理该成员"),()=>{CloseModal();ShowMemberManagement(id);return Task.CompletedTask;},false);
        }
        private void CommunityMenu_Click(object sender, RoutedEventArgs e)
        {
            // Any exception while building the menu becomes a notice instead of escaping the click
            // handler.
            try{var menu=new ContextMenu();JsonNode? selectedCommunity=null;
            AddMenu(menu,Localization.T("服务器首页"),RenderHome);
            AddMenu(menu,Localization.T("邀请朋友"),()=>ShowInvite(false));
            AddMenu(menu,Localization.T("服务器规则与有效权限"),async()=>await OpenServerPolicyAsync());
            // The scheduled-events item is added only when one is returned.
            if(CreateScheduledEventMenuItem() is {} events)menu.Items.Add(events);
            if(ManageCommunity||Can("MANAGE_CHANNELS"))AddMenu(menu,Localization.T("创建频道"),()=>ShowNewChannel());
            if(ManageCommunity||Can("MANAGE_CHANNELS")||Can("MANAGE_SETTINGS"))AddMenu(menu,Localization.T("服务器设置"),()=>ShowCommunitySettings());
            if(Can("MANAGE_SETTINGS"))AddMenu(menu,Localization.T("服务器巡查"),()=>InspectCommunityAsync(_communityId,null,null,null));
            AddMenu(menu,Localization.T("查找频道  Ctrl+K"),async()=>await ShowQuickSwitcherAsync());AddNotificationMenu(menu,_communityId,false);
            selectedCommunity=Json.Arr(_bootstrap?["communities"]).FirstOrDefault(c=>c!=null&&Json.Int(c["id"],0)==_communityId);
            // Leaving is offered only for communities you belong to that have no systemKey.
            if(Json.Bool(selectedCommunity?["isMember"],false)&&string.IsNullOrEmpty(Json.Str(selectedCommunity?["systemKey"],"")))
            {menu.Items.Add(new Separator());AddMenu(menu,Localization.T("退出服务器"),()=>ShowLeaveCommunity(selectedCommunity!));}
            // The community is looked up again when the item is clicked; if it is no longer
            // listed, nothing happens.
            AddMenu(menu,Localization.T("将此服务器标记为已读"),()=>{if(_vm.Communities.FirstOrDefault(c=>c.Id==_communityId) is {} community)_=Safe(()=>MarkCommunityReadAsync(community));});
            menu.PlacementTarget=sender as UIElement;menu.IsOpen=true;}
            catch(Exception ex){Notice(UserError.Format(ex));}
        }
        private void ShowLeaveCommunity(JsonNode community)
        {
            // The owner check runs before any confirmation is shown.
            if(Json.Int(community["ownerId"],0)==_ownId){Notice(Localization.T("服务器所有者不能直接退出，请先转移所有权。"));return;}
            var id=Json.Int(community["id"],0);var name=Json.Str(community["name"],"");
            // The leave call, the structure refresh and the notice run in order; a failure in the
            // mutation skips the rest.
            ConfirmAction(Localization.T("退出服务器"),string.Format(Localization.T("确定退出「{0}」？将断开该服务器内的语音、共享和远控。历史消息会保留，重新加入需要邀请或通过服务器目录。"),name),async()=>{await _server.MutateAsync("communities.leave",new{communityId=id});await RefreshStructureAsync();Notice(string.Format(Localization.T("已退出「{0}」。"),name));});
        }
        private void Channel_ContextMenu(object sender, ContextMenuEventArgs e)
        {
            // Only elements whose data context is a ChannelItem get this menu.
            if(sender is not FrameworkElement fe||fe.DataContext is not ChannelItem node)return;
            var menu=CreateChannelMenu(node,false);
            fe.ContextMenu=menu;
            menu.PlacementTarget=fe;
            // Marking the event handled stops the default context-menu handling, since the menu is
            // opened here by hand.
            e.Handled=true;
            menu.IsOpen=true;
        }
        // The channel's menu; the header's copy (header) leaves out opening the channel it shows.
        private ContextMenu CreateChannelMenu(ChannelItem node,bool header)
        {
            // When header is true, "open channel" is left out.
            var menu=new ContextMenu();if(!header)AddMenu(menu,Localization.T("打开频道"),()=>_=Safe(()=>SelectChannelAsync(node,null,true)));AddMenu(menu,Localization.T("标记为已读"),()=>_=Safe(()=>MarkChannelReadAsync(node.Id)));AddNotificationMenu(menu,node.Id,true);
            // Editing is offered only for non-DM channels and to users with community or channel
            // management rights.
            if(!node.IsDm&&(ManageCommunity||Can("MANAGE_CHANNELS")))AddMenu(menu,Localization.T("编辑频道"),()=>EditChannel(node));
            return menu;
        }

        private void Messages_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // A zero delta, or no message viewer, leaves the wheel to its default handling.
            if (e.Delta == 0 || MessageScrollViewer() is not { } viewer)
                return;
            // Clearing _restoringMessageViewport lets the scroll changes that follow reach
            // Messages_ScrollChanged, which ignores events while it is set.
            _messageViewportRestore++;
            _restoringMessageViewport = false;
            // A positive delta scrolls upward; if there is anything to scroll, following the
            // latest messages stops at once.
            if (e.Delta > 0 && viewer.ScrollableHeight > 0)
            {
                _atLatest = false;
                UpdateLatestIndicator();
            }
            SmoothScroll.Wheel(viewer, e.Delta);
            // Marked handled so the built-in scrolling does not also move the view.
            e.Handled = true;
        }

        private void Messages_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Events during a channel switch or a viewport restore are ignored, and so are events
            // from other scroll viewers.
            if (_switchingChannel || _restoringMessageViewport || e.OriginalSource is not ScrollViewer viewer || viewer != MessageScrollViewer())
                return;
            if (e.VerticalChange != 0)
                _atLatest = !SmoothScroll.MovingAwayFromEnd(viewer) && viewer.ScrollableHeight - viewer.VerticalOffset < 2;
            // When content grows without a scroll while pinned to the bottom, the view sticks to
            // the end.
            if (e.ExtentHeightChange != 0 && e.VerticalChange == 0 && _atLatest)
                viewer.ScrollToEnd();
            UpdateLatestIndicator();
            // Every handled scroll event may start loading older messages once the view nears the
            // top.
            LoadOlderMessagesNearTop(viewer);
        }
        private async void OlderButton_Click(object sender, RoutedEventArgs e) => await OpenOlderMessagePageAsync();
        private async void JumpLatest_Click(object sender, RoutedEventArgs e)
        {
            await Safe(async () =>
            {
                // If an older page is being shown, the latest messages are reloaded before
                // scrolling to the end.
                if (_messageHistoryDetached)
                    await LoadMessagesAsync();
                _atLatest = true;
                MessageScrollViewer()?.ScrollToEnd();
                UpdateLatestIndicator();
            });
        }
        private void NotifyMessage(JsonNode data)
        {
            // No notice is shown when notifications are off, when the filter rejects the message,
            // or when the window is active and already shows that channel.
            if (!_settings.Notifications || !ShouldNotifyMessage(data) || IsActive && Json.Int(data["channelId"],0)==_channelId)return;
            // 对齐 Cydario 的 settings.notificationPreview：关闭时弹窗不显示正文，避免聊天内容泄露。
            var pre=_settings.NotificationPreview?MessageItem.PlainText(Json.Str(data["content"],"")):Localization.T("你收到了一条新消息");
            // Content that becomes blank after conversion to plain text falls back to the generic
            // text.
            if(string.IsNullOrWhiteSpace(pre))pre=Localization.T("你收到了一条新消息");
            // Previews are capped at 150 characters plus an ellipsis, so a 200-character message
            // shows as 151 characters.
            if(pre.Length>150)pre=pre[..150]+"…";
            // The balloon's destination opens the message it announces.
            int channel=Json.Int(data["channelId"],0), message=Json.Int(data["id"],0);
            PlaySound(NotificationTone.MessageReceived);
            // The channel and message ids are captured so the notification's callback opens that
            // exact message.
            ShowTrayNotification(4000,"Cydario · "+UserName(Json.Int(data["userId"],0)),pre,current=>NavigateToMessageAsync(channel,message,current));
        }
    }
}
