/*
 * Merges cloud-synced preferences and composer drafts into local settings, keeping local edits and
 * recording conflicts instead of overwriting them. It also runs the upload of pending cloud
 * changes so that only one flush owns the shared pending state at a time. The file builds several
 * surfaces: a colour picker that links preset swatches, a hue slider and a saturation palette to
 * one hex text box; a paged community audit log; and a public community directory with search,
 * preview and join. Each asynchronous surface captures generation counters (account, server,
 * channel, navigation, settings form) and a local version when it starts. It drops any awaited
 * result once one of those has changed or its panel has closed. Busy flags taken through
 * BusyHold.Scope keep each surface to one load or join in flight, and the join commits all local
 * state inside AppState.RunDirectoryJoinMutation.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Web;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using HtmlAgilityPack;
using Cydario.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Cydario.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Applies one cloud payload holding "preferences" and "drafts" arrays, where each item carries
    /// a revision. A preference is written into _settings only when it is neither stale, in
    /// conflict, nor shadowed by a local unsynced edit. A draft only affects the top-level composer
    /// of a channel. After both passes the method marks cloud sync ready, queues uploads for local
    /// drafts the cloud has no revision for, and saves settings and pending drafts once.
    /// </summary>
    private void ApplyCloudUserData(JsonNode data)
    {
        foreach (var p in Json.Arr(data["preferences"]))
        {
            if (p is null) continue;
            var key = Json.Str(p["key"]);
            var remoteRevision = Json.Int(p["revision"]);
            // Stale items are dropped: a remote revision lower than the one already recorded for
            // this key is ignored. An equal revision passes, so a repeat of the same payload is
            // processed again. A key never seen has revision 0.
            if (_cloudPreferenceVersions.GetValueOrDefault(key) > remoteRevision) continue;
            // The local value is serialized to JSON text, with "null" for an absent key, so it can
            // be compared textually with baselines and remote values.
            var currentCloud = CurrentCloudPreferences().GetValueOrDefault(key)?.ToJsonString() ?? "null";
            // Read before the version is overwritten two lines below, because the conflict
            // decision needs the revision known before this item arrived.
            var previousCloud = _cloudPreferenceVersions.GetValueOrDefault(key);
            // The snapshot is kept for every non-stale item, including ones that end up in
            // conflict, so the latest remote copy stays available.
            _cloudPreferenceSnapshots[key] = p.DeepClone();
            _cloudPreferenceVersions[key] = remoteRevision;
            // A local edit is pending when sync is ready and the stored baseline differs from the
            // current local value. Before the first sync completes, _cloudReady is false, so this
            // branch is skipped and the remote value is applied.
            if (_cloudReady && _cloudPreferenceBaseline.TryGetValue(key, out var baseline) &&
                baseline != currentCloud)
            {
                // The remote value already equals the local edit, for example because another
                // device made the same change. That value becomes the new baseline and any
                // conflict is cleared.
                if (p["value"]?.ToJsonString() == currentCloud)
                {
                    _cloudPreferenceBaseline[key] = currentCloud;
                    _cloudPreferenceConflicts.Remove(key);
                    continue;
                }
                // This is an echo of this client's own upload: the value was sent at revision N
                // and the server stored it as N+1 with identical JSON. For example, sent.Version
                // 4, remote 5 and the same value mean the upload landed, so the sent value becomes
                // the baseline.
                if (_cloudPreferenceInFlight.TryGetValue(key, out var sent) &&
                    sent.Version + 1 == remoteRevision &&
                    p["value"]?.ToJsonString() == sent.Value)
                {
                    _cloudPreferenceBaseline[key] = sent.Value;
                    _cloudPreferenceConflicts.Remove(key);
                    continue;
                }
                // A different remote value arrived. It is recorded as a conflict only when its
                // revision moved past the one known before this item. In both cases the local edit
                // is kept and the remote value is not applied.
                if (remoteRevision > previousCloud) _cloudPreferenceConflicts.Add(key);
                continue;
            }
            // A key already in conflict is left untouched, even when no local edit is pending,
            // until the conflict is cleared by one of the branches above.
            if (_cloudPreferenceConflicts.Contains(key)) continue;
            // Read as a string for the text-valued keys; the boolean and object keys read
            // p["value"] directly.
            var value = Json.Str(p["value"]);
            switch (key)
            {
                case "language":
                    // Only zh, en and system are accepted; any other value falls back to en.
                    _settings.Language = value is "zh" or "en" or "system" ? value : "en";
                    break;
                case "translationLanguage":
                    // The cloud value "system" is stored locally as an empty string.
                    _settings.TranslationLanguage = value == "system" ? "" : value;
                    break;
                case "theme":
                    _settings.Theme = value;
                    // Applied immediately so the window shows the synced theme without a restart.
                    ThemePalette.Apply(value);
                    break;
                case "notifications":
                    // Parsing ignores case. IsDefined rejects numeric text that parses to an
                    // undefined member, such as "99". Invalid input leaves the current mode
                    // unchanged.
                    if (Enum.TryParse<MessageNotificationMode>(value, true, out var mode) &&
                        Enum.IsDefined(mode))
                        _settings.DefaultNotificationMode = mode;
                    break;
                case "soundEffects":
                    _settings.InterfaceSounds = Json.Bool(p["value"]);
                    break;
                case "notificationMutes":
                    // A missing or non-object value resets mutes to an empty object. The clone
                    // detaches the object from the payload tree before it is stored.
                    _notificationMutes = p["value"]?.DeepClone() as JsonObject ?? new();
                    RefreshNotificationMutes();
                    break;
            }
            // Version and baseline are recorded after applying, including for keys the switch does
            // not handle. The baseline is read back from local state, so it reflects
            // normalisation: for example, a remote language "fr" is stored as en, and the baseline
            // becomes "en".
            _cloudPreferenceVersions[key] = remoteRevision;
            _cloudPreferenceBaseline[key] = CurrentCloudPreferences().GetValueOrDefault(key)?.ToJsonString() ?? "null";
        }
        foreach (var d in Json.Arr(data["drafts"]))
        {
            if (d is null) continue;
            var channelId = Json.Int(d["channelId"]);
            var parentId = Json.Int(d["parentMessageId"]);
            // Draft keys take the form channelId:parentMessageId. For example, 12:0 is channel
            // 12's main composer and 12:87 is a reply under message 87.
            var key = channelId + ":" + parentId;
            var remoteRevision = Json.Int(d["revision"]);
            // Same staleness rule as preferences: a revision older than the recorded one is
            // ignored, and an unseen key counts as 0.
            if (_cloudDraftVersions.GetValueOrDefault(key) > remoteRevision) continue;
            // Tells whether this draft had synced before on this device. Below, that decides
            // whether a differing local draft counts as a first-sync collision.
            var hadCloudBaseline = _cloudDraftVersions.ContainsKey(key);
            _cloudDraftVersions[key] = remoteRevision;
            _cloudDraftSnapshots[key] = d.DeepClone();
            // Replies and private forum threads cannot be safely restored into one shared composer.
            // Only default channel drafts participate in cross-device composer restoration.
            if (parentId != 0 || _cloudPending.ContainsKey(key) || _oversizedLocalDrafts.Contains(key)) continue;
            // The local draft is read only now, after replies, pending uploads and oversized
            // drafts have been filtered out.
            var localDraft = GetComposerDraft(channelId);
            // Cloud drafts are stored as HTML; ImportComposer turns them back into text and a
            // mention list so they compare with the local draft.
            var (remoteText, remoteMentions) = ImportComposer(Json.Str(d["content"]));
            // On first sync, a non-empty local draft that differs in text or mentions is kept
            // instead of the remote one. It is queued as a blocked upload at expected revision 0.
            if (!hadCloudBaseline && !localDraft.IsEmpty &&
                (localDraft.Text != remoteText ||
                 !localDraft.Mentions.AsSpan().SequenceEqual(remoteMentions)))
            {
                // If TrySet refuses the entry, the key is added to _oversizedLocalDrafts. Later
                // passes then skip this draft through the filter above.
                if (CloudDraftStorage.TrySet(_cloudPending, key, new JsonObject
                {
                    ["channelId"] = channelId,
                    ["parentMessageId"] = 0,
                    ["content"] = ComposeHtml(localDraft.Text, localDraft.Mentions),
                    ["title"] = _forumTitles.GetValueOrDefault(channelId, ""),
                    ["expectedRevision"] = 0,
                    ["blocked"] = true
                }))
                    continue;
                _oversizedLocalDrafts.Add(key);
                continue;
            }
            // The open channel's composer holds text that differs from its saved draft, meaning
            // the user is typing, so the remote draft does not replace live input. During a
            // channel switch the composer is not current, so this guard does not apply.
            if (_channelId == channelId && !_switchingChannel && Composer.Text != localDraft.Text) continue;
            // The record copy keeps the draft's other fields and replaces only its text and
            // mentions with the remote ones.
            var merged = localDraft with { Text = remoteText, Mentions = remoteMentions };
            // An empty remote draft removes both the structured entry and the plain-text entry
            // instead of storing blanks.
            if (merged.IsEmpty)
            {
                _settings.ChannelDrafts.Remove(channelId);
                _settings.Drafts.Remove(channelId);
            }
            else
            {
                _settings.ChannelDrafts[channelId] = merged;
                _settings.Drafts[channelId] = remoteText;
            }
            // The forum title follows the remote draft; a missing title becomes whatever Json.Str
            // returns for a null node.
            _forumTitles[channelId] = Json.Str(d["title"]);
            // Only the open channel's composer is refreshed, and only after the first sync. During
            // the first pass only the settings entry is updated.
            if (_channelId == channelId && _cloudReady) RestoreComposerDraft(merged);
        }
        // Establish every remaining cloud baseline before queueing any new local draft snapshot.
        if (!_cloudReady)
            foreach (var preference in CurrentCloudPreferences())
                _cloudPreferenceBaseline[preference.Key] = preference.Value?.ToJsonString() ?? "null";
        // From here on, preferences whose baseline differs from the local value go through the
        // conflict branch above.
        _cloudReady = true;
        // Every main-composer draft with no cloud revision and no pending upload is queued with
        // expected revision 0, so drafts written before or during offline use reach the cloud.
        // Reply drafts are never queued here, because only the ":0" key is checked.
        foreach (var pair in _settings.ChannelDrafts)
            if (!_cloudDraftVersions.ContainsKey(pair.Key + ":0") &&
                !_cloudPending.ContainsKey(pair.Key + ":0"))
                QueueCloudDraft(pair.Key, pair.Value.Text,
                    _forumTitles.GetValueOrDefault(pair.Key, ""), 0, pair.Value.Mentions);
        // Settings and pending drafts are written once, after both passes, rather than per item.
        _settings.Save();
        PersistCloudDrafts();
    }


    /// <summary>
    /// Renders the account sync and inbox page through a CloudSettingsScope bound to the current
    /// connection: userData.get reads the account data and the cloud sync pushes local changes.
    /// The notification inbox (RenderNotificationInboxAsync, MainWindow.NotificationInbox.cs) is drawn below
    /// the choices once the account data loaded.
    /// </summary>
    private async Task RenderCloudSettingsAsync(Panel panel)
    {
        if (_server is not { } connection) return;
        var scope = new CloudSettingsScope
        {
            context = CaptureSurfaceContext(), window = this, account = _cloudAccountGeneration, server = _settings.Server,
            form = _settingsFormGeneration, panel = panel, choices = new StackPanel(), controls = []
        };
        scope.api = new CloudSettingsApi(() => connection.QueryAsync("userData.get"),
            () => SyncCloudAccountAsync(connection),
            target => AppendInboxPageAsync(target, connection, scope.form));
        await scope.LoadAsync();
    }

    /// <summary>
    /// Forwards to the notification inbox renderer with the same paging argument.
    /// </summary>
    private Task AppendInboxPageAsync(Panel panel, ServerConnection connection, int generation,
        int? beforeId = null)
        => RenderNotificationInboxAsync(panel, connection, generation, beforeId);

    /// <summary>
    /// userData.get answers with the payload itself; an empty answer applies nothing.
    /// </summary>
    private static JsonNode UserDataPayload(JsonNode? data) => data ?? new JsonObject();

    /// <summary>
    /// Builds the inbox page request. For example, null gives {} for the newest page, and 42 gives
    /// {"beforeId":42} for older entries.
    /// </summary>
    internal static JsonObject InboxPageInput(int? beforeId) => beforeId is null
        ? new JsonObject()
        : new JsonObject { ["beforeId"] = beforeId.Value };


    /// <summary>
    /// Adds colour swatches and a collapsed custom picker, all linked to one hex text box. The box
    /// holds the chosen value. Swatches and the palette write into it, and its TextChanged events
    /// update swatch borders, the hue slider and the palette. A local syncing flag stops the
    /// palette from writing back into the box when code moved it.
    /// </summary>
    private static void AddColorPresets(Panel panel, TextBox input)
    {
        // Sixteen fixed presets; clicking one writes that exact string into the box.
        string[] colors = ["#99AAB5", "#FFFFFF", "#1ABC9C", "#2ECC71",
            "#3498DB", "#5865F2", "#9B59B6", "#E91E63",
            "#F1C40F", "#E67E22", "#E74C3C", "#95A5A6",
            "#11806A", "#1F8B4C", "#206694", "#71368A"];
        var presets = new WrapPanel { Margin = new Thickness(0, 4, 0, 12) };
        foreach (var hex in colors)
        {
            var swatch = new Button
            {
                Width = 30, MinWidth = 0, Height = 30, Padding = new Thickness(0),
                Margin = new Thickness(0, 0, 6, 6),
                Background = (Brush)new BrushConverter().ConvertFromString(hex)!, ToolTip = hex
            };
            AutomationProperties.SetName(swatch, Localization.T("颜色") + " " + hex);
            swatch.Click += (_, _) => input.Text = hex;
            // Each swatch subscribes its own handler, so each one updates only its own border when
            // the text changes.
            input.TextChanged += (_, _) => Synchronize();
            void Synchronize()
            {
                // The comparison trims and ignores case, so " #ffffff" in the box still highlights
                // the "#FFFFFF" swatch.
                var selected = string.Equals(input.Text.Trim(), hex, StringComparison.OrdinalIgnoreCase);
                swatch.BorderBrush = selected
                    ? swatch.TryFindResource("AccentBrush") as Brush : swatch.TryFindResource("SearchBorderBrush") as Brush;
            }
            // Sets the border once from the box's starting text, before any edit happens.
            Synchronize();
            presets.Children.Add(swatch);
        }
        panel.Children.Add(presets);
        var palette = new SaturationPalette
        {
            Height = 130, MinWidth = 180, MaxWidth = 320,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 8)
        };
        var hue = new Slider
        {
            Minimum = 0, Maximum = 360, SmallChange = 1, LargeChange = 15,
            MaxWidth = 320, HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 0, 12)
        };
        AutomationProperties.SetName(palette, Localization.T("颜色"));
        AutomationProperties.SetName(hue, Localization.T("色相"));
        // Marks a palette change made by code, from the hue slider or the text box, so that the
        // next Apply call does not rewrite the box.
        var syncing = false;
        void Apply(Color color)
        {
            // The write is skipped, and the flag consumed, when the change came from code.
            if (syncing) { syncing = false; return; }
            // Formats RGB as uppercase two-digit hex; for example, R=88, G=101, B=242 gives
            // #5865F2.
            input.Text = $"#{color.R:X2}{color.G:X2}{color.B:X2}";
        }
        palette.Selected += () => Apply(palette.Color);
        // The flag is set before the hue changes so the palette's resulting selection does not
        // overwrite the text.
        hue.ValueChanged += (_, _) => { syncing = true; palette.Hue = hue.Value; };
        input.TextChanged += (_, _) =>
        {
            // Only text typed into the focused box drives the picker, and only when
            // ColorHex.TryParse accepts it. Swatch clicks and Apply write the box while focus is
            // elsewhere, so they do not feed back here.
            if (!input.IsFocused || !ColorHex.TryParse(input.Text, out var hex)) return;
            // The palette takes the parsed colour and its hue drives the slider.
            var color = (Color)ColorConverter.ConvertFromString(hex)!;
            // Both assignments below can move the palette, and the flag makes the next Apply skip
            // its write.
            syncing = true;
            palette.SetColor(color);
            hue.Value = palette.Hue;
        };
        // Seeds the slider and palette from an existing valid value when the picker is built.
        if (ColorHex.TryParse(input.Text, out var existingHex))
        {
            palette.SetColor((Color)ColorConverter.ConvertFromString(existingHex)!);
            hue.Value = palette.Hue;
        }
        var custom = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        custom.Children.Add(palette);
        custom.Children.Add(hue);
        // The custom picker is placed after the presets and starts collapsed.
        panel.Children.Add(new Expander
        {
            Header = Localization.T("自定义颜色"), Content = custom,
            IsExpanded = false, Margin = new Thickness(0, 0, 0, 8)
        });
    }

    /// <summary>
    /// The audit log is readable only when the server supports the feature, a community is
    /// selected, the moderation community has no systemKey, and the user holds MANAGE_USERS. It is
    /// re-evaluated on every access, so checks made after an await see the current state.
    /// </summary>
    private bool CanReadCommunityAudit => SupportsServerFeature("communityAudit") &&
        _communityId > 0 && CurrentModerationCommunity is { } community &&
        string.IsNullOrEmpty(Json.Str(community["systemKey"])) &&
        CommunityPermission("MANAGE_USERS");

    /// <summary>
    /// Removes control characters and Unicode format characters, such as zero-width and
    /// bidirectional marks, then keeps at most the first 240 characters.
    /// </summary>
    private static string SafeAuditText(string text)
        => new(text.Where(c => !char.IsControl(c) &&
            char.GetUnicodeCategory(c) != UnicodeCategory.Format).Take(240).ToArray());

    /// <summary>
    /// Maps an audit action code to a localized label. A suffix after the first colon is shown as a
    /// member id when it is a positive integer. For example, "member.ban:42" gives the ban label
    /// followed by member 42, while "member.ban:x" gives only the label. Unknown codes show a
    /// generic prefix plus the sanitized raw code.
    /// </summary>
    private static string CommunityAuditAction(string action)
    {
        // Splitting with a count of 2 keeps any further colons inside the second part.
        var parts = action.Split(':', 2);
        var label = parts[0] switch
        {
            "private_thread_deleted" => Localization.T("删除私密讨论"),
            "private_thread_created" => Localization.T("创建私密讨论"),
            "private_thread_member_added" => Localization.T("添加讨论成员"),
            "private_thread_member_removed" => Localization.T("移除讨论成员"),
            "private_thread_renamed" => Localization.T("重命名私密讨论"),
            "private_thread_archived" => Localization.T("归档私密讨论"),
            "private_thread_reopened" => Localization.T("重新打开私密讨论"),
            "private_thread_locked" => Localization.T("锁定私密讨论"),
            "private_thread_unlocked" => Localization.T("解锁私密讨论"),
            "ownership-transferred" => Localization.T("转移服务器所有权"),
            "created" => Localization.T("创建服务器"),
            "updated" => Localization.T("更新服务器资料"),
            "deleted" => Localization.T("删除服务器"),
            "icon_changed" => Localization.T("更换服务器图标"),
            "banner_changed" => Localization.T("更换服务器横幅"),
            "joined_by_invite" => Localization.T("通过邀请加入"),
            "joined-directory" => Localization.T("通过公开目录加入"),
            "admin_joined_visibly" => Localization.T("管理员加入"),
            "role-created" => Localization.T("创建身份组"),
            "role-updated" => Localization.T("更新身份组"),
            "role-deleted" => Localization.T("删除身份组"),
            "role-assigned" => Localization.T("分配身份组"),
            "role-removed" => Localization.T("移除身份组"),
            "default-channel-permissions-updated" => Localization.T("更新默认频道权限"),
            "category-permissions-updated" => Localization.T("更新分类权限"),
            "channel-permissions-synced" => Localization.T("同步频道权限"),
            "channel-permissions-unsynced" => Localization.T("取消频道权限同步"),
            "rules.update" => Localization.T("更新服务器规则"),
            "thread.update" => Localization.T("更新讨论串状态"),
            "member.kick" => Localization.T("移出此服务器"),
            "member.ban" => Localization.T("封禁此服务器成员"),
            "member.unban" => Localization.T("解除此服务器封禁"),
            "member.timeout" => Localization.T("调整成员发言限制"),
            _ => ""
        };
        // An empty label marks an unknown action. The raw code is sanitized before display because
        // it comes from the server.
        if (label.Length == 0) return Localization.T("其他操作：") + SafeAuditText(action);
        // A zero, negative or non-numeric suffix is dropped, and only the label is shown.
        return parts.Length == 2 && long.TryParse(parts[1], out var userId) && userId > 0
            ? label + " · " + Localization.T("成员") + " " + userId : label;
    }

    /// <summary>
    /// Renders the audit log with refresh and load-more buttons. It captures the server, settings
    /// form generation and account at the start, plus a local version counter. Each read compares
    /// them after its await and drops the result if any changed or permission was lost. It also
    /// registers _invalidateCommunityAudit and _reloadCommunityAudit so other code can reset or
    /// rebuild this view. An optional query replaces the network call.
    /// </summary>
    private async Task RenderCommunityAuditAsync(Panel panel, int communityId,
        Func<JsonObject, Task<JsonNode?>>? query = null)
    {
        // Also rejects a communityId that is no longer the selected community.
        if (!CanReadCommunityAudit || communityId != _communityId)
        {
            UiKit.Label(panel, Localization.T("当前没有此服务器的操作记录权限。"));
            return;
        }
        var server = _server;
        var renderGeneration = _settingsFormGeneration;
        var account = _ownId;
        // Raised by every fresh read and every invalidation; a read whose captured value no longer
        // matches discards its result.
        var version = 0L;
        var loading = false;
        UiKit.Heading(panel, Localization.T("服务器操作记录"),
            Localization.T("查看成员、身份组和频道权限相关操作，仅显示你有权查看的当前服务器记录。"));
        var status = UiKit.Text("", 12, "#F2F3F5"); panel.Children.Add(status);
        var rows = new StackPanel(); panel.Children.Add(rows);
        // Item ids already shown, so overlapping pages do not add duplicate rows.
        var seen = new HashSet<int>();
        // Null until the first page returns; it then holds the server's next cursor.
        int? cursor = null;
        // Create the controls before any fallible await so background refresh can
        // immediately disable the retained manager's actions for cross-server navigation.
        Button? refreshButton = null; Button? more = null;
        refreshButton = UiKit.Button(panel, Localization.T("刷新记录"),
            () => Read(false));
        more = UiKit.Button(panel, Localization.T("加载更多记录"),
            () => Read(true));
        more.Visibility = Visibility.Collapsed;
        // Also clears loading, so a read invalidated mid-flight does not block the next one.
        _invalidateCommunityAudit = () =>
        {
            // Invalidate before changing controls so an older query cannot render a
            // later read's rows, cursor or action state when it returns.
            version++; loading = false; seen.Clear(); rows.Children.Clear();
            cursor = null; status.Text = "";
            if (more is not null) more.Visibility = Visibility.Collapsed;
            UiKit.SetActionsEnabled(panel, true);
        };
        // Rebuilds the whole view on the same panel with the same community and query.
        _reloadCommunityAudit = () => RenderCommunityAuditAsync(panel, communityId, query);
        await Read(false);
        // A fresh read (append false) raises the version and asks for cursor 0, while an append
        // asks for the stored cursor. A second read while one is loading is refused.
        async Task Read(bool append)
        {
            // A read while another is loading returns at once; loading is cleared when it ends.
            if (loading) return;
            loading = true;
            try { await ReadPage(append); }
            finally { loading = false; }
        }
        async Task ReadPage(bool append)
        {
            if (!append) version++;
            var current = version;
            var client = ManagementClient();
            status.Text = Localization.T("正在读取操作记录…"); more.Visibility = Visibility.Collapsed;
            try
            {
                // The first page uses cursor 0, and appending uses the last page's cursor. An
                // append with no stored cursor also falls back to 0.
                var pages = append && cursor is not null ? new[] { cursor.Value } : new[] { 0 };
                var page = await (query is null
                    ? client.Query("communities.getAudit",
                        new JsonObject { ["communityId"] = communityId, ["cursor"] = pages[0] })
                    : query(new JsonObject { ["cursor"] = pages[0] }));
                // The result is dropped if the connection, settings form, account, read version or
                // permission changed during the await.
                if (server != _server || renderGeneration != _settingsFormGeneration ||
                    account != _ownId || current != version || !CanReadCommunityAudit) return;
                // Old rows are cleared only once the result is known to be current, so the
                // previous list stays visible while loading.
                if (!append) { seen.Clear(); rows.Children.Clear(); }
                AddRows(page);
                // The stored cursor drives paging: load more is offered only when it is 0 or
                // greater.
                cursor = Json.Int(page["cursor"]);
                var windows = page["serverWindows"];
                // The status range joins the server's streamEvents since and until values with a
                // slash.
                var range = $"{Json.Str(windows?["streamEvents"]?["since"])}/{Json.Int(windows?["streamEvents"]?["until"])}";
                status.Text = rows.Children.Count == 0
                    ? Localization.T("在此数据范围内没有服务器操作记录。")
                    : Localization.T("按最新操作排序。相对时间的绝对范围为 ") + range;
                more.Visibility = cursor is >= 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                if (server != _server || renderGeneration != _settingsFormGeneration ||
                    account != _ownId || current != version || !CanReadCommunityAudit) return;
                // A failed fresh read clears the list so stale rows are not shown beside the
                // error. A failed append keeps the rows already loaded.
                if (!append) { seen.Clear(); rows.Children.Clear(); }
                status.Text = Localization.T("操作记录读取失败：") + UserError.Format(ex);
            }
            // Reached after success or failure, but not after a stale result returned early.
            UiKit.SetActionsEnabled(panel, true);
        }
        // Builds one wrapped text row per new item from the actor, action label, subject and time.
        // Items without a positive id, or already seen, are skipped.
        void AddRows(JsonNode? page)
        {
            foreach (var item in Json.Arr(page?["items"]))
            {
                var id = Json.Int(item?["id"]);
                if (item is null || id <= 0 || !seen.Add(id)) continue;
                var actor = item["actor"];
                // The actor is shown by nickname, with @username as the fallback. When there is no
                // username, the system label is the fallback. If that still yields nothing, the
                // actor's user id is shown.
                var message = Json.Str(actor?["nickname"], actor?["username"] is null ? Localization.T("系统") : "@" + Json.Str(actor["username"]));
                if (string.IsNullOrEmpty(message)) message = Localization.T("成员") + " " + Json.Int(item["actorUserId"]);
                message += " · " + CommunityAuditAction(Json.Str(item["action"]));
                var subject = item["subject"];
                if (subject is not null)
                {
                    // The subject follows the same nickname then @username order. A subject object
                    // with neither adds nothing.
                    var subjectName = Json.Str(subject["nickname"], subject["username"] is null ? "" : "@" + Json.Str(subject["username"]));
                    if (!string.IsNullOrEmpty(subjectName)) message += " · " + subjectName;
                }
                else if (Json.Int(item["subjectUserId"]) != 0) message += " · " + Localization.T("成员") + " " + Json.Int(item["subjectUserId"]);
                // createdAt is Unix time in milliseconds; for example, 1000 is one second after
                // the epoch. Missing and non-positive values add no time.
                var created = item["createdAt"]?.GetValue<double>();
                if (created is > 0) message += " · " + new DateTimeOffset(DateTime.UnixEpoch.AddMilliseconds(created.Value)).ToString("G");
                // The whole composed line is sanitized, so names from the server cannot add
                // control or format characters. It is capped at 240 characters.
                var label = UiKit.Text(SafeAuditText(message), 13, "#F2F3F5"); label.Padding = new Thickness(0, 6, 0, 6);
                label.TextWrapping = TextWrapping.Wrap; label.MaxWidth = 660; rows.Children.Add(label);
            }
        }
    }

    /// <summary>
    /// A directory entry is listed only with a name; RenderEntries shows the returned error and the
    /// placeholder in place of one without.
    /// </summary>
    private static class CommunityDirectoryEntryValidation
    {
        internal static string InvalidPlaceholder => Localization.T("此服务器的目录信息不完整。");
        internal static string? Validate(JsonObject entry) =>
            string.IsNullOrWhiteSpace(Json.Str(entry["name"])) ? Localization.T("服务器目录条目缺少名称。") : null;
    }
    /// <summary>
    /// Only an isDiscoverable value that reads as boolean true counts as public. A missing value,
    /// or one that is not a boolean, counts as not public.
    /// </summary>
    private static bool IsPublicDirectoryEntry(JsonNode? entry) => entry?["isDiscoverable"] is JsonValue value &&
        (value.TryGetValue<bool>(out var public_) && public_);

    /// <summary>
    /// Creates a button whose action is registered with UiKit.Actions. current() is checked again
    /// when the action runs, so a click after its context changed does nothing.
    /// </summary>
    private Button DirectoryActionButton(Panel panel, string label, Func<bool> current,
        Func<Task> action, bool primary = false)
    {
        var button = new Button { Content = label, Margin = new Thickness(0, 8, 8, 0) };
        if (primary) button.Style = (Style)FindResource("PrimaryButton");
        UiKit.Actions.Add(button, async () =>
        {
            if (!current()) return;
            await action();
        });
        // The click goes through RunActionAsync, which runs the registered action.
        button.Click += async (_, _) => await button.RunActionAsync();
        panel.Children.Add(button); return button;
    }

    /// <summary>
    /// Directory search text that names a server directly: a server UUID or a server invite link.
    /// </summary>
    private static class Channel
    {
        internal static (string Kind, string Value)? ParseDirectoryExternalReference(string text)
        {
            var value = text.Trim();
            if (Guid.TryParse(value, out var id)) return ("uuid", id.ToString());
            return Uri.TryCreate(value, UriKind.Absolute, out var uri) && InviteLink.TryParse(uri, out var code)
                ? ("invite", code) : null;
        }
    }

    /// <summary>
    /// Opens the directory modal. A search runs 300 ms after typing stops, or on Enter or the
    /// Search button. Results are kept by community id and paged by cursor. Each edit raises
    /// queryRevision and clears results. A load discards its response if the revision, account,
    /// server, channel, navigation or settings generation changed, or the panel closed.
    /// </summary>
    private void ShowCommunityDirectory(string searchText = "", ManagementApi? api = null)
    {
        var isModal = api is not null; if (api is null) api = ManagementClient();
        var panel = OpenModal(Localization.T("发现服务器"));
        var host = _modalHost;
        // The captured surface context is compared later, so view buttons act only on the surface
        // they were created for.
        var context = CaptureSurfaceContext();
        var account = _cloudAccountGeneration;
        var server = _settings.Server; var channel = _channelId;
        var navigation = _socialNavigationGeneration;
        var settings = _settingsFormGeneration;
        UiKit.Label(panel, Localization.T("搜索公开服务器的名称或介绍。私有服务器仍需邀请加入。"));
        var query = UiKit.Input(panel, Localization.T("搜索服务器"), searchText);
        var status = UiKit.Text("", 13); var results = new StackPanel();
        // Entries keyed by community id; TryAdd keeps the first copy when pages overlap.
        var entries = new Dictionary<int, JsonObject>();
        int? cursor = null;
        var busy = false;
        var pendingSearch = false;
        // queryRevision counts edits, and activeRevision records the revision the latest load
        // started with. Only the newest load may render or re-enable actions.
        var queryRevision = 0;
        var activeRevision = -1;
        Button? search = null, more = null;
        // Search and load more run only while the query box is enabled.
        search = DirectoryActionButton(panel, Localization.T("搜索"),
            () => query.IsEnabled, () => LoadDirectoryAsync(false), true);
        panel.Children.Add(status); panel.Children.Add(results);
        more = DirectoryActionButton(panel, Localization.T("加载更多"),
            () => query.IsEnabled, () => LoadDirectoryAsync(true));
        // Load more stays disabled until a page returns a cursor of 0 or greater.
        more.IsEnabled = false;
        var debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        // On tick, a closed panel or disabled box only marks the search pending; otherwise the
        // first page loads.
        debounce.Tick += (_, _) => { debounce.Stop(); if (!ActiveModal(host, panel) || !query.IsEnabled) MarkSearchPending(); else _ = LoadDirectoryAsync(false); };
        query.Unloaded += (_, _) => debounce.Stop(); // Avoid a delayed search against a closed catalog surface.
        // Every edit clears results at once and then picks one path. A disabled box marks the
        // search pending. Text recognised as an external reference shows a hint, and fewer than 2
        // trimmed characters shows a hint. Otherwise the 300 ms timer restarts. For example, "ab"
        // schedules a search, while "a " does not.
        query.TextChanged += (_, _) => { queryRevision++; debounce.Stop(); cursor = null; status.Text = ""; more.IsEnabled = false; results.Children.Clear(); entries.Clear(); if (!query.IsEnabled) { MarkSearchPending(); return; } if (Channel.ParseDirectoryExternalReference(query.Text) is not null) { MarkSearchPending(); status.Text = Localization.T("搜索服务器邀请链接或服务器 UUID。"); } else if (query.Text.Trim().Length < 2) { MarkSearchPending(); status.Text = Localization.T("输入至少 2 个字符后会自动搜索。"); } else { status.Text = Localization.T("输入会在停止 300 毫秒后自动搜索。"); debounce.Start(); } };
        // Enter skips the debounce and loads the first page at once.
        query.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; debounce.Stop(); _ = LoadDirectoryAsync(false); } };
        // The initial load uses the passed search text; text shorter than 2 characters only shows
        // the hint.
        _ = LoadDirectoryAsync(false);
        void MarkSearchPending() => pendingSearch = true;
        // Rebuilds the list from entries. An entry that fails validation shows its error and a
        // placeholder, with no details and no view button.
        void RenderEntries()
        {
            results.Children.Clear();
            foreach (var entry in entries.Values)
            {
                var itemError = CommunityDirectoryEntryValidation.Validate(entry);
                if (!string.IsNullOrEmpty(itemError))
                {
                    var invalid = UiKit.Box(results, ""); invalid.Cursor = System.Windows.Input.Cursors.Arrow;
                    invalid.Children.Add(UiKit.Text(itemError, 12, "#F2F3F5")); invalid.Children.Add(UiKit.Text(CommunityDirectoryEntryValidation.InvalidPlaceholder, 12, "#83888D"));
                    continue;
                }
                var id = Json.Int(entry["id"]);
                var name = Json.Str(entry["name"]);
                var description = Json.Str(entry["description"]);
                var box = UiKit.Box(results, name);
                // The icon is shown only when the entry has one, at size 36.
                if (entry["icon"] is { } icon) box.Children.Add(new RemoteImage { File = icon.DeepClone(), Width = 36, Height = 36, HorizontalAlignment = HorizontalAlignment.Left, Stretch = Stretch.UniformToFill });
                if (!string.IsNullOrWhiteSpace(description)) box.Children.Add(UiKit.Text(description, 12, "#F2F3F5"));
                box.Children.Add(UiKit.Text($"{Json.Int(entry["memberCount"])} {Localization.T("名成员")} · {Json.Int(entry["onlineCount"])} {Localization.T("名在线")}", 12, "#83888D"));
                UiKit.Button(box, Localization.T("查看服务器"), () =>
                {
                    // Opens the detail view only while the panel is alive and the surface context
                    // is the one captured at open.
                    if (ActiveModal(host, panel) && context.IsCurrent())
                        _ = ShowCommunityDirectoryDetailAsync(id, query.Text);
                    return Task.CompletedTask;
                });
            }
            var hasResults = results.Children.Count > 0;
            var queryLength = query.Text.Trim().Length;
            // Status priority: the external-reference hint first, then the short-input hint, then
            // the results note, then the empty message.
            status.Text = query.IsEnabled && Channel.ParseDirectoryExternalReference(query.Text) is not null ? Localization.T("搜索服务器邀请链接或服务器 UUID。")
                : query.IsEnabled && queryLength < 2 ? Localization.T("输入至少 2 个字符后会自动搜索。")
                : hasResults ? Localization.T("可查看在线服务器；已加入的服务器不会重复显示。")
                : Localization.T("没有找到公开服务器。");
        }
        // Loads one directory page, replacing entries for a fresh search or adding to them for
        // load more. Only one load runs at a time.
        async Task LoadDirectoryAsync(bool append)
        {
            var hold = BusyHold.Scope(ref busy, () => busy = false);
            if (hold is null) return;
            using var _ = hold;
            var revision = queryRevision;
            activeRevision = revision;
            var term = query.Text.Trim();
            // Terms shorter than 2 characters are allowed only when they parse as an external
            // reference.
            if (term.Length < 2 && !Channel.ParseDirectoryExternalReference(term).HasValue)
            {
                MarkSearchPending();
                status.Text = Localization.T("输入至少 2 个字符后会自动搜索。");
                return;
            }
            // Load more with no stored cursor does nothing.
            if (append && cursor is null) return;
            // Each request asks for at most 20 entries.
            var directoryQuery = new JsonObject { ["query"] = term, ["limit"] = 20 };
            if (append && cursor is not null) directoryQuery["cursor"] = cursor.Value;
            search.IsEnabled = false; more.IsEnabled = false; status.Text = Localization.T("正在搜索…");
            // Checked before the request so a surface that has become stale does not call the
            // server.
            if (account != _cloudAccountGeneration || server != _settings.Server ||
                channel != _channelId ||
                navigation != _socialNavigationGeneration || settings != _settingsFormGeneration ||
                !ActiveModal(host, panel)) return;
            AppLog.Write("Directory.Load", $"{_communityId}.{_channelId}");
            try
            {
                var page = await api!.Query("communities.discover", directoryQuery);
                // After the await, both revisions must still match along with every captured
                // generation and the panel.
                if (revision != queryRevision ||
                    activeRevision != revision ||
                    account != _cloudAccountGeneration || server != _settings.Server ||
                    channel != _channelId ||
                    navigation != _socialNavigationGeneration || settings != _settingsFormGeneration ||
                    !ActiveModal(host, panel)) return;
                // A fresh search replaces entries, and an append adds to them.
                if (!append) entries.Clear();
                foreach (var entry in Json.Arr(page?["items"]))
                {
                    var id = Json.Int(entry?["id"]);
                    // Keeps only entries with a positive id, discoverable as public, and with no
                    // lockedBy value. Each kept entry is cloned away from the response.
                    if (entry is not null && id > 0 && IsPublicDirectoryEntry(entry) &&
                        Json.Int(entry["lockedBy"]) == 0)
                        entries.TryAdd(id, entry.DeepClone().AsObject());
                }
                cursor = page?["nextCursor"] is null ? null : Json.Int(page["nextCursor"]);
                // RenderEntries redraws the full list, then load more follows the new cursor.
                RenderEntries(); more.IsEnabled = cursor is >= 0;
            }
            catch (Exception ex)
            {
                if (revision != queryRevision ||
                    activeRevision != revision ||
                    account != _cloudAccountGeneration || server != _settings.Server ||
                    channel != _channelId ||
                    navigation != _socialNavigationGeneration || settings != _settingsFormGeneration ||
                    !ActiveModal(host, panel)) return;
                // A failed fresh search empties the list; a failed append keeps the loaded
                // entries.
                if (!append) { entries.Clear(); results.Children.Clear(); }
                status.Text = Localization.T("公开目录读取失败：") + UserError.Format(ex);
            }
            finally
            {
                // Actions are re-enabled only by the newest load on a live panel. An older load
                // that finishes later leaves them to the newer one.
                if (revision == queryRevision &&
                    activeRevision == revision && ActiveModal(host, panel))
                { UiKit.SetActionsEnabled(panel, true); more.IsEnabled = cursor is >= 0; }
            }
        }
    }

}
