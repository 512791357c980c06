/*
 * Reorders a community's roles by drag and drop within a list box. A drop that passes every check
 * moves the dragged role id among the roles below the user's ceiling and sends the new order to
 * the server. It then refreshes the structure and re-renders the role settings.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using Cydario.Core;

namespace Cydario.Desktop;

public partial class MainWindow
{
    private async void CommunityRoleDrop(ListBox list, int communityId, int ceiling, JsonNode[] roles, DragEventArgs e)
    {
        e.Handled = true;
        // Every item's border is reset first, so drop highlighting is cleared even when the drop
        // is rejected below.
        foreach (var item in list.Items.Cast<ListBoxItem>()) ((Border)item.Content).BorderThickness = new Thickness(0);
        // The drop is ignored if the user has switched community, the payload is not a role id, no
        // list item is under the pointer, the target sits at or above the ceiling, or a role is
        // dropped onto itself.
        if (_communityId != communityId || !e.Data.GetDataPresent("CydarioCommunityRole") ||
            e.Data.GetData("CydarioCommunityRole") is not int source || e.OriginalSource is not DependencyObject element ||
            ItemsControl.ContainerFromElement(list, element) is not ListBoxItem target || target.Tag is not JsonNode targetRole ||
            Json.Int(targetRole["position"]) >= ceiling || source == Json.Int(targetRole["id"])) return;
        // Ids keep the order of the roles array, filtered to roles the user may move.
        var editable = roles.Where(r => Json.Int(r["position"]) < ceiling).Select(r => Json.Int(r["id"])).ToList();
        if (!editable.Remove(source)) return;
        var index = editable.IndexOf(Json.Int(targetRole["id"]));
        // Dropping on an item's lower half inserts after it. For example, with [5,7,9], dropping 9
        // low on 5 leaves [5,7], index 0 becomes 1, and the result is [5,9,7].
        if (e.GetPosition(target).Y > target.ActualHeight / 2) index++;
        editable.Insert(index, source);
        // The list stays disabled while the mutation runs and is re-enabled after Safe returns.
        list.IsEnabled = false;
        await Safe(async () =>
        {
            await _server.MutateAsync("communities.roles.reorder", new
            {
                communityId,
                roleIds = editable,
                positions = roles.Select(r => new { id = Json.Int(r["id"]), position = Json.Int(r["position"]) }).ToArray()
            });
            // Keeps the moved role selected after the refresh.
            _selectedScopedRole = source;
            await RefreshStructureAsync();
            if (_communityId == communityId) await RenderCommunitySettingsAsync(Localization.T("社区身份组"));
        }, false);
        list.IsEnabled = true;
    }
}
