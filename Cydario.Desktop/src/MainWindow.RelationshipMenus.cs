/*
 * Drives the social side of the main window. It offers a picker for starting a direct message with
 * a friend or a pending outgoing request, and builds context menus whose relationship actions
 * depend on the user's current relation. Those actions become server mutations that are followed
 * by a social refresh. It also polls the server for state changes using a cursor, and formats
 * video stream statistics for display. A set of pending keys drops repeated clicks on a mutation
 * that is still running. Sync results are ignored if the active connection was replaced during the
 * await.
 */
#nullable enable
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Cydario.Core;
using Cydario.Core.Media;
using Microsoft.Web.WebView2.Core;

namespace Cydario.Desktop;

public partial class MainWindow
{

    private void ShowNewDirectMessage()
    {
        var modal=OpenModal(Cydario.Core.Localization.T("新建私信"),460); var input=UiKit.Input(modal,Cydario.Core.Localization.T("搜索用户")); var list=new ListBox { MaxHeight=320, DisplayMemberPath="Name" };
        modal.Children.Add(list); void refresh()
        {
            // A query matches either the user id as text or the user name, and the name is checked
            // only for users present in _users; for example "12" matches id 512 and a user named
            // "Max12".
            var q=(input.Text??"").Trim(); IEnumerable<KeyValuePair<int,string>> candidates=_relationships;
            if(!string.IsNullOrWhiteSpace(q)) candidates=candidates.Where(p=>p.Key.ToString(System.Globalization.CultureInfo.InvariantCulture).Contains(q,StringComparison.OrdinalIgnoreCase)||(_users.ContainsKey(p.Key)?UserName(p.Key):"").Contains(q,StringComparison.OrdinalIgnoreCase));
            // Only friends and outgoing requests are listed, ordered by the Online flag descending
            // and then by name, ignoring case.
            list.ItemsSource=candidates.Where(p=>p.Value is "friend" or "outgoing")
                .Select(p=>new MemberItem(p.Key,UserName(p.Key),"",p.Value,p.Value=="friend"){Avatar=_users.GetValueOrDefault(p.Key)?["avatar"]})
                .OrderByDescending(p=>p.Online).ThenBy(p=>p.Name,StringComparer.CurrentCultureIgnoreCase).ToList();
        }
        // The initial call fills the list before anything is typed.
        input.TextChanged+=(_,_)=>refresh(); refresh();
        UiKit.Button(modal,Cydario.Core.Localization.T("打开私信"),async()=>{if(list.SelectedItem is MemberItem m)await OpenDmAsync(m);});
    }
    private async Task ChangeSocialAsync(int id,string action)
    {
        // The key covers the account, token, connection, generation and server setting, so a
        // reconnect or account switch makes a new key. A duplicate in-flight request returns
        // silently.
        var key=new SocialMutationKey(_ownId,_token,_server!,_cloudAccountGeneration,_settings.Server,id,action); if(!_socialPending.Add(key)) return;
        // The refresh runs only after a successful mutation. The finally block frees the key even
        // on failure, so the action can be retried.
        try { await _server!.MutateAsync("relationships."+action,new{userId=id});await RefreshSocialAsync(); }
        finally { _socialPending.Remove(key); }
    }
    private void ShowSocialMenu(FrameworkElement target,SocialPerson person)
    {
        // Group entries get only a members item and none of the user actions below.
        if(person.Relation=="group") { var gm=new ContextMenu();AddMenu(gm,Cydario.Core.Localization.T("群组成员"),()=>_=Safe(()=>ShowGroupMembersAsync(person.ChannelId)));gm.PlacementTarget=target;gm.IsOpen=true;return; }
        var menu=new ContextMenu();
        AddMenu(menu,Cydario.Core.Localization.T("个人资料"),()=>ShowProfile(person.UserId));
        if(!person.Blocked) AddMenu(menu,Cydario.Core.Localization.T("发送消息"),()=>_=Safe(()=>OpenSocialDmAsync(person.UserId)));
        AddRelationshipMenu(menu,person.UserId);
        // Closing the direct message that is currently open switches to the friends view;
        // otherwise the social data is simply refreshed.
        if(person.ChannelId>0) AddMenu(menu,Cydario.Core.Localization.T("关闭私信"),()=>_=Safe(async()=>{await _server!.MutateAsync("dms.close",new{channelId=person.ChannelId});if(_channelId==person.ChannelId)await ShowFriendsAsync();else await RefreshSocialAsync();}));
        AddMenu(menu,Cydario.Core.Localization.T("复制 Cydario ID"),()=>Clipboard.SetText(person.UserId.ToString()));
        menu.PlacementTarget=target; menu.IsOpen=true;
    }
    private void AddRelationshipMenu(ContextMenu menu,int id)
    {
        // There are no relationship actions for yourself or when social features are unavailable.
        if(id==_ownId||!_socialAvailable) return;
        switch(_relationships.GetValueOrDefault(id,""))
        {
            case "friend": AddMenu(menu,Cydario.Core.Localization.T("删除好友"),()=>_=Safe(()=>ChangeSocialAsync(id,"remove"))); break;
            case "incoming": AddMenu(menu,Cydario.Core.Localization.T("接受好友申请"),()=>_=Safe(()=>ChangeSocialAsync(id,"accept")));AddMenu(menu,Cydario.Core.Localization.T("忽略好友申请"),()=>_=Safe(()=>ChangeSocialAsync(id,"decline")));break;
            case "outgoing": AddMenu(menu,Cydario.Core.Localization.T("取消好友申请"),()=>_=Safe(()=>ChangeSocialAsync(id,"cancel")));break;
            // This case returns instead of breaking, so a blocked user gets no second Block item.
            case "blocked": AddMenu(menu,Cydario.Core.Localization.T("解除屏蔽"),()=>_=Safe(()=>ChangeSocialAsync(id,"unblock")));return;
            default: AddMenu(menu,Cydario.Core.Localization.T("添加好友"),()=>_=Safe(()=>ChangeSocialAsync(id,"request"))); break;
        }
        // Blocking goes through the confirmation, which for a friend also tells that the friendship ends.
        AddMenu(menu,Cydario.Core.Localization.T("屏蔽"),()=>ConfirmUserBlock(id,_relationships.GetValueOrDefault(id,"")=="friend",()=>ChangeSocialAsync(id,"block")));
    }

