/*
 * Builds one settings page, chosen by comparing the page name against localized titles, and fills
 * it with controls for the current community. The community's JSON and id are read once at the
 * start, so save callbacks act on that community even if _communityId changes while the page is
 * open. The overview page is the only one built inline with a save path. It writes the server's
 * reply back into the cached _bootstrap communities so other views see the change without
 * reloading. Most other pages hand off to their own render methods; an unmatched name leaves only
 * what BeginSettingsPage produced.
 */
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Cydario.Core;
using Microsoft.Win32;

namespace Cydario.Desktop;

public partial class MainWindow
{
    private async Task PopulateSettingsPageAsync(string page)
    {
        var panel = BeginSettingsPage(page);
        var community = _bootstrap is null ? null : Json.Arr(_bootstrap["communities"]).FirstOrDefault(item => Json.Int(item?["id"]) == _communityId);
        // This is a local copy captured by the button lambdas below, so a save targets the
        // community that was open when the page was built.
        var communityId = _communityId;
        if (page == Localization.T("概览"))
        {
            var canManage = CommunityPermission("MANAGE_SETTINGS");
            UiKit.Heading(panel, Localization.T("服务器概览"), Localization.T("为你的朋友们打造一个熟悉的聚集地。"));
            var name = UiKit.Input(panel, Localization.T("服务器名称"), _vm.CommunityName, 40);
            var description = UiKit.Input(panel, Localization.T("服务器介绍"), Json.Str(community?["description"]), 240, multiline: true);
            var colors = new[]
            {
                new AudioColor("rose", Localization.T("樱粉")), new AudioColor("violet", Localization.T("暮紫")),
                new AudioColor("ocean", Localization.T("海蓝")), new AudioColor("mint", Localization.T("薄荷")), new AudioColor("amber", Localization.T("琥珀"))
            };
            var accent = UiKit.Select(
                panel,
                Localization.T("服务器主题色"),
                colors,
                colors.FirstOrDefault(color => color.Value == Json.Str(community?["accentColor"], "rose")));
            var discoverable = UiKit.Toggle(
                panel,
                Localization.T("允许在公开服务器目录中搜索和加入"),
                Json.Bool(community?["isDiscoverable"]));
            // Discoverability stays locked for the "devblog" system community even for managers.
            discoverable.IsEnabled = canManage && Json.Str(community?["systemKey"]) != "devblog";
            name.IsReadOnly = description.IsReadOnly = !canManage;
            accent.IsEnabled = canManage;
            if (canManage)
            {
                RenderCommunityImages(panel, community, communityId);
                // The save and delete buttons exist only when the user may manage settings;
                // otherwise the fields are read-only or disabled.
                UiKit.Button(panel, Localization.T("保存更改"), async () =>
                {
                    var updated = await _server!.MutateAsync("communities.update", new
                    {
                        id = communityId,
                        name = name.Text.Trim(),
                        description = description.Text.Trim(),
                        accentColor = accent.SelectedValue?.Value ?? "rose",
                        isDiscoverable = discoverable.IsChecked == true
                    });
                    // Each field takes the reply's value, or keeps the cached one when the reply
                    // lacks it. Nodes are deep-cloned because a System.Text.Json node can belong
                    // to only one parent.
                    if (Json.Arr(_bootstrap?["communities"]) is { } communities)
                    {
                        foreach (var current in communities)
                        {
                            if (Json.Int(current?["id"]) != communityId || current is not JsonObject value) continue;
                            value["name"] = updated?["name"]?.DeepClone() ?? value["name"]?.DeepClone();
                            value["description"] = updated?["description"]?.DeepClone() ?? value["description"]?.DeepClone();
                            value["accentColor"] = updated?["accentColor"]?.DeepClone() ?? value["accentColor"]?.DeepClone();
                            value["isDiscoverable"] = updated?["isDiscoverable"]?.DeepClone() ?? value["isDiscoverable"]?.DeepClone();
                            value["systemKey"] = updated?["systemKey"]?.DeepClone() ?? value["systemKey"]?.DeepClone();
                            // Icon has no fallback, so it becomes whatever the reply holds,
                            // including null when the reply omits it.
                            value["icon"] = updated?["icon"]?.DeepClone();
                            break;
                        }
                    }
                    // The visible name changes only if the user is still in the saved community.
                    if (communityId == _communityId) _vm.CommunityName = name.Text.Trim();
                    ToastSuccess("服务器设置已保存");
                }, primary: true);
                // Deletion is offered only to community managers, for any community other than id
                // 1 that has no systemKey.
                if (ManageCommunity && communityId != 1 && string.IsNullOrEmpty(Json.Str(community?["systemKey"])))
                    UiKit.Button(panel, Localization.T("删除服务器…"), DeleteCommunityAsync, primary: false);
            }
        }
        else if (page == Localization.T("社区身份组"))
        {
            await RenderScopedRolesAsync(panel, communityId);
        }
        else if (page == Localization.T("频道与分类"))
        {
            RenderCategoryManager(panel);
        }
        else if (page == Localization.T("成员"))
        {
            UiKit.Heading(panel, Localization.T("服务器成员"), _vm.Members.Count + Localization.T(" 位成员"));
            var filter = UiKit.Input(panel, Localization.T("搜索成员"), "", 60);
            var results = new StackPanel();
            panel.Children.Add(results);
            // Rebuilds the rows from scratch, keeping members whose display name, username or role
            // name contains the filter, ignoring case. An empty filter matches everyone.
            void Render()
            {
                results.Children.Clear();
                foreach (var member in _vm.Members.Where(item =>
                    item.DisplayName.Contains(filter.Text, StringComparison.OrdinalIgnoreCase) ||
                    item.Username.Contains(filter.Text, StringComparison.OrdinalIgnoreCase) ||
                    item.RoleName.Contains(filter.Text, StringComparison.OrdinalIgnoreCase)))
                    results.Children.Add(Row(FallbackText(member.DisplayName, member.Username, member.Initial), member.DisplayName,
                        member.Username + " · " + member.RoleName + " · " + member.StatusText));
            }
            // The list is re-rendered on every keystroke, with no debounce.
            filter.TextChanged += (_, _) => Render();
            Render();
        }
        else if (page == Localization.T("邀请管理"))
        {
            await RenderInvitesAsync(panel, communityId);
        }
        else if (page == Localization.T("平台身份组"))
        {
            UiKit.Heading(panel, Localization.T("平台身份组"), Localization.T("仅管理平台权限。当前服务器的身份组和姓名颜色请在社区身份组中修改。"));
            // The fetched roles replace the cached _bootstrap roles with a clone, so the cache
            // does not share nodes with the buttons' role objects.
            var roles = await _server!.QueryAsync("roles.getAll");
            _bootstrap["roles"] = roles?.DeepClone();
            UiKit.Button(panel, Localization.T("创建身份组"), () => CreateRoleAsync(communityId), true);
            // Null entries are skipped, which is why role can be dereferenced with ! in the click
            // handler.
            foreach (var role in Json.Arr(roles).Where(r => r is not null))
                UiKit.Button(panel, Json.Str(role?["name"]) + (Json.Bool(role?["isDefault"]) ? Localization.T(" · 默认身份组") : ""), () => OpenPlatformRoleAsync(role!), primary: false);
        }
        else if (page == Localization.T("自定义表情"))
        {
            await RenderEmojiManagementAsync(panel);
        }
        else if (page == Localization.T("平台管理"))
        {
            await RenderPlatformAsync(panel);
        }
    }
}
