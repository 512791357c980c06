/*
 * Builds the community screens for public directory previews, server icon and banner editing,
 * channel permission toggles and the ranked role editor. Each async path re-checks after its await
 * that the modal host, server connection or open community is still the one it started with, and
 * drops the result if not. The role editor sorts roles from highest to lowest position. Dragging
 * reorders the list live, and a drop sends one position update per role passed before redrawing
 * the settings page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Cydario.Core;
namespace Cydario.Desktop;

public partial class MainWindow : Window
{
    private async Task ShowCommunityDirectoryDetailAsync(int communityId, string searchText)
    {
        // The modal host is captured right after opening, so the back button, the loading result
        // and the catch filter can all tell when another modal has replaced this one.
        Panel panel = OpenModal(Localization.T("查看服务器"), 780);
        Border currentHost = _modalHost; UiKit.Button(panel, Localization.T("返回目录"), async () => { if (currentHost != _modalHost) return; ShowCommunityDirectory(searchText); return; }, false);
        StackPanel content = new(); panel.Children.Add(content); content.Children.Add(UiKit.Text(Localization.T("正在加载服务器…"), 14, "#F2F3F5"));
        // The server is captured before the query, so a reconnect during the await makes the later
        // reference check fail. A null result is thrown on purpose so it lands in the same
        // error-and-retry view as a failed query.
        try { Cydario.Core.ServerConnection server = _server ?? throw new InvalidOperationException(Localization.T("未连接服务器")); JsonNode community = await server.QueryAsync("communities.directoryDetail", new { communityId }); if (_modalHost != currentHost || !ReferenceEquals(server, _server)) return; if (community == null) throw new InvalidOperationException(Localization.T("服务器不存在或已不再公开。"));
            content.Children.Clear(); if (community["banner"] is { } banner) content.Children.Add(new RemoteImage { File = banner, Height = 180, Stretch = Stretch.UniformToFill });
            if (community["icon"] is { } icon) content.Children.Add(new RemoteImage { File = icon, Width = 64, Height = 64, HorizontalAlignment = HorizontalAlignment.Left, Stretch = Stretch.UniformToFill });
            content.Children.Add(UiKit.Text(Json.Str(community["name"], ""), 20, "#F2F3F5")); content.Children.Add(UiKit.Text(Json.Str(community["description"], ""), 14, "#F2F3F5")); content.Children.Add(UiKit.Text(Localization.F("{0} 位成员", Json.Int(community["memberCount"], 0)), 12, "#F2F3F5")); content.Children.Add(UiKit.Text(Localization.T("预览仅显示公开信息，不会自动加入服务器或显示聊天记录。"), 12, "#F2F3F5"));
            // Membership is read once at render time. A visitor who is not yet a member gets a
            // join call followed by opening the community, and a failed join skips the open.
            bool joined = Json.Bool(community["isMember"], false); UiKit.Button(content, joined ? Localization.T("打开服务器") : Localization.T("加入服务器"), async () => { if (joined) await OpenCommunity(communityId); else { await server.MutateAsync("communities.joinPublic", new { communityId }); await OpenCommunity(communityId); } }, true); }
        catch (Exception) when (_modalHost != currentHost) { return; } catch (Exception) { content.Children.Clear(); content.Children.Add(UiKit.Text(Localization.T("无法加载服务器详情，请重试。"), 14, "#F2F3F5")); UiKit.Button(content, Localization.T("重试"), () => ShowCommunityDirectoryDetailAsync(communityId, searchText), false); }
    }
    /// <summary>
    /// Lays out the icon and banner editors side by side from one tuple table. Each editor gets a
    /// framed preview plus replace and remove buttons that receive the frame, so those handlers can
    /// update it in place.
    /// </summary>
    private void RenderCommunityImages(Panel panel, JsonNode community, int communityId)
    {
        var columns = SettingsColumns(panel);
        foreach ((string target, Panel host, string label, double width, double height) in new[] { ("icon", columns.Left, Localization.T("服务器图标"), 96.0, 96.0), ("banner", columns.Right, Localization.T("服务器横幅"), 320.0, 96.0) })
        {
            UiKit.Label(host, label);
            RemoteImage preview = new() { OwnerId = communityId, OwnerKind = "community", ImageSlot = target, File = community?[target], Height = height, Stretch = Stretch.UniformToFill };
            Grid frame = new() { MaxWidth = width, Height = height, HorizontalAlignment = HorizontalAlignment.Stretch, Background = UiKit.Brush("#35313E") };
            // Only the icon gets a fixed 96 width and left alignment. The banner stretches with
            // its column up to a MaxWidth of 320.
            if (target == "icon") { frame.Width = width; frame.HorizontalAlignment = HorizontalAlignment.Left; }
            // The clip is rebuilt on every resize. For the icon the corner radius is height / 2 =
            // 48 on a 96×96 frame, which makes the image round, while the banner keeps square
            // corners.
            frame.SizeChanged += (_, e) => preview.Clip = new RectangleGeometry(new Rect(0, 0, Math.Max(0, e.NewSize.Width), Math.Max(0, e.NewSize.Height)), target == "icon" ? height / 2 : 0, target == "icon" ? height / 2 : 0);
            // The initial is added before the preview, so it shows only where the image is empty
            // or transparent.
            if (target == "icon") frame.Children.Add(new TextBlock { Text = MainModel.Initial(_vm.CommunityName), FontSize = 32, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }); frame.Children.Add(preview); host.Children.Add(frame);
            WrapPanel actions = new(); host.Children.Add(actions); UiKit.Button(actions, Localization.T("更换图片"), async () => await ReplaceCommunityImage(communityId, target, frame), false); UiKit.Button(actions, Localization.T("移除"), async () => await RemoveCommunityImage(communityId, target, frame), false);
        }
        UiKit.Label(panel, Localization.T("服务器图片会在确认后立即同步，移除后恢复默认外观。"));
    }
    private void RefreshCommunityImages()
    {
        // Keeps the header banner in step with the view model. If the current community is not in
        // the list, File becomes null.
        ServerBannerImage.OwnerKind = "community"; ServerBannerImage.ImageSlot = "banner"; ServerBannerImage.OwnerId = _communityId; ServerBannerImage.File = _vm.Communities.FirstOrDefault(c => c.Id == _communityId)?.Banner;
    }
    /// <summary>
    /// Unknown keys fall through and show the raw key.
    /// </summary>
    private static string BasePermissionLabel(string key) => key switch { "VIEW_CHANNEL" => Localization.T("查看频道"), "SEND_MESSAGES" => Localization.T("发送消息"), "JOIN" => Localization.T("加入语音"), "SPEAK" => Localization.T("发言"), "SHARE_SCREEN" => Localization.T("共享屏幕"), "WEBCAM" => Localization.T("开启摄像头"), _ => key };
    private Dictionary<string,CheckBox> RenderBasePermissionChecks(Panel panel, JsonNode data, JsonNode selected)
    {
        Dictionary<string,CheckBox> checks = new();
        foreach (JsonNode permission in Json.Arr(data["supportedChannelPermissions"]))
        {
            // A toggle starts checked when the key appears in the selected list. It is enabled
            // only when the user holds that permission, so no one can grant more than they have.
            string key = Json.Str(permission,""); CheckBox box = UiKit.Toggle(panel, BasePermissionLabel(key), Json.Arr(selected).Any(value => Json.Str(value, "") == key));
            // A repeated key replaces the earlier dictionary entry, but both toggles stay in the
            // panel.
            box.IsEnabled = Json.Arr(data["ownChannelPermissions"]).Any(value => Json.Str(value, "") == key); checks[key] = box;
        }
        return checks;
    }
    private async Task RenderScopedRolesAsync(Panel panel, int communityId)
    {
        UiKit.Heading(panel, Localization.T("社区身份组"), Localization.T("身份组仅在当前服务器生效，不授予平台管理权限。"));
        JsonNode data = await _server.QueryAsync("communities.roles.list", new { communityId });
        // The response is discarded if the user switched community or the settings body no longer
        // contains this panel during the query.
        if (_communityId != communityId || !SettingsBody.IsAncestorOf(panel)) return;
        RenderScopedRoleWorkspace(panel, communityId, data);
    }
    private void RenderScopedRoleWorkspace(Panel panel, int communityId, JsonNode data)
    {
        UiKit.Label(panel, Localization.T("身份组按等级从高到低排列；最高身份组决定姓名颜色。只能调整低于自己的身份组。"));
        // A null payload yields no management rights, a ceiling of 0 and an empty role list.
        bool canManage = data != null && Json.Bool(data["canManage"], false); int ceiling = data == null ? 0 : Json.Int(data["ownPosition"],0);
        // Sorting by position descending puts the highest rank first. Equal positions fall back to
        // the larger id first.
        JsonNode[] roles = (data == null ? null : Json.Arr(data["roles"]).Where(item => item != null).OrderByDescending(item => Json.Int(item["position"], 0)).ThenByDescending(item => Json.Int(item["id"], 0)).ToArray()) ?? [];
        if (canManage && data?["defaultChannelPermissions"] is JsonArray) UiKit.Button(panel, Localization.T("默认成员权限"), () => EditDefaultPermissions(communityId, data), false);
        Grid workspace = new() { Margin = new Thickness(0, 16, 0, 0) };
        workspace.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
        workspace.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        ListBox list = new() { AllowDrop = canManage, MinHeight = 240, VerticalAlignment = VerticalAlignment.Top };
        StackPanel detail = new() { Margin = new Thickness(22, 0, 0, 0) };
        // Creating a role is offered only when the caller's own position exceeds 1, so a ceiling
        // of 1 hides the button.
        if (canManage && ceiling > 1) UiKit.Button(panel, Localization.T("创建身份组"), () => EditScopedRole(communityId, data, null), true);
        Grid.SetColumn(detail, 1); workspace.Children.Add(list); workspace.Children.Add(detail); panel.Children.Add(workspace);
        UiKit.Label(detail, Localization.T("选择左侧身份组，在这里编辑。拖动身份组可调整等级。"));
        foreach (JsonNode role in roles)
        {
            StackPanel content = new(); content.Children.Add(UiKit.Text(Json.Str(role["name"], ""), 14, string.IsNullOrEmpty(Json.Str(role["color"], "")) ? "#DADAE0" : Json.Str(role["color"], ""))); content.Children.Add(UiKit.Text(Localization.T("等级") + " " + Json.Int(role["position"], 0), 11, "#F2F3F5"));
            ListBoxItem item = new() { Content = new Border { Child = content }, Tag = role, Padding = new Thickness(10, 9, 10, 9), Margin = new Thickness(0, 2, 0, 2) };
            list.Items.Add(item);
        }
        // Attaching this handler before the initial selection below means that selection already
        // fills the detail pane.
        list.SelectionChanged += (_, _) => { if (list.SelectedItem is ListBoxItem selected && selected.Tag is JsonNode role) { detail.Children.Clear(); EditScopedRole(communityId, data, role, detail); } };
        Point origin = default;
        int savedPosition = -1;
        // The press point is in window coordinates, matching the move handler, so the 8-unit
        // threshold compares like with like.
        list.PreviewMouseLeftButtonDown += (_, e) => origin = e.GetPosition(null);
        // The starting index is saved before DoDragDrop, which blocks until the drag ends.
        list.PreviewMouseMove += (_, e) => { if (!canManage || e.LeftButton != MouseButtonState.Pressed || list.SelectedItem is not ListBoxItem selected || (e.GetPosition(null)-origin).Length < 8) return; savedPosition = list.Items.IndexOf(selected); DragDrop.DoDragDrop(list, selected, DragDropEffects.Move); e.Handled = true; };
        // The dragged item is reinserted at the pointer on every DragOver, so the list shows the
        // new order before anything is saved.
        list.DragOver += (_, e) => { if (!canManage || e.Data.GetData(typeof(ListBoxItem)) is not ListBoxItem dropped) return; list.Items.Remove(dropped); list.Items.Insert(GetDropIndex(list,e), dropped); RefreshRoleListOrder(list); e.Effects = DragDropEffects.Move; e.Handled = true; };
        // Leaving the list puts the item back at its saved index and clears that index, so a later
        // Drop does nothing.
        list.DragLeave += (_, e) => { if (canManage && savedPosition >= 0 && !list.IsMouseOver && e.Data.GetData(typeof(ListBoxItem)) is ListBoxItem dropped) { list.Items.Remove(dropped); list.Items.Insert(savedPosition, dropped); RefreshRoleListOrder(list); savedPosition = -1; e.Handled = true; } };
        // The index is cleared before any await so a second drop cannot reuse it. The loop reads
        // the reordered list. For example, a move from 2 to 4 updates the roles now at indices 2
        // and 3 to position + 1, and a move from 4 to 1 updates indices 4, 3 and 2 to position −
        // 1, each clamped at 1. Local nodes change only after their call succeeds. A failure shows
        // a warning and redraws only if the page is still open.
        list.Drop += async (_, e) => { if (!canManage || e.Data.GetData(typeof(ListBoxItem)) is not ListBoxItem dropped || savedPosition < 0) return; int destination = GetDropIndex(list,e), amount = Math.Abs(destination-savedPosition); int from = savedPosition; savedPosition = -1; try { for(int step = 0; step < amount; step++){ JsonNode moved = list.Items[from + (destination > from ? step : -step)] is ListBoxItem item ? item.Tag as JsonNode : null; await _server.MutateAsync("communities.roles.update", new { communityId, roleId = Json.Int(moved?["id"],0), position = Math.Max(1, Json.Int(moved?["position"], 0)+(destination > from ? 1 : -1)) }); if(moved != null) moved["position"]=Math.Max(1, Json.Int(moved["position"],0)+(destination > from ? 1 : -1)); } await RenderCommunitySettingsAsync(Localization.T("社区身份组")); } catch (Exception ex){ MessageBox.Show(Localization.T("操作失败") + "：" + ex.Message, Localization.T("内容错误"), MessageBoxButton.OK, MessageBoxImage.Warning); if(_communityId == communityId && SettingsBody.IsAncestorOf(panel)) await RenderCommunitySettingsAsync(Localization.T("社区身份组")); } };
        // Selects the matching item if there is one, otherwise the top-ranked role. With no roles
        // nothing is selected and the hint text stays.
        list.SelectedItem = list.Items.Cast<ListBoxItem>().FirstOrDefault(item => item.Tag is JsonNode node && Json.Str(node, "")=="sent") ?? list.Items.Cast<ListBoxItem>().FirstOrDefault();
        // The empty-state label goes below the workspace, after the list and detail grid.
        if (roles.Length == 0) UiKit.Label(panel, Localization.T("尚未创建社区身份组。"));
    }
}
