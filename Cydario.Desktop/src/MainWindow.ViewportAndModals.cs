using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;
using Cydario.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using SWControls = System.Windows.Controls;
using WpfPath = System.IO.Path;

namespace Cydario.Desktop;

public partial class MainWindow : Window
{

    int BeginMessageViewportRestore()
    {
        SmoothScroll.Cancel(MessageScrollViewer());
        _restoringMessageViewport=true;
        return ++_messageViewportRestore;
    }

    void CancelMessageViewportRestore()
    {
        SmoothScroll.Cancel(MessageScrollViewer());
        _messageViewportRestore++;
        _restoringMessageViewport=false;
    }

    async Task RestoreMessageViewportAsync(MessageViewport viewport,int channel,int generation,int restore)
    {
        bool Current()=>channel==_channelId&&generation==_loadGeneration&&restore==_messageViewportRestore;
        try{
            // A page swap and a complete reload may be followed by more layout.
            // Pin three templates-and-layout turns without displaying a stale
            // bottom position first.
            for(var pass=0;pass<3;pass++)
                await Dispatcher.InvokeAsync(()=>{
                    var scroll=MessageScrollViewer();
                    if(scroll==null||!Current())return;
                    if(viewport.AtLatest){
                        scroll.UpdateLayout();
                        scroll.ScrollToEnd();
                        return;
                    }
                    var container=viewport.MessageId is int id
                        ? _vm.Messages.FirstOrDefault(m=>m.Id==id) is MessageItem item
                            ? MessageList.ItemContainerGenerator.ContainerFromItem(item)
                                as FrameworkElement
                            : null
                        : null;
                    if(container==null){scroll.ScrollToVerticalOffset(viewport.Offset);return;}
                    container.BringIntoView();
                    var delta=container.TransformToAncestor(scroll).Transform(new Point()).Y
                        -viewport.Top;
                    scroll.ScrollToVerticalOffset(
                        Math.Max(0,Math.Min(scroll.ScrollableHeight,scroll.VerticalOffset+delta)));
                },DispatcherPriority.Loaded);
            await Dispatcher.InvokeAsync(()=>{},DispatcherPriority.ContextIdle).Task;
            if(Current()){
                _atLatest=viewport.AtLatest;
                UpdateLatestIndicator();
            }
        } finally {
            if(restore==_messageViewportRestore)_restoringMessageViewport=false;
        }
    }

    void ApplyMessageItems(IReadOnlyList<MessageItem> rows)=>ApplyMessageItems(_vm.Messages,rows);

    void ApplyMessageItems(ObservableCollection<MessageItem> target,IReadOnlyList<MessageItem> rows)
    {
        var ids=rows.Select(m=>m.Id).ToHashSet();
        for(var i=target.Count-1;i>=0;i--)
        {
            // The page query wins over any event that arrived while it was in
            // flight; a deleted or inaccessible message cannot be revived here.
            if(!ids.Contains(target[i].Id))target.RemoveAt(i);
        }
        for(var i=0;i<rows.Count;i++)
        {
            var current=target.FirstOrDefault(m=>m.Id==rows[i].Id);
            if(current==null){target.Insert(i,rows[i]);continue;}
            var at=target.IndexOf(current);
            if(at!=i)target.Move(at,i);
            // DeepEquals compares document-tree values, not serializer
            // formatting. Reassigning an unchanged node would announce an item
            // change and make ListBox rebuild its realized container.
            if(!JsonNode.DeepEquals(current.Data,rows[i].Data))target[i]=rows[i];
        }
        RefreshMessageGroups();
    }


