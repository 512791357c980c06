// Left out of the build (see the README): copies of MainWindow members from MainWindow.HistoryNavigation.cs
// that another file builds. Kept here unchanged so that no line of the first commit is lost.

namespace Cydario.Desktop;

public partial class MainWindow
{
    private async Task ExitInspectionAsync() {
        // The flag is cleared only after the server call returns; a failed call leaves inspection
        // marked active.
        if (!_inspectionActive) return; if (_server?.Connected==true) await _server.MutateAsync("communities.exitInspection"); _inspectionActive=false;
    }

    // ----- Local UI -----
    private void ShowSettings(string page="个人资料") {
        page = Localization.T(page);
        // An open settings panel with unsaved changes may refuse the switch; in that case nothing
        // changes.
        if (SettingsOverlay.Visibility == Visibility.Visible && !MayLeaveSettings()) return;
        CloseMemberCard();
        CloseModal();
        SettingsOverlay.Visibility=Visibility.Visible;SettingsHeading.Text=Localization.T("用户设置");SettingsNavigation.Children.Clear();SettingsSearch.Clear();
        // A group label is added each time the group changes, so pages of one group must be next
        // to each other in SettingsPages. The name is copied into a local so each button captures
        // its own page.
        string? lastGroup=null;foreach(var (name,group,_) in SettingsPages){if(lastGroup!=group){var label=UiKit.Text(group,11,"#949BA4",true);label.Margin=new Thickness(10,20,0,8);SettingsNavigation.Children.Add(label);lastGroup=group;}var n=name;UiKit.Button(SettingsNavigation,name,()=>{if(MayLeaveSettings())RenderSettings(n);return Task.CompletedTask;},page==name).Tag=name;}
        UiKit.Button(SettingsNavigation,Localization.T("退出登录"),async()=>{if(MayLeaveSettings()) await LogoutAsync();});
        RenderSettings(page);
        // Focuses the button for the opened page, found by its Tag.
        SettingsNavigation.Children.OfType<Button>().FirstOrDefault(b=>b.Tag as string==page)?.Focus();
    }
    // The other version's community inspection page; MainWindow.InspectionMediaMembers.cs builds InspectCommunityAsync (with the
    // management api and the voice check).
    private async Task InspectCommunityAsync(int communityId,int? channelId=null,JsonNode? cursor=null){
        var panel=SettingsBody;panel.Children.Clear();if(_vm.Channels.Any(c=>c.IsVoice))_vm.VoiceStatus=Localization.T("语音已让位于服务器巡查；离开巡查即可重新连接此服务器的语音。");UiKit.Heading(panel,Localization.T("服务器巡查"),Localization.T("查看文字频道会进入管理员巡查模式并记录操作。"));
        // Inspection mode counts as active once the channel and role sync has returned.
        var channels=await _server!.QueryAsync("communities.inspect.syncChannelsAndRoles",new{communityId})!;_inspectionActive=true;
        // V walks a dotted path through JSON nodes and yields null at the first missing key. P
        // pulls the value after "key=" from metadata text up to the next whitespace.
        static JsonNode? V(JsonNode? n,string p){foreach(var x in p.Split('.'))n=n?[x];return n;}static string? P(string t,string k)=>Regex.Match(t??"",k+@"=([^\s]+)").Groups[1].Value;
        // With a channelId, only actions whose metadata names that channel are shown.
        var actions=Json.Arr(V(channels,"inspectionHistory.actions")).ToArray();var rows=actions.Cast<JsonNode?>().Where(a=>channelId==null||P(Json.Str(a?["metadata"]),"channel")==channelId.ToString()).ToArray();
        foreach(var x in rows){var t=Json.Str(x?["metadata"]);UiKit.Row(panel,"〓 #"+(P(t,"channel")??"?"),$"{Json.Str(x?["actorName"],"管理员")} · 原作者 {Json.Str(V(x,"actorUser.name"),"未知")} (#{P(t,"author")??"?"}) · {Json.Str(x?["createdAt"])}",Json.Str(x?["messageContent"]),content:Json.Str(x?["messageContent"]));}
        UiKit.Card(panel,UiKit.Text(Localization.T("页面记录当前轮询窗口；服务器仍保存完整巡查日志。"),color:UiKit.Muted));
        // The next cursor is cloned because a JsonNode can belong to only one parent and is later
        // sent again as a parameter.
        if(Json.Str(V(channels,"inspectionHistory.nextCursor?.id"))!=""){var next=V(channels,"inspectionHistory.nextCursor")!.DeepClone();
            UiKit.Button(panel,Localization.T("加载较早巡查记录"),async()=>{SettingsBody.Children.Clear();await InspectCommunityAsync(communityId,channelId,next);});}
        UiKit.Button(panel,Localization.T("退出所有巡查"),async()=>{await _server.MutateAsync("communities.exitInspection");_inspectionActive=false;ShowInspectionList();});
    }
    private async Task RenderPlatformAsync(Panel panel){
        // Reads the configured server URL plus /health. The client has a 5-second timeout, and any
        // failure shows the catch card.
        try{var health=await new HttpClient(){Timeout=TimeSpan.FromSeconds(5)}.GetFromJsonAsync<JsonNode>($"{_settings.Server}/health");UiKit.Card(panel,UiKit.Text(string.Format(Localization.T("平台「{0}」已上线。\n\nHTTP {1} · WebSocket {2}\n用户 {3} · 社区 {4} · 成员 {5} · 频道 {6} · 在线 {7}"),Json.Str(health?["serverName"]),Json.Str(health?["platform"]),Json.Str(health?["realtime"]),Json.Str(health?["counts"]?["users"]),Json.Str(health?["counts"]?["communities"]),Json.Str(health?["counts"]?["memberships"]),Json.Str(health?["counts"]?["channels"]),Json.Str(health?["counts"]?["online"]))),pad:new Thickness(14));}
        catch(Exception error){UiKit.Card(panel,UiKit.Text(Localization.T("无法读取平台状态。\n\n")+error.Message,color:UiKit.Danger),pad:new Thickness(14));}
    }
}
