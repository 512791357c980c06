// Left out of the build (see the README): copies of MainWindow members from MainWindow.ServerSubscriptions.cs
// that another file builds. Kept here unchanged so that no line of the first commit is lost.

namespace Cydario.Desktop;

public partial class MainWindow
{

    private void ApplyStructure(JsonNode? data)
    {
        _loadingChannels = true;
        try
        {
            int selected = _communityId;
            _vm.Communities.Clear();
            foreach (var c in Json.Arr(data?["communities"])) if (c != null) _vm.Communities.Add(CommunityItem.From(c));
            _allChannels.Clear(); _allChannels.AddRange(Json.Arr(data?["channels"]).Where(c => c != null).Select(c => c!.DeepClone()));
            if (selected > 0) CommunityList.SelectedItem = _vm.Communities.FirstOrDefault(c => c.Id == selected);
            RefreshNavigationBadges();
        }
        finally { _loadingChannels = false; }
    }

    private async Task RefreshStructureAsync()
    {
        _messagePages.Clear();

        if (_server?.Connected != true) return;
        ServerConnection connection = _server;
        if (await connection.QueryAsync("communities.sync") is not { } data || !ReferenceEquals(_server, connection)) return;
        foreach (string key in new[] { "communities", "channels", "categories", "channelPermissions" })
            _bootstrap[key] = data[key]?.DeepClone();
        ApplyStructure(data);
        if (_voice is { } activeVoice && !_allChannels.Any(c => Json.Int(c["id"]) == activeVoice.ChannelId)) await LeaveVoiceAsync(false);
        if (_channelId != 0 && !_allChannels.Any(c => Json.Int(c["id"]) == _channelId))
        {
            _settings.ChannelDrafts.Remove(_channelId);
            _settings.Drafts.Remove(_channelId);
            _channelId = 0; _threadId = 0; _loadGeneration++; _vm.Messages.Clear(); _threadMessages.Clear();
        }
        if (_communityId > 0)
        {
            var current = _vm.Communities.FirstOrDefault(c => c.Id == _communityId && c.IsMember);
            if (current is not null) { _vm.CommunityName = current.Name; _vm.CommunityDescription = current.Description; }
            else
            {
                _communityId = _vm.Communities.FirstOrDefault(c => c.IsMember)?.Id ?? 0;
                CommunityList.SelectedItem = _vm.Communities.FirstOrDefault(c => c.Id == _communityId);
            }
            LoadCommunityChannels();
        }
        RefreshMembers();
        RefreshVoiceLabels();
        foreach (var message in _vm.Messages) message.NameColor = MessageRoleColor(message.Data);
        RefreshComposerAccess();
    }

    private void Community_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingChannels || CommunityList.SelectedItem is not CommunityItem community) return;
        if (!community.IsMember)
        {
            if (Can("MANAGE_SETTINGS"))
            {
                SettingsOverlay.Visibility = Visibility.Visible;
                SettingsHeading.Text = T("管理员巡查");
                SettingsNavigation.Children.Clear();
                Safe(() => InspectCommunityAsync(community.Id));
            }
            else Notice(T("你尚未加入这个服务器，请使用邀请码加入。"));
            return;
        }
        _socialNavigationGeneration++;
        _communityId = community.Id;
        _settings.LastCommunity = community.Id;
        _settings.LastWorkspace = "server"; _settings.Save();
        SetHomeShell(false);
        CloseModal();
        _vm.CommunityName = community.Name;
        _vm.CommunityDescription = community.Description.Length > 0 ? community.Description : T("朋友们的聚集地");
        _vm.ChannelSectionLabel = T("频道");
        LoadCommunityChannels(); RefreshMembers();
        HomePanel.Visibility = Visibility.Collapsed;
        ChannelContent.Visibility = Visibility.Visible;
    }
}
