/*
 * Builds the community role screen inside the settings panel: a ranked role list beside a detail
 * area, move and refresh buttons, a status line and a detached default-permissions control. Every
 * action is gated by local predicates that re-read whether the panel is still shown in the same
 * scope and whether role authority still holds, so late callbacks do nothing once the user has
 * moved on. The captured state (roles, ceiling, busy, needsRefresh, the selection flags) is read
 * by UpdateControlState, which must run after any change to it to keep the buttons in step. The
 * first UpdateAsync finishes before the layout grid and the selection handler are attached.
 */
using System.Text.Json.Nodes;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows;
using Cydario.Core;
using static Cydario.Core.Json;
using static Cydario.Core.Localization;

namespace Cydario.Desktop;

public partial class MainWindow
{
    private async Task ShowRolesAsync(JsonNode data, JsonNode? selected = null)
    {
        // Claims a new settings generation before any await; the method returns at once when the
        // settings context is no longer current.
        var generation = ++_serverSettingsGeneration;
        if (generation != _serverSettingsGeneration || !SettingsContextCurrent)
        {
            return;
        }
        var communityId = Json.Int(data["id"]);
        var scope = CaptureSurfaceContext();
        var panel = SettingsPanel();
        var canManage = CommunityPermission("MANAGE_ROLES");
        var api = new ManagementApi(this, panel, scope,
            () => communityId, [..MutationGuardsFor(MutationNativeScope.Community, communityId)],
            SettingsChangeScope(), "SERVER_SETTINGS");
        // Set to true only by RevokeAuthorityIfChanged and never cleared here, so lost authority
        // stays lost until the screen is rebuilt.
        var authorityRevoked = false;
        // True only when data is the very community object currently loaded in the same scope;
        // only then is the live permission re-read on each check, otherwise canManage as captured
        // at open decides alone.
        var liveWorkspace = scope.SameScope(this) &&
            ReferenceEquals(_community, data) && Json.Int(_community?["id"]) == communityId;
        // The panel counts as current only while it is still a descendant of the visible settings
        // body in the captured scope.
        bool SurfaceCurrent() => scope.SameScope(this) && SettingsContextCurrent && SettingsOverlay.IsVisible &&
            SettingsBody.IsAncestorOf(panel);
        bool RoleAuthority() => canManage && !authorityRevoked &&
            (!liveWorkspace || CommunityPermission("MANAGE_ROLES"));
        bool Authorized() => SurfaceCurrent() && RoleAuthority();
        bool DefaultsAvailable() => RoleAuthority() && data?["defaultChannelPermissions"] is JsonArray;
        bool DefaultsAuthorized() => SurfaceCurrent() && DefaultsAvailable();
        Task Recover()
        {
            // Authorization is tested again after MayLeaveSettings, so a state change during that
            // call stops the render.
            if (DefaultsAuthorized() && MayLeaveSettings() && DefaultsAuthorized())
            {
                RenderDefaultMemberPermissions(communityId, data, null, null, null, null);
            }
            return Task.CompletedTask;
        }
        JsonNode[] roles = [];
        var ceiling = 0;
        var busy = false;
        var needsRefresh = false;
        // Set around programmatic selection changes so the SelectionChanged handler ignores them
        // instead of treating them as user picks.
        var restoringSelection = false;
        ListBoxItem? shownRole = null;
        var list = new ListBox
        {
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
        };
        var detail = new StackPanel { VerticalAlignment = VerticalAlignment.Top };
        // Clears the selection and the detail, then calls EditScopedRole with a null role; the
        // flag keeps the cleared selection from reaching the SelectionChanged handler.
        Task CloseRecovery()
        {
            if (!Authorized() || !MayLeaveSettings() || !Authorized())
            {
                return Task.CompletedTask;
            }
            restoringSelection = true;
            list.SelectedItem = null;
            restoringSelection = false;
            shownRole = null;
            detail.Children.Clear();
            EditScopedRole(communityId, data, null, detail, null,
                () => ceiling, RoleAuthority);
            UpdateControlState();
            return Task.CompletedTask;
        }
        var defaults = Button(panel, leaveDefaults: true, action: () =>
            {
                RenderDefaultMemberPermissions(communityId, data, null, null, null, null);
                return Task.CompletedTask;
            });
        // Taken out of the panel's children and wired in only as a settings recovery and change
        // control; UpdateControlState still drives its visibility.
        panel.Children.Remove(defaults);
        MarkSettingsRecoveryControl(defaults, Recover);
        SettingsChangeControl(defaults);
        var moves = new WrapPanel { Visibility = canManage ? Visibility.Visible : Visibility.Collapsed };
        panel.Children.Add(moves);
        var up = Button(moves, T("移到上级"), () => MoveAsync(-1), false);
        var down = Button(moves, T("移到下级"), () => MoveAsync(1), false);
        var refresh = Button(moves, T("刷新"), UpdateAsync, false);
        System.Windows.Controls.Button? create = null;
        var status = Text("");
        panel.Children.Add(status);
        await UpdateAsync();
        if (!Authorized())
        {
            return;
        }
        // The same checks as SurfaceCurrent plus the defaults data check, without the role
        // authority already tested just above.
        if (scope.SameScope(this) && SettingsContextCurrent &&
            SettingsOverlay.IsVisible && SettingsBody.IsAncestorOf(panel) && DefaultsAvailable())
        {
            RenderDefaultMemberPermissions(communityId, data, null, null, null, null);
        }

        var workspace = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MinHeight = 0,
            ColumnDefinitions = { new ColumnDefinition(), new ColumnDefinition() },
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto },
            },
        };
        panel.Children.Add(workspace);
        // Switches layout by the grid's own width: below 560 the detail moves under the list in
        // one column and the list is capped at 180 high; at 600, for example, the list column is
        // 190 wide and the detail fills the rest.
        workspace.SizeChanged += (_, _) =>
        {
            var vertical = workspace.ActualWidth < 560;
            workspace.ColumnDefinitions[0].Width = vertical
                ? new GridLength(1, GridUnitType.Star) : new GridLength(190);
            workspace.ColumnDefinitions[1].Width = vertical
                ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
            Grid.SetRow(detail, vertical ? 1 : 0);
            Grid.SetColumn(detail, vertical ? 0 : 1);
            detail.Margin = vertical ? new Thickness(0, 20, 0, 0) : new Thickness(24, 0, 0, 0);
            list.MinHeight = vertical ? 0 : 240;
            list.MaxHeight = vertical ? 180 : double.PositiveInfinity;
        };
        // Side-by-side placement until the first SizeChanged event repositions the detail.
        Grid.SetRow(list, 0); Grid.SetColumn(list, 0);
        Grid.SetRow(detail, 0); Grid.SetColumn(detail, 1);
        workspace.Children.Add(list);
        workspace.Children.Add(detail);
        // Appends one item per role without clearing the list; each item keeps its role node in
        // Tag, which SelectedId and ShowSelectedRole read back. A role with no color falls back to
        // a fixed light shade.
        void RenderRoles()
        {
            foreach (var r in roles)
            {
                var item = new StackPanel();
                var name = Text(Json.Str(r["name"]), 14,
                    string.IsNullOrEmpty(Json.Str(r["color"])) ? "#DADAE0" : Json.Str(r["color"]));
                name.TextWrapping = TextWrapping.Wrap;
                name.TextTrimming = TextTrimming.CharacterEllipsis;
                name.ToolTip = Json.Str(r["name"]);
                item.Children.Add(name);
                item.Children.Add(Text(T("等级") + " " + Json.Int(r["position"]),
                    11, "#F2F3F5"));
                list.Items.Add(new ListBoxItem
                {
                    Content = new Border { Child = item },
                    Tag = r,
                    Padding = new Thickness(10, 9, 10, 9),
                    Margin = new Thickness(0, 2, 0, 2),
                });
            }
        }
        // Only roles whose position is strictly below the ceiling can be reordered, kept in the
        // order of the roles array; with no authority the result is empty, which disables both
        // move buttons.
        int[] OrderableIds()
        {
            if (!RoleAuthority()) return [];
            return [.. roles.Where(role => Json.Int(role["position"]) < ceiling)
                .Select(role => Json.Int(role["id"]))];
        }
        int SelectedId()
        {
            // Returns 0 when nothing is selected or the item carries no role node.
            return (list.SelectedItem as ListBoxItem)?.Tag is JsonNode role ? Json.Int(role["id"]) : 0;
        }
        void UpdateControlState()
        {
            var ordered = OrderableIds();
            // The index is -1 when the selected role is not orderable. With ordered ids [7, 4, 9],
            // selecting 4 gives index 1 and enables both moves; selecting 9 gives 2, so down stays
            // disabled because 2 is not below 2.
            var index = Array.IndexOf(ordered, SelectedId());
            var authorized = RoleAuthority();
            defaults.Visibility = DefaultsAvailable()
                ? Visibility.Visible : Visibility.Collapsed;
            moves.Visibility = authorized ? Visibility.Visible : Visibility.Collapsed;
            up.IsEnabled = !busy && !needsRefresh && index > 0;
            down.IsEnabled = !busy && !needsRefresh && index >= 0 && index < ordered.Length - 1;
            list.AllowDrop = authorized && !busy && !needsRefresh;
            refresh.Visibility = authorized && needsRefresh
                ? Visibility.Visible : Visibility.Collapsed;
            refresh.IsEnabled = !busy;
            // The detail stays disabled while busy or stale, and for good once authority is
            // revoked.
            detail.IsEnabled = !authorityRevoked && !busy && !needsRefresh;
            if (create != null)
            {
                create.Visibility = authorized
                    ? Visibility.Visible : Visibility.Collapsed;
                create.IsEnabled = authorized && ceiling > 1 && !busy && !needsRefresh;
            }
        }
        void RevokeAuthorityIfChanged()
        {
            // Acts only on a current surface for someone who held MANAGE_ROLES at open and no
            // longer does, and only the first time.
            if (!SurfaceCurrent() || authorityRevoked || !canManage || CommunityPermission("MANAGE_ROLES"))
            {
                return;
            }
            authorityRevoked = true;
            status.Text = T("你的身份组管理权限已改变，请重新打开设置。");
            UpdateControlState();
        }
        void ShowSelectedRole()
        {
            shownRole = list.SelectedItem as ListBoxItem;
            detail.Children.Clear();
            if (shownRole?.Tag is not JsonNode role)
            {
                return;
            }

            _selectedScopedRole = Json.Int(role["id"]);
            // Roles at or above the ceiling get a read-only heading and notice instead of the
            // editor.
            if (RoleAuthority() && Json.Int(role["position"]) < ceiling)
            {
                EditScopedRole(communityId, data, role, detail, null,
                    () => ceiling, RoleAuthority);
                return;
            }

            // The read-only path advances the form generation and records the current inputs
            // itself.
            _settingsFormGeneration++;
            Heading(detail, Json.Str(role["name"]));
            Label(detail, T("只能管理低于自己的身份组。"));
            RememberCommunitySettingsInputs();
        }
        list.SelectionChanged += (_, _) =>
        {
            // Ignores programmatic restores, items without a role node and reselecting the role
            // already shown.
            if (restoringSelection || list.SelectedItem is not ListBoxItem selected ||
                selected.Tag is not JsonNode || ReferenceEquals(selected, shownRole))
            {
                return;
            }
            // When leaving the current form is refused, the selection snaps back to the shown role
            // under the flag, so this handler is not re-entered by the restore.
            if (!MayLeaveSettings())
            {
                restoringSelection = true;
                list.SelectedItem = shownRole;
                restoringSelection = false;
                return;
            }
            ShowSelectedRole();
            UpdateControlState();
        };
    }
}
