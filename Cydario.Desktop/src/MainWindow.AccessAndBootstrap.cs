using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using Cydario.Core;

namespace Cydario.Desktop;

public partial class MainWindow
{

    private bool CommunityPermission(string permission) => ManageCommunity ||
        (_communityId == 1 && CanPlatform(permission)) || _bootstrap?["communityOverviews"]?
        .AsArray().FirstOrDefault(item => Json.Int(item?["id"]) == _communityId) is
        { } overview && Json.Arr(overview["managementPermissions"]).Any(item => Json.Str(item, "") == permission);

    private bool ManageCommunity => _vm.Communities.FirstOrDefault(c => c.Id == _communityId)?.CanManage ?? false;

    private bool ChannelAllows(int channelId, string permission)
    {
        var node = _bootstrap?["channelPermissions"]?[channelId.ToString(System.Globalization.CultureInfo.InvariantCulture)]?["permissions"];
        // A channel with no permission entry allows everything. Otherwise the permission must be
        // granted together with VIEW_CHANNEL.
        return node is null || (Json.Bool(node["VIEW_CHANNEL"]) && Json.Bool(node[permission]));
    }

    private void RefreshComposerAccess()
    {
        var ready = _channelId > 0 && CanPlatform("SEND_MESSAGES") && ChannelAllows(_channelId, "SEND_MESSAGES");
        Composer.IsReadOnly = !ready;
        Composer.ToolTip = ready ? null
            : CanPlatform("SEND_MESSAGES") ? Localization.T("此频道当前为只读，请查看规则或联系管理员；草稿已保留。")
            : Localization.T("账号目前没有发送消息的权限，请联系管理员；草稿已保留。");
        // Sending also requires no send already in flight and a live server connection. Read-only
        // state depends only on permissions, so drafts stay editable while offline.
        SendButton.IsEnabled = ready && !_sending && _server?.Connected is true;
        ShowCurrentSendError();
    }

    private void ApplyBootstrapItem(string key, JsonNode? data, bool delete = false)
    {
        if (_bootstrap is null || data is null) return;
        // Delete events may carry just a bare id value instead of a full object.
        var id = data is JsonValue ? Json.Int(data) : Json.Int(data["id"]);
        var list = Json.Arr(_bootstrap[key]); var old = list.FirstOrDefault(item => Json.Int(item?["id"]) == id);
        // Removing and re-adding turns an update into an upsert keyed by id. The updated item
        // moves to the end of the list.
        if (old is not null) list.Remove(old);
        // A clone is stored because a JsonNode can belong to only one parent.
        if (!delete) list.Add(data.DeepClone());
        if (key == "emojis") MediaStore.SetEmojis(list);
        if (key == "roles")
        {
            RefreshMembers();
            RefreshVoiceLabels();
            // A role change can alter name colors, so messages already shown in the channel and
            // thread are recolored.
            foreach (var message in _vm.Messages.Concat(_threadMessages)) message.NameColor = MessageRoleColor(message.Data);
        }
    }

    private void ApplyReadStates(JsonNode? data)
    {
        foreach (var property in Json.Obj(data))
        {
            if (!int.TryParse(property.Key, out var id)) continue;
            _unread[id] = Json.Int(property.Value, 0);
            var item = _vm.Channels.FirstOrDefault(c => c.Id == id);
            if (item is not null) item.Unread = _unread[id] > 0 ? $"{_unread[id]}" : "";
        }
        // Mentions are dropped for every channel whose unread count is now zero, including
        // channels that were absent from this update.
        foreach (var id in _mentions.Keys.Where(id => _unread.GetValueOrDefault(id) == 0).ToArray()) _mentions.Remove(id);
        RefreshNavigationBadges(); RefreshSocialRows();
    }
}
