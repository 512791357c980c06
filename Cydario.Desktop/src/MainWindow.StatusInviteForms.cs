/*
 * Saves or clears the user's custom status from a modal editor, and creates invite links from an
 * invitation form. Both note the account, server and open-modal state before awaiting a request,
 * and apply the result only if that state is unchanged when it returns. The status editor also
 * holds the window-wide modal busy flag while a save runs, so a second save is refused until the
 * first finishes.
 */
using System;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Cydario.Core;

namespace Cydario.Desktop
{
    public partial class MainWindow
    {
        // Save gates against the editor lifetime and server account. Once a response is obtained
        // from a replaced surface or connection, it cannot update that surface's state or notices.
        private sealed class AdministrationEditor
        {
            public MainWindow.SurfaceContext context; public MainWindow window;
            public long generation; public string server; public long modal;
            public bool retired,pending; public TextBlock error;
            public StackPanel actions; public TextBox emoji, status;
            public ComboBox expiry; public CustomStatusValue current;
            public Func<JsonObject,Task<JsonNode>> mutation;
            public Border host;
            /// <summary>
            /// Retirement is one-way. Once any snapshot stops matching, retired stays true even if
            /// the window later returns to the same values, so this editor never saves again.
            /// </summary>
            internal bool Current()
            {
                if (!context.ModalCurrent(window) || generation!=window._cloudAccountGeneration || server!=window._settings.Server || modal!=window._modalOpenVersion) retired=true;
                return !retired;
            }
            internal async Task Run(bool remove)
            {
                // pending stops a second click on this editor. The window-wide _modalBusy flag
                // also refuses a save while another modal operation holds it.
                if (!Current() || pending || window._modalBusy) return;
                error.Text=""; pending=true; window._modalBusy=true;
                actions.IsEnabled=emoji.IsEnabled=status.IsEnabled=expiry.IsEnabled=false;
                var success=false;
                // Failures are always logged, but the error text is written only while the editor
                // is still current.
                try{
                    var now=StatusNow;
                    var choice=(StatusExpiryChoice)expiry.SelectedItem;
                    // Removal sends null. Otherwise Keep reuses the existing ExpiresAt, a set
                    // Duration gives now plus that duration (D picked at time T yields T+D), and
                    // with neither the expiry is null.
                    JsonObject value=remove?null:CustomStatusValue.Create(status.Text,emoji.Text,choice.Keep?current?.ExpiresAt:(choice.Duration.HasValue?now+choice.Duration.Value:null),now);
                    await window.SaveCustomStatusAsync(value,mutation); success=true;
                }catch(Exception exception){if(Current())error.Text=UserError.Format(exception); AppLog.Write("custom-status",exception.Message);}
                finally{
                    pending=false;
                    // Busy state and controls are released only if the same modal host and open
                    // version are still showing. A replaced modal is left untouched.
                    if(ReferenceEquals(window._modalHost,host)&&modal==window._modalOpenVersion){
                        window._modalBusy=false;
                        actions.IsEnabled=emoji.IsEnabled=status.IsEnabled=expiry.IsEnabled=true;
                        if(!Current())error.Text=Localization.T("账号或连接已改变，请关闭后重新打开状态设置。");
                    }
                }
                // The dialog closes only after a successful save that is still current. Otherwise
                // it stays open with its message.
                if(success&&Current())window.CloseModal();
            }
            internal async void RemoveClicked(object sender, RoutedEventArgs args)
            {
                await Run(true);
            }
            internal async void SaveClicked(object sender, RoutedEventArgs args)
            {
                await Run(false);
            }
        }

        private sealed partial class InvitationForm
        {
            /// <summary>
            /// Writes a new invite link into result. It throws for a missing connection or lost
            /// authority, and returns silently when the form stops being current, before or after
            /// the request.
            /// </summary>
            internal async Task InvitationCreated()
            {
                // Capture ownership before the request. If the server or auth window
                // completely replaces settings during the await, this completion is discarded.
                var server=window._server; var address=window._settings.Server;
                if(context.ModalCurrent(window))
                {
                    if(supplied==null&&!(server?.Connected==true)) throw new InvalidOperationException(Localization.T("尚未连接服务器。"));
                    // Only manager forms must still match the community and hold MANAGE_INVITES.
                    // Friend invites skip this check.
                    if(manager&&(communityId!=window._communityId||!window.CommunityPermission("MANAGE_INVITES")))
                        throw new InvalidOperationException(Localization.T("服务器或邀请权限已变化，请重新打开邀请页面。"));
                    if(targetChannelId.HasValue&&!window.CanInviteVoice(targetChannelId.Value))
                        throw new InvalidOperationException(Localization.T("频道或邀请权限已变化，请重新打开邀请页面。"));
                    // Invalidate older invite responses only after lifetime, ownership and
                    // authority have been proven still current for this form.
                    var token=++invitationVersion;
                    result.Clear(); accessNotice.Text="";
                    var admin=supplied??window.AdministrationApi();
                    // expiresAt is the current UTC time plus the chosen days, in milliseconds. For
                    // example, 7 days adds 604,800,000.
                    var request=new JsonObject{["communityId"]=communityId,["maxUses"]=(int)uses.SelectedItem,
                        ["expiresAt"]=DateTimeOffset.UtcNow.AddDays((int)days.SelectedItem).ToUnixTimeMilliseconds()};
                    var data=request;
                    if(FriendTemporaryOptionSupported()) data["temporary"]=temporary?.IsChecked==true;
                    if(targetChannelId.HasValue) data["targetChannelId"]=targetChannelId.Value;
                    // data is the same object as request. Only the manager call sends these
                    // fields; a friend invite goes out with an empty payload.
                    var code=await admin.Mutate(manager?"invites.add":"invites.createFriend",manager?data:new JsonObject());
                    // A newer attempt, a closed form, a swapped connection or a changed address
                    // each cause the returned code to be discarded.
                    if(!Current()||token!=invitationVersion||!ReferenceEquals(server,window._server)||window._settings.Server!=address) return;
                    // A null response or a missing code passes an empty code to InviteLink.Create
                    // instead of raising an error.
                    result.Text=InviteLink.Create(address,(code!=null?Json.Str(code["code"],""):null)??"",!manager);
                }
            }
        }
    }
}
