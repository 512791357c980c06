using System;
using System.Collections.Generic;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Interop;
using Cydario.Core;
using Cydario.Core.Media;
using static Cydario.Core.Localization;

namespace Cydario.Desktop;

public partial class MainWindow : Window
{
    private async Task SubscribeAsync(ServerConnection connection)
    {
        await Task.WhenAll(
        connection.SubscribeAsync("messages.onNew", n => Ui(() => OnMessage(n, false))),
        connection.SubscribeAsync("messages.onUpdate", n => Ui(() => OnMessage(n, true))),
        connection.SubscribeAsync("messages.onThreadReplyCountUpdate", n => Ui(() => { if (Json.Int(n, "messageId") == _threadId) LoadThreadAsync(); })),
        connection.SubscribeAsync("categories.onCreate", _ => Ui(() => Safe(RefreshStructureAsync))),
        connection.SubscribeAsync("categories.onUpdate", _ => Ui(() => Safe(RefreshStructureAsync))),
        connection.SubscribeAsync("categories.onDelete", _ => Ui(() => Safe(RefreshStructureAsync))),
        connection.SubscribeAsync("channels.onPermissionsUpdate", _ => Ui(() => Safe(RefreshStructureAsync))),
        connection.SubscribeAsync("channels.onReadStateUpdate", n => Ui(() => ApplyReadStates(n))),
        connection.SubscribeAsync("roles.onCreate", n => Ui(() => ApplyBootstrapItem("roles", n, false))),
        connection.SubscribeAsync("roles.onUpdate", n => Ui(() => ApplyBootstrapItem("roles", n, false))),
        connection.SubscribeAsync("roles.onDelete", n => Ui(() => ApplyBootstrapItem("roles", n, true))),
        connection.SubscribeAsync("emojis.onCreate", n => Ui(() => ApplyBootstrapItem("emojis", n, false))),
        connection.SubscribeAsync("emojis.onUpdate", n => Ui(() => ApplyBootstrapItem("emojis", n, false))),
        connection.SubscribeAsync("emojis.onDelete", n => Ui(() => ApplyBootstrapItem("emojis", n, true))),
        connection.SubscribeAsync("messages.onDelete", n => Ui(() => {
            int id = Json.Int(n, "messageId"); RemoveCachedMessage(id);
            if (_vm.Messages.FirstOrDefault(m => m.Id == id) is { } m) m.Deleted = true;
            _imageLayouts.Clear();
            _metaCache.Clear();
            if (Json.Int(n, "threadId") == _threadId) LoadThreadAsync();
        })),
        connection.SubscribeAsync("messages.onTyping", n =>
        {
            Ui(() =>
            {
                if (Json.Int(n, "channelId") != _channelId) return;
                string name = UserName(Json.Int(n, "userId")); string text = name + " " + T("正在输入…");
                if (MessageSender.DecorationText(_vm.Profile?["id"]?.GetValue<int>() ?? 0, _vm.Profile?["pronouns"]?.AsArray()) is { Length: > 0 } p)
                    text += "  " + p;
                _vm.TypingText = text;
                _typingTimer.Stop(); _typingTimer.Start();
            });
        }),
        connection.SubscribeAsync("communities.onChange", _ => Ui(() => Safe(RefreshStructureAsync))),
        connection.SubscribeAsync("channels.onCreate", _ => Ui(() => Safe(RefreshStructureAsync))),
        connection.SubscribeAsync("channels.onUpdate", _ => Ui(() => Safe(RefreshStructureAsync))),
        connection.SubscribeAsync("channels.onDelete", _ => Ui(() => Safe(RefreshStructureAsync))),
        connection.SubscribeAsync("users.onJoin", n => Ui(() =>
        {
            if (Json.Obj(n, "user") is { } u) { _users[u["id"]!.GetValue<int>()] = u; UpdateUserEvent(u, Json.Str(n, "status", "online")); }
        })),
        connection.SubscribeAsync("users.onLeave", n => Ui(() => UpdateUserEvent(n, "offline"))),
        connection.SubscribeAsync("users.onUpdate", n => Ui(() => UpdateUserEvent(n, null))),
        connection.SubscribeAsync("users.onCreate", n => Ui(() => UpdateUserEvent(n, null))),
        connection.SubscribeAsync("users.onDelete", n => Ui(() => { if (int.TryParse(n?.ToString(), out int id)) _users.Remove(id); RefreshMembers(); })),
        connection.SubscribeAsync("voice.onJoin", n => Ui(() => VoiceUserEvent(n, false))),
        connection.SubscribeAsync("voice.onLeave", n => Ui(() => VoiceUserEvent(n, true))),
        connection.SubscribeAsync("voice.onUpdateState", n => Ui(() => VoiceUserEvent(n, false))),
        connection.SubscribeAsync("dms.onConversationOpen", _ => Ui(() => Safe(RefreshSocialAsync)))
        );

        await SubscribePrivateCallsAsync(connection);
    }

    private string UserName(int id) => _users.TryGetValue(id, out var u) ? Json.Str(u?["name"], T("用户 ") + id) : T("用户 ") + id;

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

    private void LoadCommunityChannels()
    {
        RefreshCommunityImages();
        RememberComposerDraft();
        UpdateSidebarActions();
        _loadingChannels = true;
        _vm.Channels.Clear();
        foreach (var c in _allChannels.Where(c => Json.Int(c["communityId"]) == _communityId && !Json.Bool(c["isDm"])).OrderBy(c =>
            Json.Arr(_bootstrap?["categories"]).FirstOrDefault(g => Json.Int(g?["id"]) == Json.Int(c["categoryId"])) is { } g ? Json.Int(g["position"]) : 0).ThenBy(c => Json.Int(c["position"])))
        {
            var item = ChannelItem.From(c);
            item.CategoryName = Json.Str(Json.Arr(_bootstrap?["categories"]).FirstOrDefault(g => Json.Int(g?["id"]) == item.CategoryId)?["name"], T("频道"));
            item.Unread = _unread.GetValueOrDefault(item.Id) is > 0 and var unread ? unread.ToString() : "";
            _vm.Channels.Add(item);
        }
        RefreshVoiceLabels();
        var selected = _vm.Channels.FirstOrDefault(c => c.Id == _channelId) ?? _vm.Channels.FirstOrDefault(c => c.Id == _settings.LastCommunityChannels.GetValueOrDefault(_communityId, _settings.LastChannel))
            ?? _vm.Channels.FirstOrDefault(c => !c.IsVoice) ?? _vm.Channels.FirstOrDefault();
        ChannelList.SelectedItem = selected;
        _loadingChannels = false;
        if (selected != null && selected.Id != _channelId) Safe(() => SelectChannelAsync(selected));
        if (selected is null)
        {
            _channelId = 0;
            RestoreComposerDraft(new ComposerDraft());
            _vm.Messages.Clear(); UpdateEmpty();
        }
    }

    private async void Channel_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_loadingChannels && ChannelList.SelectedItem is ChannelItem channel)
            await Safe(() => SelectChannelAsync(channel));
    }

    private string CommunityRoleColor(int userId, int communityId)
    {
        if (communityId <= 0) return "#DADAE0";
        var community = Json.Arr(_bootstrap?["communities"]).FirstOrDefault(c => c != null && Json.Int(c["id"]) == communityId);
        return DisplayRoleColor(community?["memberRoleColors"] is { } colors ? Json.Str(colors[userId.ToString()], "") : null);
    }
}