    void ConfigureMessageRetention()
    {
        var account=ServiceEndpoints.AccountOrigin(_settings.Server)+":"+_ownId;
        if(_messageAccount!=account)
        {
            _sendAttempts.Clear();_messageViewports.Clear();_arrivedWhileReading.Clear();
            CancelMessageViewportRestore();
            if(_messageAccount.Length>0)
            {
                // These are not merely caches: edit state and the current page
                // contain another account's private content.
                _messageEdits.Clear();
                _channelHistory.Clear();
                _vm.Messages.Clear();_threadMessages.Clear();_channelId=0;_threadId=0;
            }
        }
        _messageAccount=account;
        _messagePages.SetAccount(ServiceEndpoints.AccountOrigin(_settings.Server),_ownId);
        _sendAttempts.SetAccount(ServiceEndpoints.AccountOrigin(_settings.Server),_ownId);
        _messagePages.Clear();
        _messageChanges.Clear();
        _seenSyncEvents.Clear();_syncCursor=null;
        _loadGeneration++;
    }

    void ForgetMessageRetention()
    {
        _messagePages.Clear();
        _messageChanges.Clear();
        _sendAttempts.Clear();
        _messageViewports.Clear();
        _arrivedWhileReading.Clear();
        CancelMessageViewportRestore();
        _messageAccount="";
    }

    bool RestoreMessagePage(int channelId)
    {
        var page=_messagePages.Get(channelId);
        if(page==null)return false;
        _vm.Messages.Clear();
        foreach(var message in Json.Arr(page["messages"]).Where(m=>m!=null)
            .OrderBy(m=>Json.Long(m!["createdAt"],0)).ThenBy(m=>Json.Int(m!["id"],0))
            .Select(m=>m!))_vm.Messages.Add(MakeMessage(message));
        _olderCursor=page["nextCursor"]?.DeepClone();
        _messageHistoryDetached=Json.Bool(page["hasNewer"],false);
        OlderButton.Visibility=_olderCursor==null?Visibility.Collapsed:Visibility.Visible;
        UpdateEmpty();
        return true;
    }

    void UpdateTranslationLabel()
    {
        _vm.TranslationButtonLabel=_settings.GetTranslationTarget()=="en"
            ? Localization.T("翻译成英文")
            : Localization.T("翻译成中文");
    }

    void SetTranslationTarget(string target)
    {
        if(target!="zh-Hans"&&target!="en")throw new ArgumentException(nameof(target));
        _settings.TranslationLanguage=target;_settings.Save();UpdateTranslationLabel();
    }

    async Task ChooseTranslationAsync(MessageItem message,string target,Func<bool>? current=null)
    {
        if(message.Translating||current?.Invoke()==false)return;
        SetTranslationTarget(target);
        await TranslateMessageAsync(message);
    }

    void TranslationLanguage_Click(object sender,RoutedEventArgs e)
    {
        if(sender is not FrameworkElement source||MessageFrom(sender) is not {Translating:false} message)return;
        var menu=new ContextMenu{PlacementTarget=source};
        AddMenu(menu,Localization.T("翻译成中文"),async()=>await ChooseTranslationAsync(message,"zh-Hans"));
        AddMenu(menu,Localization.T("翻译成英文"),async()=>await ChooseTranslationAsync(message,"en"));
        menu.IsOpen=true;
    }

    async void TranslateMessage_Click(object sender,RoutedEventArgs e)
    {
        if(MessageFrom(sender) is {} message) await TranslateMessageAsync(message);
    }

    void HideTranslation_Click(object sender,RoutedEventArgs e)
    {
        if(MessageFrom(sender) is {} message) message.TranslationVisible=false;
    }

