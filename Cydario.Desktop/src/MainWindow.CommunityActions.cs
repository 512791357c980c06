/*
 * Community and platform actions on the main window, each sending a server mutation and then
 * updating local state or the UI. Marking a community read clears each channel's unread count and
 * mentions, then refreshes badges once at the end. The inspection actions leave inspection first
 * and reload the structure before showing settings or selecting the community.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using Cydario.Core;
using System.Runtime.InteropServices;
using System.Windows.Shell;
using static Cydario.Core.Json;

namespace Cydario.Desktop;

public partial class MainWindow : Window
{
    private async Task MarkCommunityReadAsync(CommunityItem community)
    {
        // Only non-DM channels of this community are included; ToArray takes a snapshot, so
        // changes to _allChannels during the awaits below don't affect the loop.
        var ids = _allChannels.Where(c => !Json.Bool(c["isDm"]) && Json.Int(c["communityId"]) == community.Id).Select(c => Json.Int(c["id"])).ToArray();
        foreach (var id in ids)
        {
            // Channels are marked one awaited call at a time; if a call throws, earlier channels
            // stay cleared and the rest keep their counts.
            await _server.MutateAsync("channels.markAsRead", new { channelId = id });
            _unread[id] = 0;
            _mentions.Remove(id);
            var item = _vm.Channels.FirstOrDefault(c => c.Id == id);
            if (item != null) item.Unread = "";
        }
        RefreshNavigationBadges();
    }

    private async Task SavePlatformSettingsAsync(TextBox name, TextBox description, Dictionary<string, CheckBox> flags)
    {
        var settings = new JsonObject { ["name"] = name.Text.Trim(), ["description"] = description.Text };
        // An unchecked or indeterminate (null) box is sent as false.
        foreach (var flag in flags) settings[flag.Key] = flag.Value.IsChecked.GetValueOrDefault();
        await _server.MutateAsync("others.updateSettings", settings);
        Notice(Localization.T("平台设置已保存。"));
    }

    private async Task OpenInspectedCommunitySettingsAsync()
    {
        await ExitInspectionAsync();
        await RefreshStructureAsync();
        ShowCommunitySettings("概览");
    }

    private async Task JoinInspectedCommunityAsync(int communityId)
    {
        await ExitInspectionAsync();
        await _server.MutateAsync("communities.joinAsAdmin", new { communityId });
        await RefreshStructureAsync();
        SettingsOverlay.Visibility = Visibility.Collapsed;
        // The lookup runs after the refresh so it finds the reloaded item; if the community is
        // absent, the selection becomes null.
        CommunityList.SelectedItem = _vm.Communities.FirstOrDefault(c => c.Id == communityId);
    }

}