    private async Task StartStateSyncAsync(ServerConnection connection)
    {
        // The first sync sends no cursor and only establishes one.
        var response=await connection.QueryAsync("sync.state",new object(),CancellationToken.None);
        if(!ReferenceEquals(_server,connection)) return;
        _syncCursor=Json.Str(response["cursor"],null);
        // The poll interval defaults to 30 seconds and is clamped to at least 10, so a reply of 3
        // schedules the next poll 10 seconds out.
        _nextStateSync=DateTime.UtcNow.AddSeconds(Math.Max(10,Json.Long(response["pollIntervalSeconds"],30))); _stateSyncRunning=false;
        if(response["reset"] is not null) await RequestCurrentStateAsync(forceMessages:true);
    }
    private async Task SynchronizeStateAsync(ServerConnection connection)
    {
        // Polling is skipped unless this is the live, connected, non-reconnecting connection and a
        // cursor already exists.
        if(!ReferenceEquals(_server,connection)||!connection.Connected||_reconnecting||string.IsNullOrEmpty(_syncCursor)) return;
        _stateSyncRunning=true;
        try
        {
            var response=await connection.QueryAsync("sync.state",new SyncStateRequest(_syncCursor),CancellationToken.None);
            if(!ReferenceEquals(_server,connection)) return;
            // When the reply lacks a cursor, the previous one is kept.
            _syncCursor=Json.Str(response["cursor"],null)??_syncCursor!;
            _nextStateSync=DateTime.UtcNow.AddSeconds(Math.Max(10,Json.Long(response["pollIntervalSeconds"],30))); _stateSyncRunning=false;
            if(response["reset"] is not null) await RequestCurrentStateAsync(forceMessages:true);
        }
        catch(RpcException ex)
        {
            // FORBIDDEN stops polling by pushing the next sync to DateTime.MaxValue; other RPC
            // errors retry after five minutes.
            _nextStateSync=ex.Code=="FORBIDDEN"?DateTime.MaxValue:DateTime.UtcNow.AddMinutes(5);
            AppLog.Write("sync",ex.Message);
        }
        finally { if(ReferenceEquals(_server,connection)) _stateSyncRunning=false; }
    }

    private static string FormatStreamStatistics(VideoStreamCounters? counters,StreamRates? rates)
    {
        // The size is shown only when both dimensions are positive, giving for example "1920×1080
        // · 4.53 Mbps · 60 FPS"; otherwise placeholders are used.
        string size=counters is { Width:>0 } && counters.Height>0?$"{counters.Width}×{counters.Height}":"—×—";
        return rates==null?size+" · — Mbps · — FPS":$"{size} · {rates.MegabitsPerSecond:F2} Mbps · {rates.FramesPerSecond:F0} FPS";
    }
    private void TacticsClose_Click(object sender,RoutedEventArgs e) { _tacticsVisible=false;UpdateTacticsVisibility(); }
}
