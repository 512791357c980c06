/*
 * Holds per-invite state and row actions for the invite list. Validity is checked on the raw
 * invite JSON, and the copy and revoke handlers act only while the owning list is authorized and
 * the row is still shown.
 */
using System;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Controls;
using Cydario.Core;

namespace Cydario.Desktop;

public partial class MainWindow
{
    private sealed class InviteEntry
    {
        public JsonNode invite;
        public AdministrationRefresh owner;
        internal bool Expired()
        {
            var expiresAt=invite["expiresAt"];
            // A missing, zero or negative expiresAt means the invite never expires. Otherwise it
            // expires once the current UTC milliseconds reach that value.
            return expiresAt!=null&&Json.Long(expiresAt,0)>0
                   &&Json.Long(expiresAt,0)<=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
        internal bool Exhausted()
        {
            // A maxUses of 0 means unlimited. For example, uses 5 with maxUses 5 counts as
            // exhausted.
            return Json.Int(invite["maxUses"],0)>0
                   &&Json.Int(invite["uses"],0)>=Json.Int(invite["maxUses"],0);
        }
    }

    private sealed partial class InviteRow
    {
        public StackPanel row;
        public InviteEntry entry;
        internal Task Copy()
        {
            var owner=entry.owner;
            // A row dropped by a later refresh is no longer under rows, so its buttons do nothing.
            if(!owner.Authorized()||owner.mutationBusy||!owner.rows.IsAncestorOf(row))return Task.CompletedTask;
            if(entry.Expired()||entry.Exhausted())
            {
                owner.feedback.Text=Localization.T("此邀请已失效，请创建新邀请。");
                return Task.CompletedTask;
            }
            ClipboardText.Copy(InviteLink.Create(owner.serverAddress,Json.Str(entry.invite["code"],""),false),
                System.Windows.Clipboard.SetText);
            owner.window.Notice(Localization.T("邀请链接已复制。"),NoticeKind.Success);
            return Task.CompletedTask;
        }
        internal Task Revoke()
        {
            var owner=entry.owner;
            if(!owner.Authorized()||owner.mutationBusy||owner.loading||!owner.rows.IsAncestorOf(row))return Task.CompletedTask;
            // Nothing is revoked here. RevokeConfirmed is handed to ConfirmAction as the callback.
            owner.window.ConfirmAction(Localization.T("撤销邀请"),Localization.T("已有成员不会退出，之后无法再使用此链接加入。"),
                RevokeConfirmed,true,true,false);
            return Task.CompletedTask;
        }
        /// <summary>
        /// The confirmed revoke runs through RevokeInvitationAsync over the owning list's rows,
        /// revoke delegate and reload, while the list's mutationBusy keeps its other actions out.
        /// </summary>
        internal async Task RevokeConfirmed()
        {
            var owner=entry.owner;
            if(!owner.Authorized()||owner.mutationBusy||owner.loading)return;
            owner.mutationBusy=true;
            try
            {
                await owner.window.RevokeInvitationAsync(new InvitationListState{Rows=owner.rows,Revoke=owner.revoke,Context=owner.lifetime,
                    Current=owner.Authorized,Alive=owner.Current,ReloadAsync=owner.Refresh},entry.invite,row);
            }
            finally{owner.mutationBusy=false;}
        }
    }
}
