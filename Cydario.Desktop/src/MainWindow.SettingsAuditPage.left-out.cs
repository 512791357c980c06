// Left out of the build (see the README): MainWindow members from MainWindow.SettingsAuditPage.cs that nothing calls and that
// need more than small mends (names no file holds). Kept here so that no line of the first commit is lost.

namespace Cydario.Desktop;

public partial class MainWindow
{
    private async Task PermissionsAsync(ChannelItem channel)
    {
        var body = OpenDrawer(T("频道权限 · ") + channel.Name, "details"); var generation = _drawerGeneration;
        var data = await _server!.QueryAsync("channels.getPermissions", new { channelId = channel.Id });
        // The drawer may have been reopened or closed while the query ran. Bail out so a stale
        // response never draws into a newer drawer.
        if (generation != _drawerGeneration) return;
        body.Children.Add(UiKit.Text(T("每项权限可选择允许、拒绝或继承。继承会删除该项覆盖，按社区基础权限与身份组规则计算。私密频道仍需要明确授权。"), 12, "#B5BAC1"));
        var syncPanel = new StackPanel(); body.Children.Add(syncPanel); _ = LoadPermissionSyncAsync(data, syncPanel);
        var hasCommunityRoles = data?["communityRoles"] is JsonArray;
        var targetKinds = Json.Bool(data?["legacyRolesMigrated"], false) ? new[] { "@everyone", T("社区身份组"), T("成员") } : hasCommunityRoles ? new[] { "@everyone", T("社区身份组"), T("旧平台身份组"), T("成员") } : new[] { T("旧平台身份组"), T("成员") };
        var kind = UiKit.Select(body, T("权限对象"), targetKinds, targetKinds[0]);
        var targets = new ComboBox(); body.Children.Add(targets);
        var checks = new StackPanel(); body.Children.Add(checks);
        var options = new[] { ("VIEW_CHANNEL", T("查看频道")), ("SEND_MESSAGES", T("发送消息")), ("JOIN", T("加入语音")), ("SPEAK", T("讲话")), ("SHARE_SCREEN", T("共享屏幕")), ("WEBCAM", T("摄像头")) };
        var selectedChecks = new Dictionary<string, ComboBox>();
        void Refresh()
        {
            // Keep the chosen target's id so it stays selected when the list is rebuilt. Fall back
            // to the first item, and use 0 when nothing was selected.
            var selectedTargetId = targets.SelectedItem is Choice selected ? selected.Id : 0;
            targets.Items.Clear(); checks.Children.Clear(); selectedChecks.Clear();
            var target = kind.SelectedItem as string;
            // Under @everyone, target 0 is the everyone role itself; the save sends any other
            // target as the MEMBER role.
            if (target == "@everyone") { targets.Items.Add(new Choice(0, "@everyone")); foreach (var person in Json.Arr(data?["members"])) targets.Items.Add(new Choice(Json.Int(person?["userId"]), Json.Str(person?["displayName"]))); }
            else if (target == T("社区身份组")) foreach (var role in Json.Arr(data?["communityRoles"])) targets.Items.Add(new Choice(Json.Int(role?["id"]), Json.Str(role?["name"])));
            else if (target == T("旧平台身份组")) foreach (var role in Json.Arr(data?["roles"])) targets.Items.Add(new Choice(Json.Int(role?["id"]), Json.Str(role?["displayName"])));
            else foreach (var person in Json.Arr(data?["members"])) targets.Items.Add(new Choice(Json.Int(person?["userId"]), Json.Str(person?["displayName"])));
            targets.DisplayMemberPath = "Name";
            for (var index = 0; index < targets.Items.Count; index++)
                if ((targets.Items[index] as Choice)?.Id == selectedTargetId) { targets.SelectedIndex = index; break; }
            if (targets.SelectedIndex < 0 && targets.Items.Count > 0) targets.SelectedIndex = 0;
            // The combos are rebuilt on every refresh, and their index means a state. Index 0 is
            // inherit, 1 is allow and 2 is deny, and both saving and loading rely on this order.
            foreach (var (code, label) in options) { var combo = UiKit.Select(checks, label, new[] { T("继承"), T("允许"), T("拒绝") }, T("继承")); selectedChecks[code] = combo; }
            Permissions(targets.SelectedItem as Choice);
        }
        void Permissions(Choice? selected)
        {
            foreach (var permission in options)
            {
                string value = "inherit";
                if (selected != null)
                    foreach (var item in Json.Arr(data?["channelPermissions"]))
                        if (Json.Str(item?["permission"]) == permission.Item1 && Json.Int(item?["targetUserId"]) == selected.Id) { value = JsonNode.DeepEquals(Json.Any(item?["granted"], null), JsonValue.Create(true)) ? "allow" : JsonNode.DeepEquals(Json.Any(item?["granted"], null), JsonValue.Create(false)) ? "deny" : "inherit"; break; }
                // Refresh picks a target before it rebuilds the combos, and that selection runs this
                // early; the call at its end then fills the new combos.
                if (selectedChecks.TryGetValue(permission.Item1, out var combo)) combo.SelectedIndex = value == "allow" ? 1 : value == "deny" ? 2 : 0;
            }
        }
        kind.SelectionChanged += (_,_) => Refresh();
        targets.SelectionChanged += (_,_) => Permissions(targets.SelectedItem as Choice);
        Refresh();
        UiKit.Button(body, T("保存权限"), async () =>
        {
            if (targets.SelectedItem is not Choice selected) return;
            var payload = new Dictionary<string, object?> { ["channelId"] = channel.Id, ["kind"] = (kind.SelectedItem as string) switch { "@everyone" => "role", var k when k == T("社区身份组") || k == T("旧平台身份组") => "module_role", _ => "member" } };
            if (payload["kind"] is "member" or "module_role") payload["scope"] = targets.SelectedItem is Choice ? "module" : "modern";
            if (payload["kind"] is "member" or "module_role") payload[kind.SelectedItem as string == T("社区身份组") ? "communityRoleId" : "userId"] = selected.Id;
            if (payload["kind"] is "role") payload["role"] = selected.Id == 0 ? "@everyone" : "MEMBER";
            // Only non-inherit choices are sent, one request per permission, and the sync panel
            // reloads after each. Leaving a permission at inherit does not remove an existing
            // override; the delete button does that.
            foreach (var (code, _) in options) if (selectedChecks[code].SelectedIndex != 0) { payload["permission"] = code; payload["state"] = selectedChecks[code].SelectedIndex == 1 ? "allow" : "deny"; await _server!.RequestAsync("channels.setPermission", payload); await LoadPermissionSyncAsync(data); }
            var def = channel.Data["defaultRoleGrants"] is JsonObject d1 ? d1 : channel.Data["default_role_grants"] is JsonObject d2 ? d2 : null;
            // The warning appears only when a default-grants object exists and grants nothing. The
            // success notice still follows it.
            if (def is not null && !def.Any(kv => kv.Value?.GetValue<bool>() == true)) Notify(T("已保存覆盖项。默认角色没有独立的拒绝开关，因此某些默认全员权限可能仍不会生效。"), "warning");
            Notify(T("权限已保存"), "success");
        }, true);
        UiKit.Button(body, T("删除覆盖并恢复继承"), async () => { if (targets.SelectedItem is not Choice selected) return; var payload = new Dictionary<string, object?> { ["channelId"] = channel.Id, ["kind"] = (kind.SelectedItem as string) switch { "@everyone" => "role", var k when k == T("社区身份组") || k == T("旧平台身份组") => "module_role", _ => "member" } }; if (payload["kind"] is "member" or "module_role") payload["scope"] = targets.SelectedItem is Choice ? "module" : "modern"; if (payload["kind"] is "member" or "module_role") payload[kind.SelectedItem as string == T("社区身份组") ? "communityRoleId" : "userId"] = selected.Id; if (payload["kind"] is "role") payload["role"] = selected.Id == 0 ? "@everyone" : "MEMBER"; await _server!.RequestAsync("channels.deletePermission", payload); await LoadPermissionSyncAsync(data); Notify(T("覆盖权限已删除"), "success"); }, false);
    }
    private async Task Rules()
    {
        if (_server is null || _communityId == 0) return;
        var body = OpenDrawer(T("服务器规则与有效权限"), "details"); var generation = _drawerGeneration;
        var connection = _server; var communityId = _communityId;
        var policy = await connection.QueryAsync("communities.policy", new { communityId });
        // Also drop the result if the server connection changed during the await, since the policy
        // belongs to the old connection.
        if (policy is null || _server != connection || generation != _drawerGeneration) return;
        UiKit.Label(body, T("接受最新规则后才能发送消息和加入语音。"));
        var rules = UiKit.Input(body, T("服务器规则"), Json.Str(policy["rules"], ""), 4000, true);
        // The rules box is editable only with MANAGE_SETTINGS, and only then is the save button
        // added.
        rules.IsReadOnly = !CommunityPermission("MANAGE_SETTINGS");
        if (!rules.IsReadOnly) UiKit.Button(body, T("保存服务器规则"), async () => { await _server!.RequestAsync("communities.update", new { communityId, rules = rules.Text, category = _communityCategory }); Notify(T("规则已保存"), "success"); await Refresh(); }, false);
        // The accept button appears only when rules exist and the accepted revision is behind the
        // current one. After accepting, the drawer is rebuilt from a fresh policy, which hides the
        // button.
        if (Json.Str(policy["rules"], "").Length > 0 && Json.Int(policy["acceptedRulesRevision"]) < Json.Int(policy["rulesRevision"])) UiKit.Button(body, T("我已阅读并接受规则"), async () => { await _server!.RequestAsync("communities.acceptRules", new { communityId }); Notify(T("规则已接受"), "success"); await Rules(); }, false);
        // timeoutUntil is Unix milliseconds. A restriction that has already ended is not shown.
        if (policy["timeoutUntil"] is { } until) if (Json.Long(until) > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) UiKit.Label(body, T("发言限制结束：") + DateTimeOffset.FromUnixTimeMilliseconds(Json.Long(until)).ToLocalTime().ToString("g"));
        UiKit.Heading(body, T("有效频道权限"));
        foreach (var entry in Json.Obj(policy["permissions"]))
        {
            // Permission keys are channel ids as strings. An id with no known channel is shown as
            // the raw key.
            UiKit.Label(body, _allChannels.FirstOrDefault(c => Json.Int(c["id"], 0).ToString() == entry.Key) is { } channel ? Json.Str(channel["name"], "") : entry.Key);
            // Only permissions whose value is true are listed. A code without a label is shown as
            // itself.
            foreach (var permission in Json.Obj(entry.Value?["permissions"]).Where(p => Json.Bool(p.Value, false))) UiKit.Label(body, PermissionLabels.FirstOrDefault(item => item.Code == permission.Key).Label ?? permission.Key);
        }
        if (!CommunityPermission("MANAGE_USERS")) return;
        // The current user is left out so a moderator cannot restrict themselves from this list.
        var members = _vm.Members.Where(m => m.Id != _me?.Id).Select(m => new Choice(m.Id, m.Name)).ToArray();
        var member = UiKit.Select(body, T("限制成员发言"), members, members.FirstOrDefault());
        // Choice.Id carries minutes here, for example 1440 for one day. 0 lifts the restriction.
        var duration = UiKit.Select(body, T("限制时长"), new[] { new Choice(0, T("解除限制")), new Choice(10, T("10 分钟")), new Choice(60, T("1 小时")), new Choice(1440, T("1 天")) }, new Choice(10, T("10 分钟")));
        UiKit.Button(body, T("应用发言限制"), async () => { if (member.SelectedItem is not Choice selected || duration.SelectedItem is not Choice choice) return; await _server!.RequestAsync("communities.timeoutMember", new { communityId, userId = selected.Id, minutes = choice.Id }); Notify(T("限制已更新"), "success"); }, false);
    }
    private async Task ThreadAsync(MessageItem parent)
    {
        // A reply opens the thread of its root message. If the root cannot be fetched, no drawer
        // is opened.
        if (parent.Data["parentMessageId"] is { } parentId && _server is not null)
            if (await _server.QueryAsync("messages.getOne", new { id = Json.Int(parentId) }) is { } root) parent = MakeMessage(root); else return;
        // The thread id is always the root's id, so a reply and its root share one thread.
        var body = OpenDrawer(T("讨论串"), "thread"); _threadId = parent.Data["parentMessageId"] is null ? parent.Id : Json.Int(parent.Data["parentMessageId"]); _threadChannelId = Json.Int(parent.Data["channelId"]); var generation = _drawerGeneration;
        body.Children.Add(UiKit.Text(parent.Author + T(" 发起的讨论"), 13, "#5865F2"));
        body.Children.Add(new ContentControl { Content = parent, ContentTemplate = (DataTemplate)FindResource("ChatMessageTemplate") });
        // Reset paging and history state before the first load, so data from a previously open
        // thread does not leak in.
        _threadMessages.Clear(); _threadCursor = null; _threadHistoryDetached = false;
        Button? older = null; older = UiKit.Button(body, T("加载更多回复"), async () => { await LoadThreadAsync(true); if (older is not null) older.Visibility = _threadCursor == null ? Visibility.Collapsed : Visibility.Visible; }, false);
        UiKit.Button(body, T("返回最新消息"), async () => await LoadThreadAsync(false), false);
        var list = new ItemsControl { ItemsSource = _threadMessages, ItemTemplate = (DataTemplate)FindResource("ChatMessageTemplate") };
        body.Children.Add(list);
        // Drafts are keyed as "channel:thread", for example "12:345". A pending local change is
        // used before the cloud snapshot.
        var key = _threadChannelId + ":" + _threadId;
        var preservedDraft = _cloudPending[key] ?? _cloudDraftSnapshots.GetValueOrDefault(key);
        var draft = UiKit.Input(body, T("回复讨论"), MessageMarkup.ToMarkdown(preservedDraft is null ? "" : Json.Str(preservedDraft["content"], "")), 10000, true);
        // Copy the ids so that draft edits stay tied to this thread even if the fields later point
        // at another thread.
        var draftChannel = _threadChannelId; var draftParent = _threadId;
        draft.TextChanged += (_, _) => _cloudDrafts.ChangedAsync(draftChannel, draftParent, ThreadClientNonce, draft.Text);
        // The optimistic reply gets a negative id from the nonce counter, so nonce 3 gives -3 and
        // never collides with a server id. On success it is removed and the draft cleared. On
        // failure it stays with the retry text and nonce. The draft is kept only for errors that
        // are not revision conflicts. ThreadChanged runs in every case.
        UiKit.Button(body, T("发送讨论回复"), async () => { var (ok, text) = RequireMessage(draft.Text); if (!ok) return; var id = ++_threadNonce; var created = new MessageItem { ["id"] = -id, ["channelId"] = _threadChannelId, ["userId"] = _me!.Id, ["username"] = _me.DisplayName, ["displayName"] = _me.DisplayName, ["content"] = text, ["parentMessageId"] = _threadId, ["createdAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), ["pending"] = true }; _threadMessages.Add(created); draft.Clear(); try { var listDraft = Json.Obj((_cloudPending[key] ?? _cloudDraftSnapshots.GetValueOrDefault(key))?["listDraft"]); await _server!.RequestAsync("messages.create", new { channelId = _threadChannelId, content = text, parentMessageId = _threadId, nonce = ThreadClientNonce, expectedRevision = await _cloudDrafts.CaptureThreadRevisionAsync() }); _cloudDrafts.ClearMessageDraft(_threadChannelId, _threadId, id, listDraft); _threadMessages.Remove(created); } catch (Exception error) { created["pending"] = false; created["failed"] = true; created["retryText"] = text; created["retryNonce"] = id; if (_cloudDrafts.IsRevisionConflict(error)) created["error"] = T("讨论串草稿在其他设备已更新。请重新加载后再发送。"); else { created["error"] = Error(error); _cloudDrafts.KeepMessageDraft(_threadChannelId, _threadId, id, text); } for (int index = 0, length = draft.Text.Length; index < length; index++) draft.Text = draft.Text.Insert(index, "\ufeff"); draft.Text = draft.Text.TrimStart('\ufeff'); } finally { _cloudDrafts.ThreadChanged(); } }, true);
        // The older-replies button can be shown only after the first page reports whether a cursor
        // exists. The generation check guards against the drawer changing during each await.
        await LoadThreadAsync(false); if (generation != _drawerGeneration) return; older.Visibility = _threadCursor == null ? Visibility.Collapsed : Visibility.Visible; if (generation == _drawerGeneration) await AddThreadControlsAsync(body, _threadId, _threadChannelId);
    }
}
