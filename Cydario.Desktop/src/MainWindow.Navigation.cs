// Cydario 桌面客户端 - 导航、频道列表与内容加载

using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Cydario.Core;

namespace Cydario.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// The open community's row in the bootstrap structure, or null outside a community.
    /// </summary>
    private JsonNode? _community => _communityId > 0
        ? Json.Arr(_bootstrap?["communities"]).FirstOrDefault(c => Json.Int(c?["id"]) == _communityId)
        : null;

    /// <summary>
    /// Replaces the community list and the retained channel rows with a sync snapshot and revokes
    /// any previously held channel the snapshot no longer shows. _loadingChannels stays set for the
    /// whole pass, and the finally clears it even if a step throws.
    /// </summary>
    void ApplyStructure(JsonNode data)
    {
        _loadingChannels = true;
        try
        {
            // The selected community id is captured before the list is cleared, because clearing
            // loses the list selection; it is reselected by id near the end.
            var selected = _communityId;
            _vm.Communities.Clear();
            foreach (var row in Json.Arr(data["communities"]))
            {
                if (row is not null)
                {
                    _vm.Communities.Add(CommunityItem.From(row));
                }
            }
            var permissions = data["channelPermissions"];
            // Only rows that CanRetainChannel accepts against the permission map are kept. They
            // are deep-cloned so the stored rows share no nodes with the incoming snapshot.
            var channels = Json.Arr(data["channels"]).OfType<JsonNode>()
                .Where(row => CanRetainChannel(row, permissions))
                .Select(row => row.DeepClone()).ToArray();
            var visible = channels.Select(row => Json.Int(row["id"])).ToHashSet();
            // Ids found in the old rows but missing from the new visible set are revoked before
            // _allChannels is overwritten, after which those ids could no longer be found. For
            // example, old {1,2,3} and new {1,3} revokes 2.
            foreach (var id in _allChannels.Select(row => Json.Int(row["id"])).Where(id => !visible.Contains(id)).ToArray())
            {
                RevokeMessageChannel(id);
            }
            // 当前频道不再出现在服务器返回的授权结构中，即使本地没有保留其旧行
            // 也必须恢复界面权限；该权限需要显式的 VIEW_CHANNEL:false，避免把
            // 未知的临时错误误判成权限收窄
            if (_channelId > 0 && !visible.Contains(_channelId)
                && permissions?[_channelId.ToString()]?["permissions"]?["VIEW_CHANNEL"] is JsonValue viewable
                && viewable.TryGetValue(out bool allowed) && !allowed)
            {
                RevokeMessageChannel(_channelId);
            }
            _allChannels.Clear();
            _allChannels.AddRange(channels);
            // 新结构生效后才允许已拥有而后丢失的权限重新刷新打开中的频道；
            // 否则旧请求或旧登录态编号可能把不再可见的正文写回当前界面
            _revokedMessageChannels.ExceptWith(visible);
            // Permission-dependent state changes only when the snapshot carries a permission
            // object. A missing or non-object map leaves the thread, discussion and attachment
            // gates as they were.
            if (permissions is JsonObject appliedPermissions)
            {
                ApplyThreadChannelPermissionSnapshot(appliedPermissions);
                ApplyPrivateDiscussionEditPermissions(appliedPermissions);
                // 权限同步与结构事件可能不是同一条有序消息；收窄操作、回复编辑草稿和
                // 已插队的编辑/删除请求都必须同步受理令牌，即使门禁打开也不例外
                CloseDeniedAttachmentOperations(channelId =>
                    appliedPermissions[$"{channelId}"]?["permissions"]?["VIEW_CHANNEL"] is JsonValue channelView
                    && !Json.Bool(channelView, false));
                MessageChannelPermissionsChanged?.Invoke(appliedPermissions);
            }
            // Reselection happens while _loadingChannels is still true, so Community_Changed
            // returns early and does not navigate again.
            if (selected > 0)
            {
                CommunityList.SelectedItem = _vm.Communities.FirstOrDefault(c => c.Id == selected);
            }
            RefreshNavigationBadges();
            RefreshSpoilerDisplays();
        }
        finally
        {
            _loadingChannels = false;
        }
    }

    void UpdateChannelHeader(ChannelItem channel)
    {
        _vm.ChannelName = channel.Name;
        _vm.ChannelSymbol = channel.Symbol;
        // A private discussion shows its status, the parent channel name if the parent row is
        // still retained, and a read-only note when it is archived or locked, instead of a topic.
        if (channel.IsPrivateDiscussion)
        {
            var parent = _allChannels.FirstOrDefault(c => Json.Int(c["id"]) == channel.DiscussionParentId);
            _vm.ChannelTopic = channel.DiscussionStatus
                + (parent is null ? "" : " · #" + Json.Str(parent["name"]))
                + (channel.DiscussionArchived || channel.DiscussionLocked
                    ? " · " + Localization.T("普通成员只读，请联系讨论管理者。") : "");
        }
        else
        {
            _vm.ChannelTopic = channel.Topic;
        }
        RefreshChannelTopic();
    }

    /// <summary>
    /// Overload for callers that need neither a staleness check nor a custom query.
    /// </summary>
    async Task RefreshStructureAsync() => await RefreshStructureAsync(null);

    /// <summary>
    /// Fetches and applies the community structure, then rechecks voice, the current channel, the
    /// community selection and the dependent panels. It returns true only if it ran to the end and
    /// is still the latest request on the same connection, with an unchanged permission revision
    /// and stillCurrent still true. An early false skips every step after it.
    /// </summary>
    async Task<bool> RefreshStructureAsync(
        Func<bool>? stillCurrent, Func<Task<JsonNode?>>? query = null)
    {
        if (stillCurrent?.Invoke() == false)
        {
            return false;
        }
        // Search, invite and spoiler caches and loaded message pages are cleared before any query,
        // even when the method then returns false for lack of a connection.
        InvalidateMessageSearchAccess();
        _invalidateInvitationAccess?.Invoke();
        _invalidateGeneratedInvite?.Invoke();
        RefreshSpoilerDisplays(true);
        _messagePages.Clear();
        // A supplied query lets the refresh run without a connected server.
        if (_server?.Connected != true && query is null)
        {
            return false;
        }
        // 社区同步可能来自自动重试或换服请求；带上序号和当次连接，只接受最新仍属当前服务器的权限快照
        var request = ++_structureRefreshRequest;
        var connection = _server;
        var accessRevision = _messageChannelAccessRevision;
        var permissionRevision = _messageChannelPermissionRevision;
        // The request number and revisions captured before this await let the checks below discard
        // a reply overtaken by a newer refresh, a server switch or a permission change. For
        // example, request 4 is dropped once a later call has raised the counter to 5.
        var result = await (query?.Invoke() ?? connection.QueryAsync("communities.sync"));
        // The reply must also have all four sections in the expected JSON shapes; a partial
        // snapshot is rejected, not applied.
        if (result is null || request != _structureRefreshRequest
            || !ReferenceEquals(_server, connection) || accessRevision != _messageChannelAccessRevision
            || permissionRevision != _messageChannelPermissionRevision
            || stillCurrent?.Invoke() == false
            || result is not JsonObject snapshot
            || snapshot["communities"] is not JsonArray
            || snapshot["channels"] is not JsonArray
            || snapshot["categories"] is not JsonArray
            || snapshot["channelPermissions"] is not JsonObject)
        {
            return false;
        }
        // 只有确认这是一份前后一致的授权快照后才替换启动缓存；
        // 否则重启客户端仍可能恢复刷新之前可见的频道标题或正文
        foreach (var name in new[] { "communities", "channels", "categories", "channelPermissions" })
        {
            _bootstrap[name] = snapshot[name]?.DeepClone();
        }
        ApplyStructure(result);
        // 前台重连不会调用 ConnectAsync；这里复用关频的权威离房逻辑并等待
        // 媒体层真正结束，避免原频道或服务器已不可见/账号失效时继续持有麦克或扬声器
        var activeVoice = _voice;
        if (activeVoice is not null && !_allChannels.Any(c => Json.Int(c["id"]) == activeVoice.ChannelId))
        {
            await LeaveVoiceAsync();
        }
        // Leaving voice is awaited, so the caller's currency is checked again before the current
        // channel is touched.
        if (stillCurrent?.Invoke() == false)
        {
            return false;
        }
        // This check is broader than the one in ApplyStructure, which needs an explicit
        // VIEW_CHANNEL false. Here, any absence from the retained rows revokes the current
        // channel.
        if (_channelId != 0 && !_allChannels.Any(c => Json.Int(c["id"]) == _channelId))
        {
            RevokeMessageChannel(_channelId);
        }
        // If the user is no longer a member of the current community, the selection moves to the
        // first community the user belongs to, or to 0 if there is none. The channels are then
        // reloaded with auto-navigation.
        if (_communityId > 0)
        {
            if (_vm.Communities.FirstOrDefault(c => c.Id == _communityId && c.IsMember) is { } currentCommunity)
            {
                _vm.CommunityName = currentCommunity.Name;
                _vm.CommunityDescription = currentCommunity.Description;
                LoadCommunityChannels(autoNavigate: true);
            }
            else
            {
                // Community_Changed switches to the selected community and reloads its channels.
                _communityId = 0;
                CommunityList.SelectedItem = _vm.Communities.FirstOrDefault(c => c.IsMember);
                if (_communityId == 0) LoadCommunityChannels(autoNavigate: true);
            }
        }
        // The header is rebuilt from the retained row. With no channel selected, the header fields
        // are blanked.
        if (_allChannels.FirstOrDefault(c => Json.Int(c["id"]) == _channelId) is { } current)
        {
            UpdateChannelHeader(ChannelItem.From(current));
        }
        else if (_channelId == 0)
        {
            _vm.ChannelName = _vm.ChannelTopic = _vm.ChannelSymbol = "";
            RefreshChannelTopic();
        }
        RefreshMembers();
        RefreshVoiceLabels();
        // Role colours are recomputed for both main and thread messages. The thread root is held
        // weakly and is recoloured only if it is still alive.
        foreach (var message in _vm.Messages.Concat(_threadMessages))
        {
            message.NameColor = MessageRoleColor(message.Data);
        }
        if (_threadEntryParent?.TryGetTarget(out var root) == true)
        {
            root.NameColor = MessageRoleColor(root.Data);
        }
        RefreshComposerAccess();
        _privateDiscussionStateChanged?.Invoke();
        // Bans, audit, poll access and scheduled events reload one after another, with
        // stillCurrent checked after each await so an outdated refresh stops before touching later
        // panels.
        if (_reloadCommunityBans is not null)
        {
            await _reloadCommunityBans();
        }
        if (stillCurrent?.Invoke() == false)
        {
            return false;
        }
        if (_reloadCommunityAudit is not null)
        {
            await _reloadCommunityAudit();
        }
        if (stillCurrent?.Invoke() == false)
        {
            return false;
        }
        await RefreshLoadedPollAccessAsync();
        if (stillCurrent?.Invoke() == false)
        {
            return false;
        }
        _refreshManagementAccess?.Invoke();
        // 日程权限、元数据与邀请名单已先行重校验；检查地点编辑也需要当前频道列表判断是否仍属于当前社区。
        if (_reloadScheduledEvents is not null)
        {
            await _reloadScheduledEvents();
        }
        // The final result repeats the request, connection and permission-revision checks and asks
        // the caller once more whether the refresh is still current.
        return request == _structureRefreshRequest
            && ReferenceEquals(_server, connection)
            && permissionRevision == _messageChannelPermissionRevision
            && (stillCurrent is null || stillCurrent());
    }

    void Community_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // Non-member communities are never entered. Users who pass Can("MANAGE_SETTINGS") get a
        // preview; everyone else gets a join hint.
        if (_loadingChannels || CommunityList.SelectedItem is not CommunityItem community)
        {
            return;
        }
        if (!community.IsMember)
        {
            if (Can("MANAGE_SETTINGS"))
            {
                Safe(Localization.T("预览服务器"), () => InspectCommunityAsync(community.Id));
            }
            else
            {
                Notice(Localization.T("你尚未加入这个服务器，请使用邀请码加入。"));
            }
            return;
        }
        CancelNativeEventForNavigation();
        _invalidateScheduledEvents?.Invoke();
        _socialNavigationGeneration++;
        // The drawer closes only when switching to a different community; picking the current one
        // again keeps it open.
        if (_communityId != community.Id)
        {
            CloseDrawer();
        }
        _communityId = community.Id;
        // The choice is saved at once, so the next start restores this community in the server
        // workspace.
        _settings.LastCommunity = community.Id;
        _settings.LastWorkspace = "server";
        _settings.Save();
        SetHomeShell(false);
        CloseModal();
        _vm.CommunityName = community.Name;
        _vm.CommunityDescription = community.Description.Length > 0 ? community.Description : Localization.T("朋友们的聚集地");
        _vm.ChannelSectionLabel = Localization.T("频道");
        // Auto-navigation is suppressed while an explicit destination is being selected, so the
        // caller's target is not replaced.
        LoadCommunityChannels(!_selectingExplicitDestination);
        RefreshMembers();
        HomePanel.Visibility = Visibility.Collapsed;
        ChannelContent.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Rebuilds the channel sidebar for _communityId from _allChannels and picks the channel to
    /// highlight. When autoNavigate is set, it opens that channel or loads its discussion rows.
    /// </summary>
    void LoadCommunityChannels(bool autoNavigate = true)
    {
        RefreshCommunityImages();
        // The current draft is saved before the list is cleared and the selection can move.
        RememberComposerDraft();
        UpdateSidebarActions();
        _loadingChannels = true;
        _vm.Channels.Clear();
        // DM rows are excluded. Channels sort by their category's position, then by their own:
        // with category positions A=0 and B=1, a channel at position 0 in B comes after a channel
        // at position 5 in A.
        var channels = _allChannels
            .Where(c => Json.Int(c["communityId"]) == _communityId && !Json.Bool(c["isDm"]))
            .OrderBy(c => Json.Int(_bootstrap?["categories"] is JsonArray categories
                ? categories.OfType<JsonNode>().FirstOrDefault(g => Json.Int(g?["id"]) == Json.Int(c["categoryId"]))?["position"] : null))
            .ThenBy(c => Json.Int(c["position"]))
            .Select(ChannelItem.From);
        foreach (var channel in channels)
        {
            // The category name falls back to the localized channel label when the bootstrap has
            // no categories or the category id is not found.
            channel.CategoryName = _bootstrap?["categories"] is JsonArray categoryRows
                ? Json.Str(categoryRows.OfType<JsonNode>()
                    .FirstOrDefault(row => Json.Int(row?["id"]) == channel.CategoryId)?["name"], Localization.T("频道")) : Localization.T("频道");
            // Only positive counts are shown: 3 gives "3", while 0 gives an empty badge.
            channel.Unread = _unread.GetValueOrDefault(channel.Id) is > 0 and var count ? $"{count}" : "";
            _vm.Channels.Add(channel);
        }
        // The discussion sidebar is reset only after a community switch; within the same community
        // it is refreshed in place.
        if (_discussionSidebarCommunity != _communityId)
        {
            ResetDiscussionSidebar();
        }
        else
        {
            RefreshDiscussionSidebar();
        }
        RefreshVoiceLabels();
        // Selection order: the current channel, then the channel remembered for this community
        // (falling back to the global last channel), then the first non-voice channel, then any
        // channel.
        var selected = _vm.Channels.FirstOrDefault(c => c.Id == _channelId)
            ?? _vm.Channels.FirstOrDefault(c => c.Id == _settings.LastCommunityChannels.GetValueOrDefault(_communityId, _settings.LastChannel))
            ?? _vm.Channels.FirstOrDefault(c => !c.IsVoice)
            ?? _vm.Channels.FirstOrDefault();
        // A private discussion is never highlighted itself; its parent text channel is highlighted
        // instead.
        ChannelList.SelectedItem = selected?.IsPrivateDiscussion == true
            ? TextDiscussionParent(selected.DiscussionParentId) : selected;
        _loadingChannels = false;
        RefreshNavigationBadges();
        if (!autoNavigate)
        {
            return;
        }
        // Only a different channel is opened. If the selection is already the current channel, its
        // public discussion rows load unless they are cached or already being requested.
        if (selected is not null && selected.Id != _channelId)
        {
            Safe(Localization.T("打开频道"), () => SelectChannelAsync(selected));
        }
        else if (selected is not null && !_publicDiscussionRows.ContainsKey(selected.Id)
            && !_discussionSidebarRequests.ContainsKey(selected.Id))
        {
            RefreshPublicDiscussionRowsAsync(selected.Id);
        }
        // With no channel in the community, the current channel, the composer draft and the
        // messages are cleared so the empty state shows.
        if (selected is null)
        {
            _channelId = 0;
            RestoreComposerDraft(new ComposerDraft());
            _vm.Messages.Clear();
            UpdateEmpty();
        }
    }
}
