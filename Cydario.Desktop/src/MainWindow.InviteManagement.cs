/*
 * Loads, validates and renders the invite list for one community in the settings panel, and
 * toggles whether new invitations are paused. AdministrationRefresh records the connection,
 * account, community and panel it was built for, and every step re-checks them. Refresh and
 * Invalidate bump requestVersion, so an older query result or pause reply is dropped. The loading
 * and mutationBusy flags keep a reload, a pause toggle and the row actions from overlapping.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Cydario.Core;

namespace Cydario.Desktop;

public partial class MainWindow
{
    #region Membership pause and invite revocation
    /// <summary>
    /// The invite-administration page. The optional delegates replace the server calls for
    /// pausing, listing and revoking; the list, the pause card and the row actions run through
    /// one AdministrationRefresh, which registers its Invalidate as the window's invalidation
    /// action while the panel is shown.
    /// </summary>
    private async Task RenderInvitesAsync(Panel panel,int communityId,Func<bool,Task<bool>>? pause=null,Func<Task<JsonNode?>>? query=null,Func<int,Task>? revoke=null)
    {
        var refresh=new AdministrationRefresh{lifetime=CaptureSurfaceContext(),window=this,connection=_server,account=_ownId,communityId=communityId,
            panel=panel,pause=pause,query=query,revoke=revoke,serverAddress=_settings.Server,rows=new StackPanel(),feedback=UiKit.Text("",12,"#B5BAC1",false)};
        UiKit.Heading(panel,Localization.T("邀请管理"),Localization.T("管理当前服务器的邀请，撤销后链接立即失效。"));
        refresh.createButton=UiKit.Button(panel,Localization.T("创建邀请"),refresh.Cancel,true);
        var community=Json.Arr(_bootstrap?["communities"]).FirstOrDefault(c=>c!=null&&Json.Int(c["id"],0)==communityId);
        // The pause card needs both an invitesPaused value in bootstrap and MANAGE_INVITES.
        if(community?["invitesPaused"]!=null&&CommunityPermission("MANAGE_INVITES"))
        {
            var paused=Json.Bool(community["invitesPaused"],false);
            var card=new StackPanel();
            var toggle=new InvitePauseToggle{displayedPaused=paused,owner=refresh,
                status=UiKit.Text(paused?Localization.T("邀请已暂停"):Localization.T("邀请已开放"),16,"#F2F3F5",true)};
            card.Children.Add(toggle.status);
            card.Children.Add(UiKit.Text(Localization.T("暂停后无法通过邀请链接加入。现有链接会保留，恢复后可继续使用。"),13,"#B5BAC1",false));
            toggle.toggle=refresh.pauseControl=UiKit.Button(card,paused?Localization.T("恢复邀请"):Localization.T("暂停邀请"),toggle.Toggle,false);
            panel.Children.Add(UiKit.Card(card));
        }
        panel.Children.Add(refresh.feedback);
        panel.Children.Add(refresh.rows);
        refresh.invalidate=refresh.Invalidate;
        _invalidateInvitationAccess=refresh.invalidate;
        panel.Unloaded+=refresh.Detached;
        UiKit.Button(panel,Localization.T("刷新"),refresh.RefreshIfIdle,false);
        await refresh.Refresh();
    }

    // Loading state belongs to a surface; all UI work also requires that surface to still
    // contain its panel, so settings navigation or reopening cannot render a stale response.
    private sealed class AdministrationRefresh
    {
        public SurfaceContext lifetime;public MainWindow window;public ServerConnection connection;
        public int account,communityId;public Panel panel;public bool accessInvalidated,mutationBusy,loading;
        public long requestVersion;public Func<bool,Task<bool>> pause;public StackPanel rows;public Button createButton;
        public Button pauseControl;public TextBlock feedback;public Action invalidate;
        public Func<Task<JsonNode>> query;public string serverAddress;public Func<int,Task> revoke;
        internal bool Current()
        {
            return lifetime.SameScope(window)&&ReferenceEquals(connection,window._server)&&account==window._ownId
                   && window._communityId==communityId && window.SettingsBody.IsAncestorOf(panel);
        }
        internal bool CurrentPermission()
        {
            return Current()&&window.CommunityPermission("MANAGE_INVITES");
        }
        /// <summary>
        /// accessInvalidated is set by Invalidate and cleared only by a successful Refresh, so
        /// actions stay refused until the list reloads.
        /// </summary>
        internal bool Authorized(){return CurrentPermission()&&!accessInvalidated;}
        internal Task Cancel()
        {
            if(Authorized()&&!mutationBusy)
            {
                window.SettingsOverlay.Visibility=Visibility.Collapsed;
                window.ShowInvite(false);
            }
            return Task.CompletedTask;
        }
        internal void Invalidate()
        {
            if(!Current())return;
            // Bumping the version makes any in-flight Refresh or pause toggle discard its result.
            // Clearing loading lets the next Refresh start at once.
            requestVersion++;
            loading=false;
            accessInvalidated=true;
            rows.Children.Clear();
            createButton.IsEnabled=false;
            if(pauseControl!=null)pauseControl.IsEnabled=false;
            feedback.Text=Localization.T("服务器或权限已变化，请刷新邀请列表。");
        }
        internal void Detached(object sender,RoutedEventArgs args)
        {
            // Clears the window's callback only if it still belongs to this surface, so a newer
            // surface's registration survives.
            if(ReferenceEquals(window._invalidateInvitationAccess,invalidate))window._invalidateInvitationAccess=null;
        }
        internal async Task Refresh()
        {
            // One load runs at a time. A load requested while another runs is dropped, not queued.
            if(loading||!Current())return;
            if(!CurrentPermission())
            {
                rows.Children.Clear();
                feedback.Text=Localization.T("没有管理邀请的权限。");
                return;
            }
            var version=++requestVersion;
            loading=true;
            feedback.Text=Localization.T("加载中…");
            try
            {
                // Uses the injected query when one is set; otherwise calls invites.getAll for the
                // captured community.
                var data=query!=null?await query():await connection.QueryAsync("invites.getAll",new{communityId},default);
                if(!Current()||version!=requestVersion)return;
                if(!CurrentPermission())
                {
                    rows.Children.Clear();
                    feedback.Text=Localization.T("没有管理邀请的权限。");
                    return;
                }
                // The whole response is rejected unless it is an array of objects, each with a
                // positive id and a non-blank code, and no id repeats. For example, ids [3,3] give
                // one distinct id for two items and fail.
                if(data is not JsonArray list
                   ||list.Any(i=>i is not JsonObject||Json.Int(i["id"],0)<=0||string.IsNullOrWhiteSpace(Json.Str(i["code"],"")))
                   ||list.Select(i=>Json.Int(i["id"],0)).Distinct().Count()!=list.Count)
                    throw new IOException(Localization.T("邀请列表响应无效，请重试。"));
                rows.Children.Clear();
                feedback.Text="";
                // A valid list re-enables the actions that Invalidate turned off.
                accessInvalidated=false;
                createButton.IsEnabled=true;
                if(pauseControl!=null)pauseControl.IsEnabled=true;
                foreach(var node in Json.Arr(data).Where(i=>i!=null))
                {
                    var entry=new InviteEntry{owner=this,invite=node};
                    var item=new InviteRow{entry=entry,row=new StackPanel()};
                    item.row.Children.Add(UiKit.Text(Json.Str(entry.invite["code"],""),16,"#F2F3F5",true));
                    if(Json.Bool(entry.invite["temporary"],false))UiKit.Label(item.row,Localization.T("临时成员邀请"));
                    var expiry=Localization.T("永不过期");
                    var expiresAt=entry.invite["expiresAt"];
                    // A missing, zero or negative expiresAt shows as never expiring. A value outside
                    // DateTimeOffset's range shows as unknown.
                    if(expiresAt!=null&&Json.Long(expiresAt,0)>0)
                        try
                        {
                            expiry=DateTimeOffset.FromUnixTimeMilliseconds(Json.Long(expiresAt,0))
                                .LocalDateTime
                                .ToString("yyyy-MM-dd HH:mm");
                        }
                        catch(ArgumentOutOfRangeException)
                        {
                            expiry=Localization.T("未知");
                        }
                    // Shows uses against the limit, with a limit of 0 shown as unlimited. For
                    // example, uses 2 and maxUses 5 read as 2 / 5, followed by the expiry.
                    item.row.Children.Add(UiKit.Text(Localization.T("已使用 ")+Json.Int(entry.invite["uses"],0)+" / "
                                       +(Json.Int(entry.invite["maxUses"],0)==0?Localization.T("不限"):Json.Int(entry.invite["maxUses"],0).ToString())
                                       +" · "+expiry,12,"#B5BAC1",false));
                    // An expired invite shows only the expired label, even if it is also used up.
                    if(entry.Expired())UiKit.Label(item.row,Localization.T("邀请已过期。"));
                    else if(entry.Exhausted())UiKit.Label(item.row,Localization.T("邀请使用次数已用完。"));
                    UiKit.Button(item.row,Localization.T("复制链接"),item.Copy,false);
                    UiKit.Button(item.row,Localization.T("撤销邀请"),item.Revoke,false);
                    rows.Children.Add(UiKit.Card(item.row));
                }
                if(rows.Children.Count==0)UiKit.Label(rows,Localization.T("暂无邀请。"));
            }
            catch(Exception exception)
            {
                // Errors from a superseded or detached load are ignored.
                if(Current()&&version==requestVersion)
                {
                    // On other errors the existing rows stay visible. They are cleared when
                    // permission is gone or the message contains FORBIDDEN or UNAUTHORIZED.
                    if(!CurrentPermission()||exception.Message.Contains("FORBIDDEN")||exception.Message.Contains("UNAUTHORIZED"))
                        rows.Children.Clear();
                    feedback.Text=UserError.Format(exception);
                }
            }
            finally
            {
                // If Invalidate or a newer Refresh changed the version, that path owns loading, so
                // this one leaves it alone.
                if(version==requestVersion)loading=false;
            }
        }
        internal Task RefreshIfIdle()
        {
            return mutationBusy?Task.CompletedTask:Refresh();
        }
    }

    private sealed class InvitePauseToggle
    {
        public bool displayedPaused;public TextBlock status;public Button toggle;public AdministrationRefresh owner;
        internal async Task Toggle()
        {
            if(!owner.Authorized()||owner.mutationBusy||owner.loading)return;
            // The current value comes from the cached bootstrap. Without an invitesPaused entry
            // the toggle does nothing.
            var community=owner.window._bootstrap==null?null:Json.Arr(owner.window._bootstrap["communities"]).FirstOrDefault(
                c=>c!=null&&Json.Int(c["id"],0)==owner.communityId);
            if(community?["invitesPaused"]==null)return;
            owner.mutationBusy=true;
            // Takes a snapshot of the list version, so a refresh or invalidation during the
            // request discards the reply.
            var version=owner.requestVersion;
            try
            {
                var next=!Json.Bool(community["invitesPaused"],false);
                bool ok;
                // ok is the state the server reports, not necessarily next. A missing or
                // non-boolean paused field throws, and exceptions reach the caller after
                // mutationBusy is cleared.
                if(owner.pause!=null)ok=await owner.pause(next);
                else if((await owner.connection.MutateAsync("invites.setPaused",
                            new{communityId=owner.communityId,paused=next},default))?["paused"] is not JsonValue value
                        ||!value.TryGetValue(out ok))
                    throw new IOException(Localization.T("服务器未确认邀请状态。"));
                if(!owner.Authorized()||version!=owner.requestVersion) return;
                // The bootstrap is looked up again because it may have been replaced during the
                // await.
                community=owner.window._bootstrap==null?null:Json.Arr(owner.window._bootstrap["communities"]).FirstOrDefault(
                    c=>c!=null&&Json.Int(c["id"],0)==owner.communityId);
                if(community!=null) community["invitesPaused"]=ok;
                displayedPaused=ok;
                status.Text=Localization.T(ok?"邀请已暂停":"邀请已开放");
                toggle.Content=Localization.T(ok?"恢复邀请":"暂停邀请");
            }
            finally{owner.mutationBusy=false;}
        }
    }
    #endregion
}
