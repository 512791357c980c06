/*
 * Handles editing of community roles: clearing the colour box, filling permission checkboxes from
 * a preset template, saving a role, and deleting one after confirmation. Save and delete both call
 * a server mutation, refresh the structure, and re-render the role settings only if the same
 * community is still selected. The two checkbox dictionaries hold community permissions and
 * channel permissions, keyed by permission name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using Cydario.Core;

namespace Cydario.Desktop;

public partial class MainWindow
{
    private Task RenderCommunityRoleBucketAsync(TextBox color)
    {
        color.Text = "";
        return Task.CompletedTask;
    }
    private Task ApplyPreset(JsonObject template, Dictionary<string, CheckBox> checks, Dictionary<string, CheckBox> baseChecks)
    {
        // A box is checked only if its key appears as a string in the template's list, so keys
        // missing from the template are unchecked.
        foreach (var entry in checks) entry.Value.IsChecked = Json.Arr(template["permissions"]).Any(item => Json.Str(item, "") == entry.Key);
        foreach (var entry in baseChecks) entry.Value.IsChecked = Json.Arr(template["channelPermissions"]).Any(item => Json.Str(item, "") == entry.Key);
        return Task.CompletedTask;
    }
    private async Task SaveCommunityRoleAsync(int communityId, int ceiling, JsonNode? role, JsonNode data, TextBox name, TextBox position, TextBox color, CheckBox hoist, CheckBox mentionable, Dictionary<string, CheckBox> checks, Dictionary<string, CheckBox> baseChecks)
    {
        // The position must be between 1 and ceiling minus 1. With a ceiling of 10, 10 is rejected
        // and 9 is accepted.
        if (!int.TryParse(position.Text, out var value) || value < 1 || value >= ceiling) throw new ArgumentException(Localization.T("身份组层级必须低于你自己的最高身份组。"));
        var payload = new JsonObject { ["communityId"] = communityId, ["name"] = name.Text.Trim(), ["color"] = color.Text.Trim(), ["position"] = value, ["hoist"] = hoist.IsChecked == true, ["mentionable"] = mentionable.IsChecked == true };
        payload["permissions"] = Json.Node(checks.Where(item => item.Value.IsChecked == true).Select(item => item.Key).ToArray());
        // A null role means a new role, so roleId is only sent with an update, and the mutation
        // name is chosen the same way.
        if (role is not null) payload["roleId"] = Json.Int(role["id"]);
        // Channel permissions are sent only when the server data lists supported channel
        // permissions as an array.
        if (data["supportedChannelPermissions"] is JsonArray) payload["channelPermissions"] = Json.Node(baseChecks.Where(item => item.Value.IsChecked == true).Select(item => item.Key).ToArray());
        await _server.MutateAsync(role is null ? "communities.roles.create" : "communities.roles.update", payload);
        await RefreshStructureAsync();
        if (_communityId == communityId) await RenderCommunitySettingsAsync(Localization.T("社区身份组"));
    }
    private Task DeleteCommunityRoleAsync(int communityId, JsonNode role, int roleId)
    {
        // The returned task completes at once. The delete, drawer close and refresh happen later,
        // inside the confirmation callback.
        ConfirmAction(Localization.T("删除身份组"), Json.Str(role["name"], ""), async () =>
        {
            await _server.MutateAsync("communities.roles.delete", new { communityId, roleId }); CloseDrawer(); await RefreshStructureAsync();
            if (_communityId == communityId) await RenderCommunitySettingsAsync(Localization.T("社区身份组"));
        });
        return Task.CompletedTask;
    }
}
