// Left out of the build (see the README): MainWindow members from MainWindow.MentionSuggestions.cs that nothing calls and that
// need more than small mends (names no file holds). Kept here so that no line of the first commit is lost.

namespace Cydario.Desktop;

public partial class MainWindow
{
    private void RenderDefaultMemberPermissions(
        int communityId,
        JsonNode data,
        Func<JsonObject, Task>? save = null,
        Func<Task>? afterSave = null,
        Func<Task<JsonNode>>? readAccess = null,
        Func<Task>? refresh = null)
    {
        var editor = BeginSettingsPage(Localization.T("社区身份组"));
        UiKit.Heading(editor, Localization.T("默认成员权限"), Localization.T("这些权限作为当前社区成员的基础权限，频道覆盖可以进一步调整。"));
        // The returned map is keyed by permission name, and the save call below reads its
        // VIEW_CHANNEL entry directly. The indexer throws if that entry is missing.
        var checks = RenderBasePermissionChecks(editor, data, data["defaultChannelPermissions"]);
        // The surface context and form generation are captured now, at render time, so the later
        // save can tell whether the page has been replaced in the meantime.
        var scope = CaptureSurfaceContext();
        var generation = _settingsFormGeneration;
        // This flag lives inside the closure and stops a second click from starting another write
        // while the first is still awaited. The finally block resets it even when the write
        // throws.
        var writing = false;
        UiKit.Button(editor, Localization.T("保存更改"), async () =>
        {
            if (writing)
            {
                return;
            }

            writing = true;
            try
            {
                // Default member permissions go through the same path as role edits, under the
                // "default-members" action. The role list, hidden keys and rule maps are passed
                // empty because no role is being edited here. When no refresh delegate is
                // supplied, RefreshStructureAsync is used.
                await EditCommunityAccessAsync(
                    scope,
                    save,
                    afterSave,
                    readAccess,
                    refresh ?? RefreshStructureAsync,
                    "default-members",
                    communityId,
                    generation,
                    checks["VIEW_CHANNEL"],
                    new List<(JsonNode Role, UiKit.RuleSelection Rule)>(),
                    new HashSet<string>(),
                    checks,
                    new Dictionary<string, UiKit.RuleSelection>(),
                    null,
                    true,
                    false);
            }
            finally
            {
                writing = false;
            }
        }, true);
        RememberCommunitySettingsInputs();
    }
    private void EditScopedRole(
        int communityId,
        JsonNode data,
        JsonNode? role,
        Panel? inline = null,
        Func<string, JsonObject, Task<JsonNode>>? save = null,
        Func<int>? currentCeiling = null,
        Func<bool>? authorityCurrent = null)
    {
        var panel = inline ?? BeginSettingsPage(Localization.T("社区身份组"));
        var connection = _server;
        var account = _ownId;
        var token = _token;
        var accountGeneration = _cloudAccountGeneration;
        var server = _settings.Server;
        // Pre-incrementing the shared generation makes every form built earlier out of date. This
        // editor keeps its own value and compares it when the user saves.
        var generation = ++_settingsFormGeneration;
        UiKit.Heading(panel, Localization.T("编辑身份组"), Localization.T("层级数值越高，管理顺序越高；只能管理低于自己的身份组。"));
        var name = UiKit.Input(panel, Localization.T("名称"), role is null ? "" : Json.Str(role["name"]), 26);
        name.Tag = "scoped-role:name";
        var color = UiKit.Input(panel, Localization.T("颜色"), role is null ? "#5865F2" : Json.Str(role["color"]), 7);
        color.Tag = "scoped-role:color";
        AddColorPresets(panel, color);
        UiKit.Button(panel, Localization.T("默认颜色（使用主题文字颜色）"), () =>
        {
            color.Text = "#5865F2";
            return Task.CompletedTask;
        });
        var hoist = UiKit.Toggle(panel, Localization.T("在成员列表中单独显示此身份组"), Json.Bool(role?["hoist"]));
        hoist.Tag = "scoped-role:hoist";
        var ceiling = Json.Int(data["ownPosition"]);
        var position = UiKit.Input(panel, Localization.T("身份组层级"),
            (role is null ? Math.Max(1, Math.Min(10, ceiling - 1)) : Json.Int(role["position"])).ToString(), 7);
        position.Tag = "scoped-role:position";
        var mentionable = UiKit.Toggle(panel, Localization.T("允许所有成员提及此身份组"), Json.Bool(role?["mentionable"]));
        mentionable.Tag = "scoped-role:mentionable";
        var checks = new Dictionary<string, CheckBox>();
        UiKit.Heading(panel, Localization.T("身份组基础权限"));
        var baseChecks = RenderBasePermissionChecks(panel, data, role?["channelPermissions"]);
        foreach (var (key, check) in baseChecks)
        {
            check.Tag = $"scoped-role:channelPermissions:{key}";
        }
        foreach (var item in Json.Arr(data["supportedPermissions"]))
        {
            var key = Json.Str(item);
            if (!EventPermissionVisible(key))
            {
                continue;
            }
            // Four permission keys have their own labels. Any other key is looked up in
            // PermissionLabels and falls back to the raw key when no label is found.
            var label = key switch
            {
                "CREATE_EVENTS" => Localization.T("创建计划活动"),
                "MANAGE_EVENTS" => Localization.T("管理计划活动"),
                "MENTION_EVERYONE" => Localization.T("提及全体成员和所有身份组"),
                "MANAGE_SETTINGS" => Localization.T("管理服务器设置"),
                _ => PermissionLabels.FirstOrDefault(item => item.Key == key).Label ?? key
            };
            checks[key] = UiKit.Toggle(panel, label, role?["permissions"] is JsonArray permissions && permissions.Any(item => Json.Str(item) == key));
            checks[key].Tag = $"scoped-role:permissions:{key}";
            // When ownPermissions is present, the toggles for permissions the caller lacks are
            // disabled. When it is absent, every toggle stays enabled.
            if (data["ownPermissions"] is JsonArray permissionCeiling)
            {
                checks[key].IsEnabled = permissionCeiling.Any(item => Json.Str(item) == key);
            }
        }
        foreach (var template in Json.Arr(data["roleTemplates"]).OfType<JsonObject>())
        {
            // A template whose id is "member" gets the ordinary-member label, and every other
            // template id gets the moderator label.
            UiKit.Button(panel, Json.Str(template["id"]) == "member" ? Localization.T("应用普通成员模板") : Localization.T("应用协管模板"), () =>
            {
                var defaults = (JsonArray)template["permissions"].DeepClone();
                // A template can only turn on permissions the caller holds and that
                // EventPermissionVisible allows. Every other toggle is cleared.
                var names = new HashSet<string>(Json.Arr(data["supportedPermissions"]).Select(item => Json.Str(item)).Where(name => _ownPermissions.Contains(name) && EventPermissionVisible(name)));
                foreach (var pair in checks)
                {
                    pair.Value.IsChecked = names.Contains(pair.Key) && defaults.Any(item => Json.Str(item) == pair.Key);
                }
                foreach (var pair in baseChecks)
                {
                    // A template that leaves out a base channel permission counts as 2. Only a
                    // value of 1 ticks the box, and only if the caller's own base value for that
                    // key is also 1. The box is enabled and focusable only under that same
                    // own-value condition.
                    var defaultAccess = template["channelPermissions"][pair.Key]?.GetValue<int>() ?? 2;
                    pair.Value.IsChecked = defaultAccess == 1 && _ownChannelBase.TryGetValue(pair.Key, out var own) && own == 1;
                    pair.Value.IsEnabled = pair.Value.Focusable = _ownChannelBase.TryGetValue(pair.Key, out own) && own == 1;
                }
                return Task.CompletedTask;
            });
        }
        UiKit.Button(panel, Localization.T("保存更改"), async () =>
        {
            // The ?? operator binds more loosely than &&. So an authorityCurrent delegate, when
            // one is given, fully replaces the built-in comparison of connection, account, account
            // generation, server and token. Tokens match when both are null or when they are equal
            // by ordinal comparison.
            var current = authorityCurrent?.Invoke() ?? _server == connection
                && _ownId == account
                && _cloudAccountGeneration == accountGeneration
                && _settings.Server == server
                && ((token is null && _token is null)
                    || (token is not null && _token is not null && string.Equals(_token, token, StringComparison.Ordinal)));
            // The save is abandoned if the form generation, the community or the bootstrap object
            // has changed. It is also abandoned when no currentCeiling delegate is supplied,
            // because the pattern match needs an int to compare against.
            if (!current
                || generation != _settingsFormGeneration
                || communityId != _communityId
                || data != _bootstrap
                || currentCeiling?.Invoke() is not int claimed)
            {
                throw new TaskCanceledException(Localization.T("社区状态已刷新，请重新打开身份组设置后再保存。"));
            }
            // The level is checked against the ceiling read at save time, not the one read when
            // the form was built. So a rank that has dropped since then is still enforced.
            if (!int.TryParse(position.Text, out var roleLevel) || roleLevel < 1 || roleLevel > 1_000_000 || roleLevel >= claimed)
            {
                throw new ArgumentException(Localization.T("身份组层级必须是正数，并且低于你的最高身份组。"));
            }
            // The cast treats every toggle as two-state. Only checked keys go into the permissions
            // array, and the base channel map holds 1 for each ticked entry, leaving unticked keys
            // out.
            var selected = new JsonArray(checks.Where(item => ((bool)item.Value.IsChecked!)).Select(item => (JsonNode?)item.Key).ToArray());
            var channelSelected = new JsonObject();
            foreach (var pair in baseChecks)
            {
                if (pair.Value.IsChecked == true)
                {
                    channelSelected[pair.Key] = 1;
                }
            }
            var trimmedName = name.Text.Trim();
            var normalizedColor = UiKit.ColorText(color.Text, "#5865F2");
            // The name must be 1 to 26 characters after trimming. The color regex accepts only
            // lowercase hex digits, so the text passes only if UiKit.ColorText gives back
            // something like #5865f2.
            if (trimmedName.Length is < 1 or > 26 || !Regex.IsMatch(normalizedColor, "^#[0-9a-f]{6}$"))
            {
                throw new ArgumentException(Localization.T("名称最多 26 个字符，颜色必须是 #RRGGBB。"));
            }
            var input = new JsonObject
            {
                ["communityId"] = communityId,
                ["name"] = trimmedName,
                ["color"] = normalizedColor,
                ["permissions"] = selected,
                ["channelPermissions"] = channelSelected,
                ["position"] = roleLevel,
                ["hoist"] = hoist.IsChecked == true,
                ["mentionable"] = mentionable.IsChecked == true
            };
            if (role is not null)
            {
                input["roleId"] = Json.Int(role["id"]);
            }
            // The draft resource id is "new:<community>" for a new role, or "<community>:<roleId>"
            // for an existing one. It uses _communityId, which the check above has already shown
            // equals communityId.
            var roleId = role is null ? $"new:{_communityId}" : $"{_communityId}:{Json.Int(role["id"])}";
            // If a role draft is open for a different role, it is dropped so its edits are not
            // merged into this role's draft.
            if (role is not null && _draftSettings.Intent is { } draftingIntent
                && draftingIntent.SaveAction is "community-roles" or "mention-roles"
                && draftingIntent.ResourceId != roleId)
            {
                AbandonSettingsDraft();
            }
            // An existing role is not written here. Its values go into the page draft and the
            // intent is tagged with this role. The draft is then synced and the handler returns,
            // so the real write happens later through the draft's own save.
            if (role is not null)
            {
                _ownRoles.TryGetValue(Json.Int(role["id"]), out var ownSelected);
                _ownChannelRoles.TryGetValue(Json.Int(role["id"]), out var ownChannelSelected);
                ApplyRoleDraft(_pageSave, roleId, trimmedName, normalizedColor, selected, channelSelected, roleLevel, ownSelected, ownChannelSelected, BaseCheckValues(baseChecks, false));
                _draftSettings.Intent.DiscardAction = "community-roles";
                _draftSettings.Intent.ResourceId = roleId;
                SyncCommunitySettingsDraft();
                return;
            }
            // A new role is saved right away. The SettingsSave writes the role, re-renders the
            // roles page afterwards, and records the role in the draft state.
            _pageSave = new SettingsSave(true, () => WriteScopedRoleDraftAsync(save, input, roleId),
                () => RenderCommunitySettingsAsync(Localization.T("社区身份组")),
                () => ApplyRoleDraft(null, roleId, trimmedName, normalizedColor, selected, channelSelected));
            await SaveCommunitySettingsAsync();
        }, true);
        // A new role has no id yet, so the member assignment and delete controls are left off the
        // page.
        if (role is null)
        {
            RememberCommunitySettingsInputs();
            return;
        }
        var roleId = Json.Int(role["id"]);
        var choices = _vm.Members.Select(member => new Choice(member.Id, member.Name)).ToList();
        var memberActions = new StackPanel();
        panel.Children.Add(memberActions);
        var member = UiKit.Select(memberActions, Localization.T("成员"), choices, choices.FirstOrDefault());
        // This tag is different from the scoped-role: prefix used on the role fields.
        member.Tag = "settings-non-draft";
        var memberState = UiKit.Text("", 13, "#F2F3F5", false);
        panel.Children.Add(memberState);
        var memberPending = false;
        // The same handler is built twice: once for adding the chosen member and once for removing
        // them.
        foreach (var assign in new[] { true, false })
        {
            UiKit.Button(memberActions, assign ? Localization.T("添加成员到身份组") : Localization.T("从身份组移除成员"), async () =>
            {
                var saveCommunity = _pageSave;
                var saveMembers = _memberPageSave;
                SettingsSave?[]? refreshed = null;
                // The checks run left to right, and SettleSettingsSavesAsync is awaited only after
                // every cheaper test has passed. Each of these blocks the action: either save slot
                // having no Flush, uploads running, no member chosen, the role not being below the
                // ceiling read at render time, another request still pending, or no server.
                if (saveCommunity?.Flush is null || saveMembers?.Flush is null || AnyUploads
                    || member.SelectedItem is not Choice target || Json.Int(role["position"]) >= ceiling
                    || memberPending || _server is null
                    || !(refreshed = await SettleSettingsSavesAsync(saveCommunity, saveMembers) is { } refreshedSaves ? [.. refreshedSaves] : null).Select(item => item?.Flush).Contains(null))
                {
                    // When the handler bails out, a toast asks the user to save or cancel first.
                    // It appears only if some save still holds a Flush, no upload is running, and
                    // both current slots hold a Flush.
                    if ((refreshed?.Any(item => item?.Flush is not null) ?? saveCommunity?.Flush is not null || saveMembers?.Flush is not null) && !AnyUploads && _pageSave?.Flush is not null && _memberPageSave?.Flush is not null)
                    {
                        _ = Toast(Localization.T("请先保存或取消当前社区外观改动。"));
                    }
                    return;
                }
                memberPending = true;
                // Each slot is cleared only if it still holds the save captured above, so a save
                // installed during the await is not thrown away.
                if (ReferenceEquals(_pageSave, saveCommunity))
                {
                    _pageSave = null;
                }
                if (ReferenceEquals(_memberPageSave, saveMembers))
                {
                    _memberPageSave = null;
                }
                try
                {
                    await _server.MutateAsync(assign ? "community-roles.members.add" : "community-roles.members.remove", new JsonObject
                    {
                        ["communityId"] = communityId,
                        ["roleId"] = roleId,
                        ["userId"] = target.Id
                    });
                    memberState.Text = Localization.T("成员身份组已更新。");
                    await RefreshStructureAsync();
                    await RenderCommunitySettingsAsync(Localization.T("社区身份组"));
                }
                catch (Exception error)
                {
                    try
                    {
                        await RenderCommunitySettingsAsync(Localization.T("社区身份组"));
                    }
                    finally
                    {
                        // The captured saves are put back in a finally block that runs after the
                        // re-render. They survive a failed mutation even if the re-render throws
                        // as well. The wrapped exception then passes the failure on to the caller.
                        _pageSave = saveCommunity;
                        _memberPageSave = saveMembers;
                    }
                    throw new InvalidOperationException(Localization.T("身份组成员未更新。原有修改已保留；请再次选择成员后保存。"), error);
                }
                finally
                {
                    memberPending = false;
                }
            });
        }
        var deleteAsked = false;
        UiKit.Button(memberActions, Localization.T("删除身份组…"), async () =>
        {
            memberState.Text = Localization.T("请确认删除此身份组？");
            memberState.Foreground = new SolidColorBrush((MediaColor)System.Windows.ColorConverter.ConvertFromString("#F23F42")!);
            // The first click only asks; the next click runs the delete, and one after that asks again.
            if (!deleteAsked)
            {
                deleteAsked = true;
                return;
            }
            deleteAsked = false;
            // The message turns red while the delete runs. WithBusy returns false when the delete
            // fails, and then the message is reset to secondary text and nothing is refreshed.
            if (!await WithBusy(memberState, Localization.T("删除失败"), () => _server.MutateAsync("communities.roles.delete", new JsonObject { ["communityId"] = communityId, ["roleId"] = roleId })))
            {
                memberState.Text = Localization.T("身份组还没有删除。");
                memberState.Foreground = ConstantBrush("TextSecondaryBrush", "#A6ADB7");
                return;
            }
            memberState.Text = Localization.T("身份组已删除。");
            memberState.Foreground = ConstantBrush("TextSecondaryBrush", "#A6ADB7");
            await RefreshStructureAsync();
            await RenderCommunitySettingsAsync(Localization.T("社区身份组"));
        });
        RememberCommunitySettingsInputs();
    }
}
