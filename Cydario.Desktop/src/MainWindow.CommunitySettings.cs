/*
 * Saves a community role and the default member permissions, and deletes roles after confirmation.
 * Each save takes a snapshot of the form controls through CaptureCommunitySettingsSubmission
 * before its first await. It commits that snapshot only after the server accepts the change and
 * the session still matches. Then it refreshes and re-renders the page, unless other edits are
 * still pending. IsCurrent is checked again after every await, so a reply that arrives after the
 * session, account or community changed is dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Controls;
using Cydario.Core;
using static Cydario.Core.Localization;

namespace Cydario.Desktop;

public partial class MainWindow
{
    private sealed partial class DefaultPermissionsSaver
    {
        internal async Task SaveDefaultsAsync()
        {
            if (!IsCurrent()) throw new InvalidOperationException(T("当前会话已变化。"));
            // The writing flag drops repeated clicks while a save is in flight, and the finally
            // block always clears it.
            if (writing) return;
            // The selection and the commit action are captured before any await, so the request
            // sends what was checked when the save began.
            string[] selected = checks.Where(item => item.Value.IsChecked == true).Select(item => item.Key).ToArray();
            Action commit = owner.CaptureCommunitySettingsSubmission(checks.Values.Cast<Control>().ToArray());
            writing = true;
            try
            {
                // Rights are read fresh from the readAccess hook or from communities.roles.list,
                // so grants are checked against the server's current view rather than the one used
                // to draw the form.
                JsonNode? access = readAccess != null
                    ? await readAccess()
                    : await scope.Connection.QueryAsync("communities.roles.list", new { communityId });
                if (!IsCurrent()) return;
                HashSet<string> grantable = (access == null ? null : Json.Arr(access["ownChannelPermissions"]).Select(item => Json.Str(item, "")).ToHashSet()) ?? new HashSet<string>();
                foreach (KeyValuePair<string, CheckBox> item in checks)
                {
                    item.Value.IsEnabled = access != null && Json.Bool(access["canManage"], false) && grantable.Contains(item.Key);
                }
                // For example, with selected ["a","b"] and grantable {"a"}, this throws before any
                // request is sent, and the boxes are already updated to show the new limits.
                if (access == null || !Json.Bool(access["canManage"], false) || selected.Any(key => !grantable.Contains(key)))
                {
                    throw new ArgumentException(T("你的身份组管理权限已改变，请重新打开设置。"));
                }
                JsonObject request = new() { ["communityId"] = communityId, ["permissions"] = Json.Node(selected) };
                if (save != null) await save(request);
                else await scope.Connection.MutateAsync("communities.roles.updateDefaults", request);
                if (!IsCurrent()) return;
                commit();
                // If the caller supplies a save hook but no refresh hook, nothing is refreshed
                // here.
                if (refresh != null) await refresh();
                else if (save == null) await owner.RefreshStructureAsync();
                if (!IsCurrent()) return;
                owner.DetectCommunitySettingsDraft();
                // When other fields are still dirty, the page is not re-rendered, because that
                // would discard the pending edits; only a notice is shown.
                if (owner._settingsDirty) owner.Notice(T("默认成员权限已保存，之后的修改仍待保存。"), NoticeKind.Success);
                else if (afterSave != null) await afterSave();
                else if (save == null) await owner.RenderCommunitySettingsAsync(T("社区身份组"));
            }
            finally
            {
                writing = false;
            }
        }
    }

    /// <summary>
    /// The caller fills these fields. The identity values (connection, account, token, generations,
    /// server, community) record the session the form was built for.
    /// </summary>
    private sealed class RoleEditor
    {
        public int generation;
        public MainWindow owner = null!;
        public ServerConnection connection = null!;
        public int account;
        public string? token;
        public long accountGeneration;
        public string? server;
        public int communityId;
        public Panel panel = null!;
        public Func<bool>? authorityCurrent;
        public TextBox color = null!;
        public Dictionary<string, CheckBox> checks = null!;
        public Dictionary<string, CheckBox> baseChecks = null!;
        public TextBox position = null!;
        public Func<int>? currentCeiling;
        public int ceiling;
        public TextBox name = null!;
        public CheckBox hoist = null!;
        public CheckBox mentionable = null!;
        public JsonNode? role;
        public JsonNode data = null!;
        public Func<string, JsonObject, Task<JsonNode>>? save;
        public bool memberPending;
        public ComboBox member = null!;
        public StackPanel memberActions = null!;
        public TextBlock memberState = null!;
        public int roleId;

        /// <summary>
        /// Every recorded identity must still equal the owner's live value and the panel must be
        /// loaded. An optional authority hook can also veto the action.
        /// </summary>
        internal bool IsCurrent() =>
            generation == owner._settingsFormGeneration && ReferenceEquals(connection, owner._server) && account == owner._ownId && token == owner._token && accountGeneration == owner._cloudAccountGeneration && server == owner._settings.Server && owner._communityId == communityId && panel.IsLoaded
            && (authorityCurrent?.Invoke() ?? true);

        internal Task ClearColorAsync()
        {
            // SaveAsync then sends an empty trimmed string as the colour.
            color.Text = "";
            return Task.CompletedTask;
        }

        internal async Task SaveAsync()
        {
            if (!IsCurrent()) throw new InvalidOperationException(T("当前会话已变化。"));
            // currentCeiling, when set, takes the place of the stored ceiling. With a ceiling of
            // 5, values 1 to 4 pass, while 0, 5 and non-numeric text throw.
            if (!int.TryParse(position.Text, out int level) || level < 1 || level >= (currentCeiling?.Invoke() ?? ceiling))
            {
                throw new ArgumentException(T("身份组层级必须低于你自己的最高身份组。"));
            }
            JsonObject request = new()
            {
                ["communityId"] = communityId,
                ["name"] = name.Text.Trim(),
                ["color"] = color.Text.Trim(),
                ["position"] = level,
                ["hoist"] = hoist.IsChecked == true,
                ["mentionable"] = mentionable.IsChecked == true,
                ["permissions"] = Json.Node(checks.Where(item => item.Value.IsChecked == true).Select(item => item.Key).ToArray())
            };
            if (role != null) request["roleId"] = Json.Int(role["id"], 0);
            // Channel permissions are sent only when the loaded data lists supported channel
            // permissions.
            if (data["supportedChannelPermissions"] is JsonArray)
            {
                request["channelPermissions"] = Json.Node(baseChecks.Where(item => item.Value.IsChecked == true).Select(item => item.Key).ToArray());
            }
            string method = role == null ? "communities.roles.create" : "communities.roles.update";
            Action commit = owner.CaptureCommunitySettingsSubmission(new Control[] { name, color, position, hoist, mentionable }.Concat(checks.Values).Concat(baseChecks.Values).ToArray());
            JsonNode? result = save != null ? await save(method, request) : await connection.MutateAsync(method, request);
            if (!IsCurrent()) return;
            // After a create, the returned node is cloned into role, so a second save updates this
            // role instead of creating another one. The new role also becomes the selected one.
            if (role == null && result != null && Json.Int(result["id"], 0) > 0)
            {
                role = result.DeepClone();
                owner._selectedScopedRole = Json.Int(role["id"], 0);
            }
            commit();
            // With a save hook, no structure refresh or re-render happens, but the success notice
            // is still shown.
            if (save == null)
            {
                await owner.RefreshStructureAsync();
                if (!IsCurrent()) return;
                owner.DetectCommunitySettingsDraft();
                if (!owner._settingsDirty) await owner.RenderCommunitySettingsAsync(T("社区身份组"));
            }
            owner.Notice(T("身份组已保存。"), NoticeKind.Success);
        }

        internal Task ConfirmDeleteAsync()
        {
            // memberPending blocks confirmation while a delete or member action is running. role
            // must be set here.
            if (!IsCurrent() || memberPending) return Task.CompletedTask;
            owner.ConfirmAction(T("删除身份组"), Json.Str(role!["name"], ""), DeleteAsync, true, false, false);
            return Task.CompletedTask;
        }

        internal async Task DeleteAsync()
        {
            // The session is checked again because the confirmation dialog may stay open for an
            // arbitrary time.
            if (!IsCurrent() || memberPending) return;
            memberPending = true;
            memberActions.IsEnabled = false;
            try
            {
                // The delete uses the roleId field, not role["id"].
                await owner.MutateScopedRoleMemberAsync("communities.roles.delete", new JsonObject { ["communityId"] = communityId, ["roleId"] = roleId });
                if (!IsCurrent()) return;
                owner.CloseDrawer();
                await owner.RefreshScopedRoleMembersAsync();
                if (!IsCurrent()) return;
                await owner.ReopenScopedRoleEditorAsync();
            }
            finally
            {
                // Both flags are restored even when the mutation throws.
                memberPending = false;
                memberActions.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Compares entries against one key. MatchesNode and MatchesValue behave identically.
    /// </summary>
    private sealed class KeyMatch
    {
        public string key = "";

        internal bool MatchesOption((string, string) item) => item.Item1 == key;

        internal bool MatchesNode(JsonNode item) => Json.Str(item, "") == key;

        internal bool MatchesValue(JsonNode item) => Json.Str(item, "") == key;
    }

    private sealed partial class RoleTemplateScope
    {
        /// <summary>
        /// Pairs a template object with the editor it applies to.
        /// </summary>
        public JsonObject template = null!;
        public RoleEditor editor = null!;
    }
}
