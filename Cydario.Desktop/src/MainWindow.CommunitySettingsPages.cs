/*
 * Builds the community settings pages inside the main window, choosing what to show by comparing
 * the requested page title with translated titles and filling the panel returned by
 * BeginSettingsPage. The overview page reads the cached bootstrap JSON, saves through
 * communities.update, then refreshes the structure. Invite management is drawn by
 * RenderInvitesAsync (MainWindow.InviteManagement.cs).
 */
using Cydario.Core;
using Cydario.Core.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using SIPSorcery.Net;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using static Cydario.Core.Localization;
using WindowsClipboard = System.Windows.Clipboard;
using WindowsOpenFileDialog = Microsoft.Win32.OpenFileDialog;
using WindowsSaveFileDialog = Microsoft.Win32.SaveFileDialog;
using WpfMessageBox = System.Windows.MessageBox;
namespace Cydario.Desktop
{
    public partial class MainWindow
    {
        /// <summary>
        /// The page argument must be one of the same T(...) strings used below, because matching is
        /// by translated text. An unmatched title leaves only the shell from BeginSettingsPage, and
        /// the remembered-inputs step still runs.
        /// </summary>
        private async Task RenderCommunitySettingsAsync(string page)
        {
            EnsureSettingsContext();
            _settingsPage = page;
            StackPanel content=BeginSettingsPage(page);
            // Every later read of community goes through ?[...], so a community missing from
            // bootstrap yields null nodes instead of throwing.
            var community=Cydario.Core.Json.Arr(_bootstrap?["communities"]).FirstOrDefault(x=>Cydario.Core.Json.Int(x?["id"])==_communityId);
            // This local copy is what the save and delete closures capture, so they act on the
            // community this page was built for even if _communityId changes afterwards.
            int community_id=_communityId;
            if(page==T("概览"))
            {
                bool manage=CommunityPermission("MANAGE_SETTINGS");
                UiKit.Heading(content,T("服务器概览"),T("为你的朋友们打造一个熟悉的聚集地。"));
                TextBox name=UiKit.Input(content,T("服务器名称"),_vm.CommunityName,40); TextBox description=UiKit.Input(content,T("服务器介绍"),Cydario.Core.Json.Str(community?["description"]),240,true);
                // The preselected colour is the one whose value equals the community's stored
                // accent, defaulting to "rose". A stored value matching none of the five leaves
                // the selection null.
                var colors=new[]{new AudioColor("rose",T("樱粉")),new AudioColor("violet",T("暮紫")),new AudioColor("ocean",T("海蓝")),new AudioColor("mint",T("薄荷")),new AudioColor("amber",T("琥珀"))}; ComboBox accent=UiKit.Select(content,T("服务器主题色"),colors,colors.FirstOrDefault(color=>color.Id==Cydario.Core.Json.Str(community?["accent"],"rose")));
                // Managers can edit the fields, but the listing toggle stays disabled for a
                // community whose systemKey is "devblog". Non-managers get read-only text and
                // disabled pickers.
                CheckBox discoverable=UiKit.Toggle(content,T("允许在公开服务器目录中搜索和加入"),Cydario.Core.Json.Bool(community?["isDiscoverable"])); discoverable.IsEnabled=manage&&Cydario.Core.Json.Str(community?["systemKey"])!="devblog"; name.IsReadOnly=description.IsReadOnly=!manage;accent.IsEnabled=manage;
                if(manage)
                {
                    // Saving sends the name, description, accent and listing through
                    // communities.update and refreshes the structure; the images save on their own.
                    RenderCommunityImages(content,community,community_id); UiKit.Button(content,T("保存更改"),()=>SaveServerAsync(community_id,name,description,accent,discoverable),true);
                    // Delete is offered only with ManageCommunity, a community id other than 1,
                    // and an empty systemKey.
                    if(ManageCommunity&&community_id!=1&&string.IsNullOrEmpty(Cydario.Core.Json.Str(community?["systemKey"])))UiKit.Button(content,T("删除服务器…"),()=>DeleteServer(name,community_id),false);
                }
            }
            else if(page==T("社区身份组"))await RenderScopedRolesAsync(content,community_id);
            else if(page==T("频道与分类"))RenderCategoryManager(content);
            else if(page==T("成员"))
            {
                UiKit.Heading(content,T("服务器成员"),$"{_vm.Members.Count}{T(" 位成员")}");var filter=UiKit.Input(content,T("搜索成员"),"",60);
                filter.Tag="settings-non-draft";
                var results=new StackPanel();
                content.Children.Add(results);
                // The local render function rebuilds the result list from _vm.Members on every
                // keystroke, and the following call draws it once at build time.
                filter.TextChanged+=(_,_)=>render();
                render();
                void render()
                {
                    results.Children.Clear();
            // A blank or whitespace filter shows every member. Otherwise the match is a
            // case-insensitive substring test on the name, so "ann" finds "Joanna".
            foreach(var member in _vm.Members.Where(member=>string.IsNullOrWhiteSpace(filter.Text)||member.Name.Contains(filter.Text,StringComparison.OrdinalIgnoreCase)))
                        UiKit.Button(results,member.Name,()=>{{ShowProfile(member.Id);return Task.CompletedTask;}},false);
                }
            }
            else if(page==T("服务器操作记录"))await RenderCommunityAuditAsync(content,community_id);
            else if(page==T("服务器封禁名单"))await RenderCommunityBansAsync(content,community_id);
            else if(page==T("邀请管理"))await RenderInvitesAsync(content,community_id);
            else if(page==T("平台身份组"))
            {
                // Roles are fetched fresh, and a deep clone replaces bootstrap["roles"], so the
                // cached copy shares no nodes with the list drawn here. Creating adds a role and opens it
                // in the editor.
                UiKit.Heading(content,T("平台身份组"),T("仅管理平台权限。当前服务器的身份组和姓名颜色请在社区身份组中修改。"));var roles=await _server.QueryAsync("roles.getAll");_bootstrap["roles"]=roles?.DeepClone();UiKit.Button(content,T("创建身份组"),()=>EditRoleAsync(),true);
                foreach(var r in Cydario.Core.Json.Arr(roles).Where(r=>r!=null))UiKit.Button(content,Cydario.Core.Json.Str(r["name"])+(Cydario.Core.Json.Bool(r["isDefault"])?T(" · 默认身份组"):""),()=>OpenRoleEditor(r),false);
            }
            else if(page==T("自定义表情"))await RenderEmojiManagementAsync(content);
            else if(page==T("平台管理"))await RenderPlatformAsync(content);
            // This runs after every page has built its controls, including pages handled by the
            // awaited helpers.
            RememberCommunitySettingsInputs();
        }
    }
}
