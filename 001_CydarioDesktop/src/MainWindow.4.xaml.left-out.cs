// Left out of the build (see the README): MainWindow members from MainWindow.4.xaml.cs that nothing calls and that
// need more than small mends (names no file holds). Kept here unchanged so that no line of the first commit is lost.
using System.Buffers;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Interop;
using Cydario.Core;
using Cydario.Core.Media;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Cydario.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Two modes: with no callbacks it reads and writes through the server's category endpoints and
    /// sends the account id as expectedId; with query and save it uses those callbacks, sends the
    /// community id instead and adds the loaded revision.
    /// </summary>
    private async Task ShowCategoryPermissionsAsync(
        int categoryId,
        string name,
        Func<Task<JsonNode?>>? query = null,
        Func<JsonObject, Task>? save = null)
    {
        // Hides the settings overlay so the drawer opened next is not covered.
        SettingsOverlay.Visibility =
            Visibility.Collapsed;
        var panel = OpenDrawer(
            Localization.T("分类权限") + " · " + name,
            "details");
        // Drawer generation, connection, account and community are captured for PanelCurrent,
        // which every post-await step consults before touching the panel.
        var generation = _drawerGeneration;
        var connection = _server;
        var account = _ownId;
        var community = _communityId;
        UiKit.Label(
            panel,
            Localization.T("加载中…"));
        JsonNode data;
        JsonObject template;
        try
        {
            // A null reply and a reply without a template object both become an IOException, so
            // both reach the same retry view.
            data = (query == null
                ? await connection.QueryAsync(
                    "categories.getPermissions",
                    new { categoryId })
                : await query())
                    ?? throw new IOException(
                        Localization.T(
                            "无法加载分类权限。"));
            // The template is deep-cloned, giving a detached copy whose nodes can be read and
            // cloned further on their own.
            template = data["template"]?.DeepClone()
                as JsonObject
                ?? throw new IOException(
                    Localization.T(
                        "无法加载分类权限。"));
        }
        catch (Exception)
        {
            // A drawer that was closed or replaced during the load gets no error view.
            if (!PanelCurrent())
                return;
            panel.Children.Clear();
            UiKit.Label(
                panel,
                Localization.T("无法加载分类权限。"));
            // Retry reruns the whole method with the same arguments, opening a fresh drawer and
            // generation.
            UiKit.Button(
                panel,
                Localization.T("重试"),
                async () => await ShowCategoryPermissionsAsync(
                    categoryId,
                    name,
                    query,
                    save),
                false);
            return;
        }
        if (!PanelCurrent())
            return;
        panel.Children.Clear();
        UiKit.Heading(
            panel,
            Localization.T("分类权限"),
            Localization.T(
                "已同步的频道会随分类权限更新；独立频道保留自己的设置。"));
        var privateChannel = UiKit.Toggle(
            panel,
            Localization.T("默认设为私密频道"),
            Json.Bool(template["private"], false));
        // The selected index of this list is also the index into template["targets"]: 0 @everyone,
        // 1 community roles, 2 members and, only before legacy migration, 3 legacy roles.
        var kinds = Json.Bool(
            data["legacyRolesMigrated"],
            false)
            ? new[]
            {
                "@everyone",
                Localization.T("社区身份组"),
                Localization.T("成员")
            }
            : new[]
            {
                "@everyone",
                Localization.T("社区身份组"),
                Localization.T("成员"),
                Localization.T("旧平台身份组")
            };
        var kind = UiKit.Select(
            panel,
            Localization.T("权限对象"),
            kinds,
            kinds[0]);
        var target = new ComboBox();
        panel.Children.Add(target);
        var checks = new StackPanel();
        panel.Children.Add(checks);
        // A permission with a string state gives an enabled toggle, checked only for "Allow"; a
        // missing or non-string state gives a disabled toggle, with the second argument true.
        // States are read from the selected kind's object, so the target choice does not change
        // which object is read.
        void renderChecks()
        {
            checks.Children.Clear();
            var snapshot =
                template["targets"]?[kind.SelectedIndex]?[
                    "permissions"] as JsonObject;
            foreach (var permission in _communityPermissionOrder)
            {
                var node = snapshot?[permission];
                string? state = null;
                var selected = node is JsonValue value &&
                    value.TryGetValue<string>(out state);
                var toggle = DisplayUi.DisabledToggle(
                    PermissionLabels[permission],
                    !selected || state == "Allow");
                toggle.IsEnabled = selected;
                checks.Children.Add(toggle);
            }
        }
        // Refills targets from the kind's values array and selects the first one, which leaves no
        // selection when the array is empty.
        void renderTargets()
        {
            target.ItemsSource =
                template["targets"]?[kind.SelectedIndex]?["values"]
                    as JsonArray;
            target.SelectedIndex = 0;
            renderChecks();
        }
        kind.SelectionChanged += (_, _) => renderTargets();
        target.SelectionChanged += (_, _) => renderChecks();
        renderTargets();
        // Each category channel is listed with whether it follows the category or keeps its own
        // permissions.
        foreach (
            var channel in
            Json.Arr(data["channels"])
                .OfType<JsonObject>())
            UiKit.Label(
                panel,
                Json.Str(channel["name"], "") +
                    " · " +
                    (Json.Bool(channel["synced"], false)
                        ? Localization.T("与分类同步")
                        : Localization.T("独立权限")));
        UiKit.Button(
            panel,
            Localization.T("保存权限"),
            async () =>
        {
            // A save clicked after the drawer went stale does nothing.
            if (!PanelCurrent())
                return;
            JsonObject? targetValue;
            // Members need a concrete target: either a FlexibleSetting item or an item whose text
            // form is a non-negative integer, such as a JSON number 42 giving id 42; the id must
            // then match an entry in the members values array.
            if (kind.SelectedIndex == 2)
            {
                var selected = target.SelectedItem as FlexibleSetting;
                var generic = 0;
                if (selected is null &&
                    !int.TryParse(
                        Convert.ToString(
                            target.SelectedItem,
                            CultureInfo.InvariantCulture),
                        NumberStyles.None,
                        CultureInfo.InvariantCulture,
                        out generic))
                {
                    Notice(
                        Localization.T("缺少权限目标。"),
                        NoticeKind.Error);
                    return;
                }
                var id = selected?.Id ?? generic;
                var entries = template["targets"]?[2]
                    ?["values"] as JsonArray;
                var entry = entries?.OfType<JsonObject>()
                    .FirstOrDefault(candidate => Json.Int(
                        candidate["id"],
                        0) == id);
                if (entry is null)
                {
                    Notice(
                        Localization.T("缺少权限目标。"),
                        NoticeKind.Error);
                    return;
                }
                targetValue = new JsonObject
                {
                    ["kind"] = kind.SelectedIndex,
                    ["id"] = id
                };
                // A positive revision on the matched entry is copied along with the target.
                if (Json.Int(entry["revision"], 0) > 0)
                    targetValue["revision"] =
                        entry["revision"]!.DeepClone();
            }
            else
            {
                // Non-member kinds send id 0 for @everyone and 1 for every other kind, legacy
                // roles included.
                targetValue = new JsonObject
                {
                    ["kind"] = kind.SelectedIndex,
                    ["id"] = kind.SelectedIndex == 0 ? 0 : 1
                };
            }
            // Built from the loaded template rather than from the toggles: string states become
            // "Allow" or "Inherit" (a "Deny" becomes "Inherit"), and missing or non-string nodes
            // are copied as they are, null when absent.
            var currentTarget = template["targets"]?[
                kind.SelectedIndex] as JsonObject;
            var currentPermissions = currentTarget?[
                "permissions"] as JsonObject;
            var permissions = new JsonObject();
            foreach (var permission in
                _communityPermissionOrder)
            {
                var node = currentPermissions?[permission];
                if (node is not JsonValue value ||
                    !value.TryGetValue<string>(out var state))
                {
                    permissions[permission] =
                        node?.DeepClone();
                    continue;
                }
                permissions[permission] =
                    state == "Allow"
                        ? "Allow"
                        : "Inherit";
            }
            var input = new JsonObject
            {
                ["categoryId"] = categoryId,
                ["expectedId"] = query == null
                    ? account
                    : community,
                ["template"] = new JsonObject
                {
                    ["target"] = targetValue,
                    ["private"] = privateChannel.IsChecked == true,
                    ["permissions"] = permissions
                }
            };
            // Only callback mode sends the revision read at load time.
            if (query != null)
                input["expectedRevision"] =
                    data["revision"]?.DeepClone();
            try
            {
                if (save == null)
                    await connection.MutateAsync(
                        "categories.updatePermissions",
                        input);
                else
                    await save(input);
            }
            catch (Exception exception)
            {
                // A failed save leaves the drawer as it is and only raises an error notice.
                Notice(
                    exception.Message,
                    NoticeKind.Error);
                return;
            }
            if (!PanelCurrent())
                return;
            Notice(
                Localization.T("分类权限已保存"),
                NoticeKind.Success);
            try
            {
                // Direct mode reopens the community permissions view; callback mode reruns the
                // query and discards its result.
                if (query == null)
                    await ShowCommunityPermissionsAsync(
                        community);
                else
                    await query();
            }
            catch (Exception exception)
            {
                if (!PanelCurrent())
                    return;
                Notice(
                    exception.Message,
                    NoticeKind.Error);
                return;
            }
            if (!PanelCurrent())
                return;
        }, true);
        // The panel is current only while the details drawer from this generation is open and the
        // connection object, account and community are all unchanged.
        bool PanelCurrent() =>
            _drawer?.Tag as string == "details" &&
            _drawerGeneration == generation &&
            ReferenceEquals(_server, connection) &&
            _ownId == account &&
            _communityId == community;
    }
}
