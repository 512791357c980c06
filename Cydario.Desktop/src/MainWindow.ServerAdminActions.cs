/*
 * Handles message-channel fetches, channel opening, role creation, server settings saves and
 * deletion, member search, voice-invite joins and message jumps for the main window. Most async
 * paths capture state before awaiting, such as a navigation check, a revision counter or a
 * SurfaceContext. They check it again afterwards and drop the result if the session, view or
 * access changed meanwhile. MessageJumpContext snapshots many window generation counters so that a
 * pending jump can tell whether it is still valid.
 */
using System.Buffers.Binary;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.IO.Compression;
using System.Text.Json.Nodes;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Automation;
using System.Windows.Ink;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Cydario.Core;
using Microsoft.Win32;
using SIPSorceryMedia.Abstractions;
using Forms = System.Windows.Forms;

namespace Cydario.Desktop;

public partial class MainWindow
{

    private async Task OpenChannelAsync(int channel, int? target)
    {
        await NavigateToMessageAsync(channel, target);
    }

    private static bool IsCommunityAccent(AudioColor color, JsonNode? community)
    {
        return color.Id == (community is null ? null : Json.Str(community["accent"], ""));
    }


    private Task OpenRoleEditor(JsonNode role)
    {
        EditRole(role);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Adds a role, then reloads the full list, because the editor is opened with the listed node
    /// whose id equals the int returned by the mutation; if no id matches, no editor opens.
    /// </summary>
    private async Task EditRoleAsync()
    {
        JsonNode? result = await _server.MutateAsync("roles.add");
        JsonNode? roles = await _server.QueryAsync("roles.getAll");
        // A JsonNode can have only one parent, so a clone is stored rather than the queried node.
        _bootstrap["roles"] = roles?.DeepClone();
        JsonNode? role = Json.Arr(roles).FirstOrDefault(r => r is not null && Json.Int(r["id"], 0) == Json.Int(result, 0));
        if (role is not null) EditRole(role);
    }

    /// <summary>
    /// The program names no procedure that changes a platform role, so the editor only says so.
    /// </summary>
    private void EditRole(JsonNode role) => Notice(Localization.T("当前服务器尚不支持编辑平台身份组。"), NoticeKind.Warning);

    private async Task SaveServerAsync(int communityId, System.Windows.Controls.TextBox name, System.Windows.Controls.TextBox description, System.Windows.Controls.ComboBox accent, System.Windows.Controls.CheckBox discoverable)
    {
        // Captured before the mutation and run only after it succeeds; if MutateAsync throws, the
        // submission, refresh and success notice are all skipped.
        Action submission = CaptureCommunitySettingsSubmission([name, description, accent, discoverable]);
        await _server.MutateAsync("communities.update", new
        {
            communityId,
            name = name.Text.Trim(),
            description = description.Text,
            accent = ((AudioColor)accent.SelectedItem).Id,
            isDiscoverable = discoverable.IsChecked == true
        });
        submission();
        await RefreshStructureAsync();
        Notice(Localization.T("服务器信息已更新。"), NoticeKind.Success);
    }

    /// <summary>
    /// Opens a confirmation drawer and returns at once. The delete runs from the button handler
    /// with the connection captured in lifetime, so a later session change cannot redirect it.
    /// </summary>
    private Task DeleteServer(System.Windows.Controls.TextBox name, int communityId)
    {
        SettingsOverlay.Visibility = Visibility.Collapsed;
        System.Windows.Controls.StackPanel p = OpenDrawer(Localization.T("删除服务器"), "details");
        SurfaceContext lifetime = CaptureSurfaceContext();
        UiKit.Heading(p, Localization.T("删除 ") + name.Text, Localization.T("所有频道与聊天记录都会被删除。请输入服务器名称确认。"));
        System.Windows.Controls.TextBox input = UiKit.Input(p, Localization.T("服务器名称"), "", 240, false);
        UiKit.Button(p, Localization.T("永久删除服务器"), async () =>
        {
            if (!lifetime.DrawerCurrent(this)) return;
            // An exact, case-sensitive, untrimmed comparison with the current server name.
            if (input.Text != name.Text) throw new ArgumentException(Localization.T("输入的服务器名称不一致。"));
            await lifetime.Connection.MutateAsync("communities.delete", new { communityId });
            // After the await, a changed session skips everything; the drawer is closed only if it
            // is still the same one, but the refresh runs in either case.
            if (!lifetime.SameSession(this)) return;
            if (lifetime.DrawerCurrent(this)) CloseDrawer();
            await RefreshStructureAsync();
        }, true);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Rebuilds the list from scratch on every call. The match is a case-insensitive substring, so
    /// an empty filter lists every member.
    /// </summary>
    private void RenderMemberResults(System.Windows.Controls.StackPanel results, System.Windows.Controls.TextBox filter)
    {
        results.Children.Clear();
        foreach (MemberItem member in _vm.Members.Where(m => m.Name.Contains(filter.Text, StringComparison.OrdinalIgnoreCase)))
            UiKit.Button(results, member.Name + " · " + member.StatusText, () =>
            {
                SettingsOverlay.Visibility = Visibility.Collapsed;
                // Members with MANAGE_USERS see the management view; everyone else sees the
                // profile.
                if (Can("MANAGE_USERS")) ShowMemberManagement(member.Id);
                else ShowProfile(member.Id);
                return Task.CompletedTask;
            }, false);
        if (results.Children.Count == 0) results.Children.Add(UiKit.Text(Localization.T("未找到匹配的成员。"), 13, "#949BA4", false));
    }

    private void BindMemberFilter(System.Windows.Controls.StackPanel results, System.Windows.Controls.TextBox filter)
    {
        // Each call attaches another handler, so one filter box should be bound only once.
        filter.TextChanged += (_, _) => RenderMemberResults(results, filter);
    }

    private async Task JoinInvitedVoiceChannelAsync(SurfaceContext scope, int originChannel, int community, int target, Func<bool>? externalCurrent, Func<ChannelItem, Task>? join)
    {
        // Rechecked as a whole: the caller's check (true when absent), the modal, the unchanged
        // origin channel and server support for channelTargetInvites.
        bool current()
        {
            return (externalCurrent?.Invoke() ?? true) && scope.ModalCurrent(this) && _channelId == originChannel && SupportsServerFeature("channelTargetInvites");
        }
        if (!current()) return;
        ChannelItem? channel = InviteVoiceChannel(community, target);
        // A null lookup means the invite target can no longer be joined, so the user is told to
        // reopen the invite.
        if (channel is null) throw new InvalidOperationException(Localization.T("频道或加入权限已变化，请重新打开邀请。"));
        // A supplied join delegate replaces the default JoinVoiceAsync call.
        await (join is null ? JoinVoiceAsync(channel, false, false, null, null) : join(channel));
    }

    private Task OpenLoginVoiceInviteIfCurrentAsync(SurfaceContext scope, int originChannel, string code, AdminFormApi api, bool preserveWorkspace)
    {
        return scope.ModalCurrent(this) && _channelId == originChannel ? OpenLoginVoiceInviteAsync(code, api, preserveWorkspace) : Task.CompletedTask;
    }

    private static bool IsVisibleMessage(MessageItem message, int target)
    {
        // A missing SpoilerCurrent check counts as visible.
        return message.Id == target && (message.SpoilerCurrent?.Invoke() ?? true);
    }

    /// <summary>
    /// Snapshot of window generations taken when a jump starts. Current fails as soon as any of the
    /// account, server, channel, load, drawer, modal, settings or permission counters moves, or
    /// when the spoiler source may not be revealed.
    /// </summary>
    private sealed class MessageJumpContext
    {
        public SurfaceContext Session;
        public MainWindow Window = null!;
        public long Account;
        public string Server = "";
        public int ChannelId;
        public int Load;
        public int Drawer;
        public long Modal;
        public int Settings;
        public long Access;
        public object? Owner;
        public bool ValidateReference;
        public Func<bool>? ReferenceCurrent;
        public int MessageId;

        public bool Current()
        {
            return Session.SameSession(Window) && Account == Window._cloudAccountGeneration && Server == Window._settings.Server &&
                ChannelId == Window._channelId && Load == Window._loadGeneration && Drawer == Window._drawerGeneration &&
                Modal == Window._modalOpenVersion && Settings == Window._settingsFormGeneration &&
                Access == Window._messageChannelPermissionRevision && Window.MayRevealSpoilerSource(ChannelId);
        }

        public bool JumpPending()
        {
            object? pendingOwner = Window._messageJumpPending?.Item3;
            // Reference equality, so two null owners also count as a match.
            if (pendingOwner == Owner && Current())
            {
                // While validation is on, a missing ReferenceCurrent counts as not pending.
                if (ValidateReference) return ReferenceCurrent?.Invoke() ?? false;
                return true;
            }
            return false;
        }

        public bool IsTarget(MessageItem message)
        {
            return IsVisibleMessage(message, MessageId);
        }

        public Task JumpAsync()
        {
            // ReferenceCurrent must be set here, because it is invoked and also passed on to
            // JumpToMessageAsync.
            return Current() && ReferenceCurrent!() ? Window.JumpToMessageAsync(ChannelId, MessageId, ReferenceCurrent) : Task.CompletedTask;
        }

        public bool IsOther(MessageItem message)
        {
            return message.Id != MessageId;
        }

        public void SetLoad(int value)
        {
            // Lets a caller that reloaded messages adopt the new load generation so that Current
            // keeps passing.
            Load = value;
        }

        public void StopValidatingReference()
        {
            ValidateReference = false;
        }
    }
}
