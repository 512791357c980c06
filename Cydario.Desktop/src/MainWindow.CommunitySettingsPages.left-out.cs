// Left out of the build (see the README): MainWindow.CommunitySettingsPages.cs's RenderInvitesAsync, another version of the invite-management
// page (invites.createJwt, communities.invites, invites.search, invites.revoke). The built page is the one in
// MainWindow.InviteManagement.cs (invites.getAll, invites.setPaused, invites.delete). Kept here unchanged so that no
// line of the first commit is lost.
namespace Cydario.Desktop
{
    public partial class MainWindow
    {
        /// <summary>
        /// The optional delegates replace the server calls for pausing, listing and revoking. When
        /// a delegate is null, the matching request goes to the captured connection.
        /// </summary>
        private async Task RenderInvitesAsync(Panel panel,int communityId,Func<bool,Task<bool>>? pause=null,Func<Task<JsonNode?>>? query=null,Func<int,Task>? revoke=null)
        {
            var lifetime=CaptureSurfaceContext();
            // The connection and server address are captured once, so actions started later still
            // use the connection this panel was built with.
            var connection=_server;
            int account=_ownId;
            string serverAddress=_settings.Server;
            // mutationBusy is shared by create, pause and revoke, loading guards load, and
            // requestVersion increases with each load.
            bool mutationBusy=false;
            bool loading=false;
            bool accessInvalidated=false;
            long requestVersion=0;
            Button? pauseControl=null;
            UiKit.Heading(panel,T("邀请管理"),T("管理当前服务器的邀请，撤销后链接立即失效。"));
            Button? createButton=null;
            createButton=UiKit.Button(panel,T("创建邀请"),async()=>
            {
                // A click during another mutation is dropped silently.
                if(mutationBusy)return;
                mutationBusy=true;
                UiKit.SetBusy(createButton,true,T("正在创建"),T("创建邀请"));
                try
                {
                    var response=await connection.QueryAsync("invites.createJwt",new{CommunityId=communityId,serverAddress=serverAddress}) as JsonObject;
                    string invite=Cydario.Core.Json.Str(response?["invite"]);
                    if(invite.Length>0)WindowsClipboard.SetText(invite);
                    Error(T("邀请已创建"),invite);
                    // A full re-render is what makes the new invite appear in the list.
                    if(!accessInvalidated)_ = RenderCommunitySettingsAsync(T("邀请管理"));
                }
                catch(Exception exception)
                {
                    if(!accessInvalidated)
                    {
                        Error(T("无法创建邀请"),T("当前连接不可用或你没有足够权限。请重试。"));
                        AppLog.Write("invite create",exception.Message);
                    }
                }
                finally
                {
                    // If access was invalidated during the request, the flag stays set, so every
                    // later mutation click on this dead panel returns at once.
                    if(!accessInvalidated)mutationBusy=false;
                    UiKit.SetBusy(createButton,false,T("正在创建"),T("创建邀请"));
                }
            },true);
            var bootstrapCommunity=Cydario.Core.Json.Arr(_bootstrap?["communities"]).FirstOrDefault(x=>Cydario.Core.Json.Int(x?["id"])==communityId);
            var pauseState=bootstrapCommunity?["invitesPaused"];
            // The pause card needs both an invitesPaused value in bootstrap and the MANAGE_INVITES
            // permission.
            if(pauseState!=null&&CommunityPermission("MANAGE_INVITES"))
            {
                bool displayedPaused=Cydario.Core.Json.Bool(pauseState);
                var pausePanel=new StackPanel();
                panel.Children.Add(UiKit.Card(pausePanel));
                var status=UiKit.Text(displayedPaused?T("邀请已暂停"):T("邀请已开放"),16,"#F2F3F5",true);
                pausePanel.Children.Add(status);
                pausePanel.Children.Add(UiKit.Text(T("暂停后无法通过邀请链接加入。现有链接会保留，恢复后可继续使用。"),13,"#F2F3F5",false));
                Button? toggle=null;
                toggle=UiKit.Button(pausePanel,displayedPaused?T("恢复邀请"):T("暂停邀请"),async () =>
                {
                    if(toggle is null||mutationBusy)return;
                    mutationBusy=true;
                    // The requested state is the opposite of what the card last showed. It is not
                    // read again from the server.
                    bool desired=!displayedPaused;
                    UiKit.SetBusy(toggle,true,desired?T("正在暂停"):T("正在恢复"),desired?T("暂停邀请"):T("恢复邀请"));
                    try
                    {
                        // The boolean the server returns becomes the shown state. For example, if
                        // the card shows open, desired is true, and the server returns true, the
                        // status reads paused and the button offers resume.
                        bool result=pause is null?Cydario.Core.Json.Bool(await connection.QueryAsync("communities.invites",new{communityId=communityId,paused=desired})):await pause(desired);
                        status.Text=result?T("邀请已暂停"):T("邀请已开放");
                        toggle.Content=result?T("恢复邀请"):T("暂停邀请");
                        displayedPaused=result;
                        Error(desired?T("邀请已暂停"):T("邀请已恢复"),desired?T("现有链接仍保留，但暂时无法加入。"):T("邀请链接可继续使用。"));
                    }
                    catch(Exception exception){Error(T("无法更新邀请状态"),T("当前连接不可用或你没有足够权限。请重试。"));AppLog.Write("invite pause",exception.Message);}
                    finally
                    {
                    if(!accessInvalidated)mutationBusy=false;
                        // The label is taken from displayedPaused, so after a failed request the
                        // button returns to its previous wording.
                        UiKit.SetBusy(toggle,false,desired?T("正在暂停"):T("正在恢复"),displayedPaused?T("恢复邀请"):T("暂停邀请"));
                    }
                },false);
                pauseControl=toggle;
            }
            var feedback=UiKit.Text("",12,"#F2F3F5",false);
            panel.Children.Add(feedback);var rows=new StackPanel();panel.Children.Add(rows);
            // The action fires only once: it sets the flag, disables the whole panel and reports
            // the loss. Pending loads and mutations then skip their UI updates.
            var invalidate=new Action(()=>{if(!accessInvalidated){accessInvalidated=true;panel.IsEnabled=false;Error(T("邀请管理权限已失效"),T("服务器连接已变更或丢失邀请管理权限。"));}});
            _invalidateInvitationAccess=invalidate;
            // The registration is cleared on unload only if it still belongs to this panel, so a
            // newer panel's action is not removed.
            panel.Unloaded+=(_,_)=>{if(ReferenceEquals(_invalidateInvitationAccess,invalidate))_invalidateInvitationAccess=null;};
            UiKit.Button(panel,T("刷新"),()=>load(),false);
            // The first load is awaited, so the method returns only after the list has been filled
            // or has failed.
            await load();
            async Task load()
            {
                // A refresh requested while a load is pending is dropped, not queued.
                if(loading)return;
                loading=true;
                try
                {
                long version=System.Threading.Interlocked.Increment(ref requestVersion);
                // Invites are sorted newest expiry first. A missing or unparseable expiration date
                // counts as int.MaxValue, so never-expiring invites come first. Ties are broken by
                // creation date, with unparseable dates last, then by the expiration and creation
                // time strings. Both camelCase and PascalCase keys are accepted.
                var nodes=Cydario.Core.Json.Arr(query is null?
                    await connection.QueryAsync("invites.search",new{communityId=communityId}):
                    await query()).OrderByDescending(invite=>(DateOnly.TryParse(Cydario.Core.Json.Str(invite?["expirationDate"],Cydario.Core.Json.Str(invite?["ExpirationDate"])),out var expires)?expires.DayNumber:int.MaxValue)).ThenByDescending(invite=>(DateOnly.TryParse(Cydario.Core.Json.Str(invite?["createdAt"],Cydario.Core.Json.Str(invite?["CreatedAt"])),out var created)?created.DayNumber:0)).ThenByDescending(invite=>Cydario.Core.Json.Str(invite?["expirationTime"],Cydario.Core.Json.Str(invite?["ExpirationTime"]))).ThenByDescending(invite=>Cydario.Core.Json.Str(invite?["createdTime"],Cydario.Core.Json.Str(invite?["CreatedTime"]))).ToList();
                // Results are discarded when a newer load has started or access has been
                // invalidated.
                if(version!=requestVersion||accessInvalidated)return;
                rows.Children.Clear();
                if(nodes.Count==0)rows.Children.Add(UiKit.Text(T("暂无邀请。创建邀请后，将在这里集中管理。"),13,"#F2F3F5",false));
                foreach(var node in nodes)
                {
                    var row=new Grid();row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});row.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
                    var info=new StackPanel();
                    string paused_at=Cydario.Core.Json.Str(node?["invitesPausedAt"],Cydario.Core.Json.Str(node?["InvitesPausedAt"]));
                    // A negative maxUses means unlimited. Otherwise usage is shown as current over
                    // max, for example 3/10.
                    var limits=new StringBuilder(Cydario.Core.Json.Int(node?["maxUses"],Cydario.Core.Json.Int(node?["MaxUses"]))<0?T("无限次使用"):$"{Cydario.Core.Json.Int(node?["currentUses"],Cydario.Core.Json.Int(node?["CurrentUses"]))}/{Cydario.Core.Json.Int(node?["maxUses"],Cydario.Core.Json.Int(node?["MaxUses"]))}");
                    // The paused marker depends only on whether invitesPausedAt is non-empty.
                    if(paused_at.Length>0)limits.Append(T("  ·  已暂停"));
                    info.Children.Add(UiKit.Text(limits.ToString(),15,"#F2F3F5",true));
                    string create_time=$"{Cydario.Core.Json.Str(node?["createdTime"],Cydario.Core.Json.Str(node?["CreatedTime"]))}";
                    info.Children.Add(UiKit.Text($"{T("创建时间")} {create_time}  ·  #{Cydario.Core.Json.Str(node?["inviteId"],Cydario.Core.Json.Str(node?["InviteId"]))}",13,"#F2F3F5",false));
                    // The creator is taken from userAccount first, then CreatedBy, then createdBy.
                    string creator=Cydario.Core.Json.Str(node?["userAccount"],Cydario.Core.Json.Str(node?["CreatedBy"],Cydario.Core.Json.Str(node?["createdBy"],Cydario.Core.Json.Str(node?["userAccount"]))));
                    string expires_at=Cydario.Core.Json.Str(node?["expirationDate"],Cydario.Core.Json.Str(node?["ExpirationDate"]));
                    info.Children.Add(UiKit.Text($"{T("创建人")} {creator}  ·  {(expires_at.Length==0?T("永不过期"):$"{T("过期时间")} {expires_at} {Cydario.Core.Json.Str(node?["expirationTime"],Cydario.Core.Json.Str(node?["ExpirationTime"]))}")}",13,"#F2F3F5",false));
                    row.Children.Add(info);
                    // Rows the server flags as networkUnavailable are disabled as a whole, and
                    // their button reads differently.
                    bool networkUnavailable=Cydario.Core.Json.Bool(node?["networkUnavailable"],Cydario.Core.Json.Bool(node?["NetworkUnavailable"]));
                    string revoke_id=Cydario.Core.Json.Str(node?["inviteId"],Cydario.Core.Json.Str(node?["InviteId"]));
                    var revoke_button=UiKit.Button(row,networkUnavailable?T("无连接权限"):T("撤销"),async()=>
                    {
                        if(mutationBusy)return;
                        // The confirmation comes before the busy flag is set, so cancelling leaves
                        // other actions free.
                        if(WpfMessageBox.Show(T("已经发出的链接会立即失效，此操作无法撤销。"),T("确认撤销邀请"),MessageBoxButton.YesNo,MessageBoxImage.Warning)!=MessageBoxResult.Yes)return;
                        mutationBusy=true;
                        try
                        {
                            // The delegate path parses the id as an int. A non-numeric id throws,
                            // and the catch below reports it like any other failure.
                            if(revoke is null)await connection.QueryAsync("invites.revoke",new{inviteId=revoke_id});else await revoke(int.Parse(revoke_id));
                        Error(T("邀请已撤销"),T("此邀请已经不能再加入服务器。"));
                        // Re-rendering the section reloads the list without the revoked invite.
                        _ = RenderCommunitySettingsAsync(T("邀请管理"));
                        }
                        catch(Exception exception){Error(T("无法撤销邀请"),T("当前连接不可用或你没有足够权限。请重试。"));AppLog.Write("invite revoke",exception.Message);}
                        finally{if(!accessInvalidated)mutationBusy=false;}
                    },false);
                    Grid.SetColumn(revoke_button,1);row.IsEnabled=!networkUnavailable;rows.Children.Add(UiKit.Card(row));
                }
                }
                catch(Exception exception){feedback.Text=T("无法加载邀请");AppLog.Write("invite load",exception.Message);}
                finally{loading=false;}
            }
        }
    }
}
