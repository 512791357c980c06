/*
 * Sends the checked permission keys as the community's default role permissions. It then refreshes
 * the structure and re-renders the role settings if that community is still selected.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using Cydario.Core;

namespace Cydario.Desktop;

public partial class MainWindow
{
    private async Task RenderCommunityRolesAsync(int communityId, Dictionary<string, CheckBox> checks)
    {
        await _server.MutateAsync("communities.roles.updateDefaults", new { communityId, permissions = checks.Where(item => item.Value.IsChecked == true).Select(item => item.Key).ToArray() });
        await RefreshStructureAsync();
        if (_communityId == communityId) await RenderCommunitySettingsAsync(Localization.T("社区身份组"));
    }
}