    StackPanel OpenModal(string title,double width=460,bool preserveDrawer=false)
    {
        if(_modalBusy)throw new InvalidOperationException(Localization.T("操作正在进行，请稍候。"));
        CloseMemberCard(false);
        CloseModal();
        if(!preserveDrawer)CloseDrawer();
        _modalPreferredWidth=width;_modalMediaRatio=0;
        _modalPreviousFocus=Keyboard.FocusedElement;
        var body=new StackPanel{Margin=new Thickness(24,12,24,24)};
        var layout=new ModalLayout();
        _modalLayout=layout;
        var header=new DockPanel{Margin=new Thickness(24,18,16,6)};
        var close=new Button{Content="×",Padding=new Thickness(8,0,8,0),FontSize=24,
            Style=(Style)FindResource("QuietButton"),
            ToolTip=Localization.T("关闭（Esc）")};
        close.Click+=(_,_)=>CloseModal();DockPanel.SetDock(close,Dock.Right);header.Children.Add(close);
        header.Children.Add(UiKit.Text(title,20,"#F2F3F5"));DockPanel.SetDock(header,Dock.Top);
        layout.Children.Add(header);layout.Children.Add(UiKit.Scroll(body));
        var card=new Border{Background=UiKit.Brush("#111214"),BorderBrush=UiKit.Brush("#42454C"),
            BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(16),Child=layout,
            HorizontalAlignment=HorizontalAlignment.Center,
            VerticalAlignment=VerticalAlignment.Center,Focusable=true};
        KeyboardNavigation.SetTabNavigation(card,KeyboardNavigationMode.Cycle);
        var host=new Border{Background=UiKit.Brush("#B3000000"),Child=card};
        host.SizeChanged+=(_,_)=>FitMediaModal(_modalMediaRatio);
        KeyboardNavigation.SetControlTabNavigation(card,KeyboardNavigationMode.Cycle);
        AutomationProperties.SetName(card,title);
        // Outside the card is a modal scrim, not a second click target.
        host.MouseLeftButtonDown+=(_,e)=>e.Handled=true;
        host.Loaded+=(_,_)=>(body.Children.OfType<Control>().FirstOrDefault() ?? close).Focus();
        Grid.SetRow(host,1);Panel.SetZIndex(host,110);
        _modalHost=host;_modalOpenVersion++;Workspace.IsHitTestVisible=false;
        ((Grid)Workspace.Parent).Children.Add(host);
        return body;
    }


    void FitMediaModal(double ratio)
    {
        _modalMediaRatio=ratio;
        if(_modalHost?.Child is not Border card || ratio<=0) return;
        var availableHeight=Math.Max(120,ActualHeight-250);
        _modalPreferredWidth=Math.Max(260,Math.Min(900, ratio*availableHeight)+50);
        card.Width=Math.Min(_modalPreferredWidth,Math.Max(200,_modalHost.ActualWidth-32));
    }

    void SetModalFooter(UIElement footer)
    {
        if(_modalLayout is null)return;
        if(_modalFooter!=null)_modalLayout.Children.Remove(_modalFooter);
        _modalFooter=footer;
        DockPanel.SetDock(footer,Dock.Bottom);
        _modalLayout.Children.Insert(1,footer);
    }

    void CloseModal()
    {
        _closeMedia?.Invoke();
        if(_modalBusy||_modalHost is null)return;
        ((Grid)Workspace.Parent).Children.Remove(_modalHost);
        _modalHost=null;_modalLayout=null;_modalFooter=null;_openProfileUserId=0;Workspace.IsHitTestVisible=true;
        if(_modalPreviousFocus is UIElement previous&&previous.IsVisible&&previous.IsEnabled)
            Keyboard.Focus(previous);
        _modalPreviousFocus=null;
        _modalUserDismissHandler=null;
        var closed=_modalClosed;_modalClosed=null;closed?.Invoke();
    }

    // Escape on a modal: the modal's own dismiss handler decides when it has one.
    void RequestModalDismiss()
    {
        if(_modalUserDismissHandler is {} dismiss)dismiss();else CloseModal();
    }

