/*
 * Server-side moderation actions for the main window: channel permission overrides and member
 * disconnects, bans, roles and voice moves. Each action sends a mutation through _server and then
 * updates the UI. The permission methods rely on shared window state (channel, selectedChecks,
 * data): they re-query the channel's permissions into data before redrawing the list and detail.
 * Disconnect and ban go through ConfirmAction, so their mutation runs later from the confirmation
 * callback. Unban, role changes and moves run at once.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Cydario.Core;

namespace Cydario.Desktop;

/// <summary>Cydario 主窗口。</summary>
public partial class MainWindow : Window
{
    /// <summary>保存频道权限覆盖，然后刷新。</summary>
    /// <returns>表示异步操作的任务。</returns>
    private async Task SavePermissionOverrideAsync()
    {
        JsonObject payload = ChannelTargetPayload();
        // Each permission's selector index becomes a tri-state value: index 0 sends null, index 1
        // sends true, and any other index sends false. For example, index 2 sends false.
        payload["overrides"] = Json.Node(selectedChecks.Select(p => new
        {
            p.Key,
            Value = p.Value.SelectedIndex == 0 ? null : (bool?)(p.Value.SelectedIndex == 1)
        }).ToArray());
        await _server.MutateAsync("channels.updatePermissions", payload);
        // The permissions are re-fetched into data before PermissionListUi and SetDetail run, so
        // both redraw from the server's state after the update rather than from stale data.
        data = await _server.QueryAsync("channels.getPermissions", new { channelId = channel.Id });
        PermissionListUi();
        SetDetail();
        Notice(Localization.T("频道权限已保存。"));
    }

    /// <summary>删除单个对象的频道权限覆盖。</summary>
    /// <returns>表示异步操作的任务。</returns>
    private async Task DeletePermissionOverrideAsync()
    {
        await _server.MutateAsync("channels.deletePermissions", ChannelTargetPayload());
        data = await _server.QueryAsync("channels.getPermissions", new { channelId = channel.Id });
        PermissionListUi();
        SetDetail();
        Notice(Localization.T("已删除该对象的频道权限覆盖。"));
    }

    /// <summary>立即按照父频道同步或取消同步权限覆盖。</summary>
    /// <param name="synced">当前是否已同步。</param>
    /// <returns>表示异步操作的任务。</returns>
    private async Task SyncPermissionsAsync(bool synced)
    {
        // The request sends the opposite of the current state. synced = true sends enabled =
        // false, which unsyncs.
        await _server.MutateAsync("channels.syncPermissions", new { channelId = channel.Id, enabled = !synced });
        // The structure is refreshed first, then the permission view for the same channel is
        // reopened so it reflects the new sync state.
        await RefreshStructureAsync();
        await ShowChannelPermissionsAsync(channel);
    }

    /// <summary>判断权限覆盖项是否属于指定对象和权限。</summary>
    /// <param name="p">权限覆盖项。</param>
    /// <param name="property">对象标识所在的属性名。</param>
    /// <param name="target">目标对象。</param>
    /// <param name="key">权限标识。</param>
    /// <returns>是否匹配。</returns>
    private static bool IsPermissionOverride(JsonNode? p, string property, Choice target, string key)
    {
        // For "everyone" there is no per-target id to check, so only the permission key is
        // compared. A null item yields null here, which cannot equal target.Id.
        if (property != "everyone" && (p is null ? (int?)null : Json.Int(p[property], 0)) != target.Id)
            return false;
        return (p is null ? null : Json.Str(p["permission"], "")) == key;
    }

    /// <summary>确认后断开成员连接。</summary>
    /// <param name="userId">成员标识。</param>
    /// <param name="reason">原因文本框。</param>
    /// <returns>已完成的任务。</returns>
    private Task DisconnectMemberAsync(int userId, TextBox reason)
    {
        // Only the confirmation is shown here. The returned task completes before any kick is
        // sent, and the reason text is read only when the callback runs.
        ConfirmAction(Localization.T("断开连接"), UserName(userId), () => KickMemberAsync(userId, reason));
        return Task.CompletedTask;
    }

    /// <summary>断开成员连接。</summary>
    /// <param name="userId">成员标识。</param>
    /// <param name="reason">原因文本框。</param>
    /// <returns>表示异步操作的任务。</returns>
    private async Task KickMemberAsync(int userId, TextBox reason)
    {
        await _server.MutateAsync("users.kick", new { userId, reason = reason.Text });
        CloseDrawer();
    }

    /// <summary>解除封禁，或确认后封禁成员。</summary>
    /// <param name="userId">成员标识。</param>
    /// <param name="user">成员数据。</param>
    /// <param name="reason">原因文本框。</param>
    /// <returns>表示异步操作的任务。</returns>
    private async Task ToggleBanAsync(int userId, JsonNode? user, TextBox reason)
    {
        // A null user or a missing banned flag counts as not banned, so that case takes the
        // confirmed ban path. Unbanning needs no confirmation.
        if (user is not null && Json.Bool(user["banned"], false))
        {
            await _server.MutateAsync("users.unban", new { userId });
            CloseDrawer();
        }
        else
            ConfirmAction(Localization.T("封禁成员"), UserName(userId) + Localization.T(" 将无法登录整个 Cydario 平台。"), () => BanMemberAsync(userId, reason));
    }

    /// <summary>封禁成员。</summary>
    /// <param name="userId">成员标识。</param>
    /// <param name="reason">原因文本框。</param>
    /// <returns>表示异步操作的任务。</returns>
    private async Task BanMemberAsync(int userId, TextBox reason)
    {
        await _server.MutateAsync("users.ban", new { userId, reason = reason.Text });
        CloseDrawer();
    }

    /// <summary>判断身份组标识是否为指定身份组。</summary>
    /// <param name="id">身份组标识。</param>
    /// <param name="roleId">指定身份组。</param>
    /// <returns>是否相同。</returns>
    private static bool IsRole(JsonNode? id, int roleId) => Json.Int(id, 0) == roleId;

    /// <summary>为成员添加或移除身份组。</summary>
    /// <param name="userId">成员标识。</param>
    /// <param name="roleId">身份组标识。</param>
    /// <param name="assigned">成员当前是否拥有该身份组。</param>
    /// <returns>表示异步操作的任务。</returns>
    private async Task ToggleMemberRoleAsync(int userId, int roleId, bool assigned)
    {
        // assigned = true removes the role, and false adds it.
        await _server.MutateAsync(assigned ? "users.removeRole" : "users.addRole", new { userId, roleId });
        Notice(Localization.T("成员身份组已更新。"));
        // The member view is reopened so the role toggles show the updated assignment.
        ShowMemberManagement(userId);
    }

    /// <summary>将成员移动到所选语音频道。</summary>
    /// <param name="userId">成员标识。</param>
    /// <param name="target">目标频道选择框。</param>
    /// <returns>表示异步操作的任务。</returns>
    private async Task MoveMemberAsync(int userId, ComboBox target)
    {
        // With no Choice selected, nothing is sent and no notice is shown.
        if (target.SelectedItem is Choice choice)
        {
            await _server.MutateAsync("voice.moveUser", new { userId, channelId = choice.Id });
            Notice(Localization.T("已移动成员。"));
        }
    }
}