    void ConfirmAction(string title,string description,Func<Task> action)
    {
        var body=OpenModal(title);
        body.Children.Add(UiKit.Text(description,14,"#B5BAC1",false));
        var footer=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right,
            Margin=new Thickness(0,20,0,0)};
        body.Children.Add(footer);
        var cancel=UiKit.Button(footer,Localization.T("取消"),()=>{CloseModal();return Task.CompletedTask;},false);
        cancel.Margin=new Thickness(0,0,10,0);
        var danger=UiKit.Button(footer,Localization.T("确认"),async()=>{
            _modalBusy=true;cancel.IsEnabled=false;
            try{await action();_modalBusy=false;CloseModal();}
            catch(Exception error){UiKit.ShowError(body,error);}
            finally{_modalBusy=false;cancel.IsEnabled=true;}
        },false);danger.Margin=new Thickness(0);danger.Background=UiKit.Brush("#DA373C");
        danger.Foreground=Brushes.White;
    }

    async Task NavigateEntryAsync(NavigationEntry entry)
    {
        if(_server==null||_navigating)return;
        _navigating=true;
        try{
            // Confirm both target readability and the attention source at the
            // moment of activation. Bootstrap is older than this check and
            // cannot prove a separately gated DM is still accessible.
            var sync=await _server.QueryAsync("communities.sync")
                ?? throw new IOException(Localization.T("无法验证频道权限。"));
            var dms=entry.Kind=="dm" ? await _server.QueryAsync("dms.get") : null;
            if(!NavigationCatalog.Build(sync,dms,
                    _users.ToDictionary(p=>p.Key,p=>Json.Str(p.Value["name"])),_unread).Any(e=>e.Id==entry.Id&&e.Kind==entry.Kind))
                throw new IOException(Localization.T("该频道已不存在，或访问权限已改变。"));
            foreach(var key in new[]{"communities","channels","categories","channelPermissions"})
                _bootstrap[key]=sync[key]?.DeepClone();
            ApplyStructure(sync);
            if(_communityId>0)LoadCommunityChannels();
            if(entry.Kind=="server"){
                CommunityList.SelectedItem=_vm.Communities.First(c=>c.Id==entry.Id);
                RenderHome();return;
            }
            await NavigateToMessageAsync(entry.Id,null);
            if(entry.Kind=="voice")JoinVoiceButton.Focus();else Composer.Focus();
        }finally{_navigating=false;}
    }

    void RefreshNavigationBadges()
    {
        // Muting silences badges without hiding content.
        foreach(var c in _vm.Channels)
            c.Unread=_unread.GetValueOrDefault(c.Id) is {} n&&n>0?n.ToString():"";
        foreach(var community in _vm.Communities)
        {
            var ids=_allChannels.Where(c=>!Json.Bool(c["isDm"])&&Json.Int(c["communityId"])==community.Id)
                .Select(c=>Json.Int(c["id"])).Where(id=>!_settings.MutedChannels.Contains(id)).ToArray();
            community.UnreadCount=ids.Sum(id=>_unread.GetValueOrDefault(id));
            community.MentionCount=ids.Sum(id=>_mentions.GetValueOrDefault(id));
        }
        _vm.InboxCount=_unread.Where(p=>!_settings.MutedChannels.Contains(p.Key)).Sum(p=>p.Value);
    }

    void Community_ContextMenu(object sender,ContextMenuEventArgs e)
    {
        if(sender is not FrameworkElement {DataContext:CommunityItem community} source)return;
        var menu=new ContextMenu();
        AddMenu(menu,community.IsMember?Localization.T("打开服务器"):Localization.T("巡查服务器"),
            ()=>{CommunityList.SelectedItem=community;OpenSelectedServer();});
        if(community.IsMember)
        {
            AddNotificationMenu(menu,community.Id,false);
            AddMenu(menu,Localization.T("将此服务器标记为已读"),async()=>await Safe(()=>MarkCommunityReadAsync(community),false));
            if(community.CanManage || Can("MANAGE_INVITES")) AddMenu(menu,Localization.T("邀请朋友"),()=>{CommunityList.SelectedItem=community;ShowInvite(false);});
        }
        AddMenu(menu,Localization.T("创建或加入服务器"),ShowNewCommunity);
        source.ContextMenu=menu;menu.PlacementTarget=source;e.Handled=true;menu.IsOpen=true;
    }

    void FocusNextSection(bool backwards)
    {
        var controls=new Control[]{CommunityList,ChannelList,_directList,_friendSearch,
            _friendList,MessageList,Composer,MemberList}
            .Where(c=>c.IsVisible&&c.IsEnabled).ToArray();
        var current=Array.FindIndex(controls,c=>c.IsKeyboardFocusWithin);
        var next=(current+(backwards?controls.Length-1:1)+controls.Length)%controls.Length;
        controls[next].Focus();
    }
}
