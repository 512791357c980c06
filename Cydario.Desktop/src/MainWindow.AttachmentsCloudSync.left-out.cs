// Left out of the build (see the README): MainWindow.AttachmentsCloudSync.cs's RenderCloudSyncSettingsAsync, another version's
// account-sync page, over names no file holds (ServerConnection.Request/Account, CloudSettingsApi.EvaluateAsync,
// SettingsSyncHost and that version's composer and notification members). Kept here unchanged.

namespace Cydario.Desktop
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds the cloud sync section of settings and runs its actions. It captures the
        /// connection, form generation, surface, account generation and server at entry. Any await
        /// that returns to a changed account or server stops without touching the panel. The local
        /// functions share parts, choices and the action owner.
        /// </summary>
        private async Task RenderCloudSyncSettingsAsync(Panel panel)
        {
            CloudSettingsApi? api = null;
            if (_server == null && api == null) return;
            var connection = _server;
            var form = _settingsFormGeneration;
            var context = CaptureSurfaceContext();
            var account = _cloudAccountGeneration;
            var server = _settings.Server;
            var retired = false;
            // The API gets delegates that read and delete preferences on the captured connection,
            // plus a callback that renders this section again.
            api ??= new CloudSettingsApi(() => connection!.Request("GET", "/api/me/preferences"),
                () => connection!.Request("DELETE", "/api/me/preferences"),
                job => RenderCloudSyncSettingsAsync(job));
            var choices = new StackPanel();
            var controls = new List<Button>();
            object? actionOwner = null;
            var choiceVersion = 0;
            await Render();
            async Task Render()
            {
                // The evaluation combines pending drafts, current preferences and the version,
                // baseline, in-flight and conflict maps into one parts object.
                var parts = await api.EvaluateAsync(_cloudPending, CurrentCloudPreferences(),
                    _cloudPreferenceVersions, _cloudPreferenceBaseline, _cloudPreferenceInFlight, _cloudPreferenceConflicts);
                // A stale surface only gives back the form generation. A change of account, server
                // or connection account also clears in-flight preferences, because they belonged
                // to the previous account.
                if (retired || !context.IsCurrent())
                {
                    _settingsFormGeneration = parts.Form;
                    return;
                }
                if (account != _cloudAccountGeneration || server != _settings.Server || !string.Equals(_server?.Account, connection!.Account, StringComparison.Ordinal))
                {
                    _settingsFormGeneration = parts.Form;
                    _cloudPreferenceInFlight.Clear();
                    return;
                }
                // Pending drafts and known versions are taken from the evaluation before any
                // stored preference is applied.
                _cloudPending = parts.Drafts;
                foreach (var version in parts.DraftVersions) _cloudDraftVersions[version.Key] = version.Value;
                foreach (var field in parts.PreferenceVersions) _cloudPreferenceVersions[field.Key] = (int)field.Value;
                foreach (var stored in parts.StoredPreferences)
                {
                    var field = stored.Key;
                    var data = stored.Value;
                    // Only values of an accepted shape become snapshots and lose their conflict
                    // mark. Notifications must be all, mentions or muted; the language,
                    // translation and theme fields one of the listed codes; sound effects a JSON
                    // boolean; mutes an object of at most 128 entries. Other values are still
                    // applied below but keep their conflict.
                    if ((field == "notifications" && Json.Str(data, "") is "all" or "mentions" or "muted") ||
                        (field is "language" or "translationLanguage" or "translationPrompt" or "theme"
                            && Json.Str(data, "") is "system" or "zh-CN" or "en-US" or "ja-JP" or "dark" or "light") ||
                        (field == "soundEffects" && data?.GetValueKind() is JsonValueKind.True or JsonValueKind.False) ||
                        (field == "notificationMutes" && data is JsonObject { Count: <= 128 }))
                    {
                        _cloudPreferenceSnapshots[field] = data!.DeepClone();
                        _cloudPreferenceConflicts.Remove(field);
                    }
                    // The surface is checked again before each field is applied, so nothing is
                    // written for a surface that was replaced in the meantime.
                    if (retired || !context.IsCurrent()) return;
                    switch (field)
                    {
                        // Language and translation values change in memory. Translation changes
                        // also clear cached translation requests, so old results are not reused.
                        // Theme, notifications and sounds are saved through SaveSetting as well.
                        case "language": _settings.Language = Json.Str(data, "system"); Localization.Active = _settings.Language; break;
                        case "translationLanguage": _settings.TranslationLanguage = Json.Str(data); translationRequests.Clear(); break;
                        case "translationPrompt": _settings.TranslationPrompt = Json.Str(data); translationRequests.Clear(); break;
                        case "theme": SaveSetting("theme", _settings.Theme = Json.Str(data, "dark")); break;
                        case "notifications":
                            if (Enum.TryParse<NotificationMode>(Json.Str(data, _settings.DefaultNotificationMode.ToString()), true, out var cloudMode))
                            {
                                _settings.DefaultNotificationMode = cloudMode;
                                _notificationMutes = data is JsonObject mutes ? (JsonObject)mutes.DeepClone() : [];
                                CleanNotificationMutes();
                                // migratingNotifications is set only around the two notification
                                // saves and reset right after them.
                                migratingNotifications = true;
                                SaveSetting("notify.default", _settings.DefaultNotificationMode.ToString().ToLowerInvariant());
                                SaveSetting("notify.channels", JsonSerializer.Serialize(_notificationMutes, JsonOptions.Default));
                                migratingNotifications = false;
                                RefreshNotificationControls();
                            }
                            break;
                        case "soundEffects":
                            bool cloudSounds;
                            // The node's JSON text, true or false, is parsed. Anything else leaves
                            // the sound setting unchanged.
                            if (bool.TryParse(data?.ToJsonString(), out cloudSounds))
                                SaveSetting("interface.sounds", _settings.InterfaceSounds = cloudSounds.ToString().ToLowerInvariant());
                            break;
                    }
                    // After each field, a change of account, server or connection account stops
                    // the loop, so later fields are not applied to another account.
                    if (retired || !context.IsCurrent() ||
                        account != _cloudAccountGeneration || server != _settings.Server || !string.Equals(_server?.Account, connection!.Account, StringComparison.Ordinal)) return;
                }
                if (retired || !context.IsCurrent()) return;
                panel.Children.Add(UiKit.Section(Localization.T("云同步")));
                // The banner shows readiness first and only then whether any conflict was found.
                if (!_cloudReady) panel.Children.Add(UiKit.Text(Localization.T("正在连接账号同步服务。离线期间草稿会保留在本机账号空间。"), 12, "#B5BAC1", false));
                else if (parts.AnyConflict) panel.Children.Add(UiKit.Text(Localization.T("检测到同一个账号在其他设备保存的不同版本。"), 12, "#B5BAC1", false));
                else panel.Children.Add(UiKit.Text(Localization.T("以下项目会跟随当前账号同步。多设备编辑时应用会核对版本，避免旧草稿或设置覆盖新内容。"), 12, "#B5BAC1", false));
                var content = new StackPanel();
                var status = UiKit.Text("", 12, "#B5BAC1");
                // Fills the panel for one part: a draft summary, a preference summary, or for any
                // other kind the remote and local counts together with the choices panel.
                void RenderPart(string kind)
                {
                    content.Children.Clear(); choices.Children.Clear();
                    switch (kind)
                    {
                        case SettingsSyncHost.DraftKind:
                            if (parts.DraftConflict || parts.PendingDrafts.Count == 0) content.Children.Add(UiKit.Text(parts.DraftConflict ? Localization.T("检测到同一个账号在其他设备保存的不同草稿。") : Localization.T("没有等待同步的草稿。"), 12, "#B5BAC1"));
                            else content.Children.Add(UiKit.Text(string.Format(Localization.T("发现 {0} 项待上传草稿。"), parts.PendingDrafts.Count), 12, "#B5BAC1"));
                            break;
                        case SettingsSyncHost.PreferencesKind:
                            content.Children.Add(UiKit.Text(parts.PreferenceConflict ? Localization.T("检测到同一个账号在其他设备保存的不同设置或免打扰状态。") : Localization.T("发现偏好或免打扰状态变更。"), 12, "#B5BAC1"));
                            break;
                        default:
                            // For example, 2 remote drafts, 3 remote preferences and one local
                            // draft plus one local preference read as 2/3 remote and 2 local.
                            choices.Children.Add(UiKit.Text(string.Format(Localization.T("云端有 {0}/{1} 项更新，本机有 {2} 项不同。请选择要应用的版本。"), parts.RemoteDrafts.Count, parts.RemotePreferences.Count, parts.LocalDrafts.Count + parts.LocalPreferences.Count), 12, "#B5BAC1"));
                            content.Children.Add(choices); break;
                    }
                }
                // Applies a remote or upload choice. The shared counter is raised first and
                // compared after each await, so a newer click or a reset makes an older call stop
                // quietly.
                async Task Select(string choice)
                {
                    var choiceVersion = Interlocked.Increment(ref api.ChoiceVersion);
                    // Taking the remote version while a local save is running is refused and the
                    // controls are enabled again, so the save and the overwrite don't collide.
                    if (choice == SettingsSyncHost.ChooseRemote && _cloudSaving)
                    {
                        foreach (var item in controls) item.IsEnabled = true;
                        status.Text = Localization.T("本机正在保存，请稍后重试。");
                        return;
                    }
                    // Both writing choices share the window-wide save owner and create it when no
                    // save is running. actionOwner records that this section holds it.
                    var ownedOperation = choice is SettingsSyncHost.UploadChoice or SettingsSyncHost.ChooseRemote
                        ? _cloudSaveOwner ??= new object() : null;
                    if (ownedOperation != null) actionOwner = ownedOperation;
                    try
                    {
                        await parts.ApplyAsync(choice);
                        if (api.ChoiceVersion != choiceVersion) return;
                        // After the remote version is taken, notification settings are saved,
                        // known versions and snapshots are replaced, conflicts and in-flight
                        // fields are cleared, and drafts are replaced or merged and then written
                        // to disk.
                        if (choice == SettingsSyncHost.ChooseRemote)
                        {
                            migratingNotifications = true;
                            SaveSetting("notify.default", _settings.DefaultNotificationMode.ToString().ToLowerInvariant());
                            SaveSetting("notify.channels", JsonSerializer.Serialize(_notificationMutes, JsonOptions.Default));
                            migratingNotifications = false;
                            RefreshNotificationControls();
                            foreach (var version in parts.PreferenceVersions) _cloudPreferenceVersions[version.Key] = (int)version.Value;
                            _cloudPreferenceConflicts.Clear();
                            _cloudPreferenceInFlight.Clear();
                            foreach (var stored in parts.StoredPreferences)
                                _cloudPreferenceSnapshots[stored.Key] = stored.Value?.DeepClone();
                            if (parts.ReplaceDrafts) _cloudPending = [];
                            else foreach (var stored in parts.StoredDraftEntries) _cloudPending[stored.Key] = stored.Value.DeepClone();
                            foreach (var version in parts.DraftVersions) _cloudDraftVersions[version.Key] = version.Value;
                            WriteCloudDrafts();
                            // Snapshots are read again only for drafts with a positive version. A
                            // failed read is logged and the loop goes on.
                            foreach (var version in parts.DraftVersions)
                            {
                                if (version.Value <= 0) continue;
                                var key = version.Key;
                                try { _cloudDraftSnapshots[key] = await api.ReadDraftAsync(key); }
                                catch (Exception error) { AppLog.Write("cloud-draft-cache", error.GetType().Name); }
                            }
                            if (retired || !context.IsCurrent()) return;
                            // If another action has taken ownership meanwhile, this one steps
                            // back, enables the controls and renders again when a remote choice is
                            // still pending.
                            if (!ReferenceEquals(actionOwner, ownedOperation))
                            {
                                status.Text = "";
                                foreach (var item in controls) item.IsEnabled = true;
                                if (IsRemoteChoicePending())
                                    _ = RenderCloudSyncSettingsAsync(panel);
                                return;
                            }
                            RefreshVisibleCloudDraft();
                            status.Text = Localization.T("已同步为云端版本。");
                        }
                        else
                        {
                            // An upload marks the cloud as ready and records the versions the
                            // server accepted.
                            WriteCloudDrafts(); _cloudReady = true;
                            foreach (var version in parts.SyncedDraftVersions) _cloudDraftVersions[version.Key] = version.Value;
                            foreach (var version in parts.SyncedPreferenceVersions) _cloudPreferenceVersions[version.Key] = (int)version.Value;
                            var typed = Composer.Text.TrimEnd();
                            // The flag is true when the composer text, mentions, edited message or
                            // favorite title differ from what was uploaded for the current
                            // channel. The title part counts only when neither the display title
                            // nor any favorite target's name matches.
                            var unchanged = !ComposerText.Equals(typed, _channelId.ToString() + ":0", parts.UploadedDraftText, parts.UploadedUsernames) ||
                                !mentionedUsers.SequenceEqual(parts.UploadedMentions) || _editingMessageId != parts.UploadedMessageId ||
                                (!Favorites.DisplayTitle(_channelId).Equals(parts.UploadedFavoriteTitle.Trim(), StringComparison.Ordinal) &&
                                 !Targets(EnableTarget.Favorites).Any(item => item.Id == _channelId && (item.Name == parts.UploadedFavoriteTitle ||
                                     (string.IsNullOrWhiteSpace(parts.UploadedFavoriteTitle) && item.Name == Favorites.DisplayTitle(_channelId)))));
                            // schedule also requires that no composer timer is running, or that it
                            // already uses the configured draft sync interval; for example, 5
                            // minutes is 300,000 ms.
                            var schedule = unchanged && (_composerSchedule?.IsRunning != true || _composerSchedule.IntervalMilliseconds == (int)TimeSpan.FromMinutes(_settings.DraftSyncMinutes).TotalMilliseconds);
                            if (unchanged && IsRemoteChoicePending())
                                _ = RenderCloudSyncSettingsAsync(panel);
                            else if (unchanged)
                            {
                                foreach (var draft in parts.UploadedDrafts)
                                    _cloudDraftSnapshots[draft.Key] = draft.Value(Favorites.DisplayTitle(draft.Key));
                            }
                            status.Text = parts.UploadConflict ? Localization.T("云端草稿比本机版本更新，尚未上传。")
                                : unchanged ? Localization.T("已上传本机草稿。") : Localization.T("已上传本机版本。其他设备的新草稿请重新打开对应聊天。");
                            // A new save is started only when the flag is false and either a
                            // persist is pending or drafts were uploaded.
                            if (!unchanged && (_cloudPersistTimer?.IsEnabled == true || parts.UploadedDrafts.Count > 0)) BeginCloudDraftSave(true, schedule);
                        }
                        if (api.ChoiceVersion != choiceVersion) return;
                        // On success the message list is repainted. It follows the bottom when the
                        // scroll was within 4 pixels of it, and then the controls are enabled.
                        messagesAutoFollow = shouldScrollMessages = true;
                        if (_messageCache.TryGetValue(_channelId, out var cached)) PaintMessages(messageScroll.VerticalOffset >= messageScroll.ScrollableHeight - 4, _channelId, cached);
                        foreach (var item in controls) item.IsEnabled = true; UpdateEmptyState();
                    }
                    catch (Exception error)
                    {
                        var message = UserError.Format(error);
                        if (api.ChoiceVersion != choiceVersion) return;
                        // A 401 retires the cloud request, marks sync as not ready and restores
                        // pending drafts from the evaluation. The controls stay disabled and the
                        // choices are cleared.
                        if (error is HttpRequestException { StatusCode: HttpStatusCode.Unauthorized })
                        {
                            RetireCloudRequest(); _cloudReady = false; _cloudPending = parts.Drafts;
                            foreach (var item in controls) item.IsEnabled = false; status.Text = message; choices.Children.Clear();
                        }
                        else
                        {
                            // Other errors are shown only by the call that still owns the action.
                            if (!ReferenceEquals(actionOwner, ownedOperation))
                            {
                                status.Text = "";
                                foreach (var item in controls) item.IsEnabled = true;
                                if (IsRemoteChoicePending()) _ = RenderCloudSyncSettingsAsync(panel);
                                return;
                            }
                            status.Text = message;
                            foreach (var item in controls) item.IsEnabled = true;
                        }
                    }
                    finally { if (ReferenceEquals(actionOwner, ownedOperation)) ownedOperation = null; actionOwner = null; }
                }
                // For a non-remote choice on a conflicting part, checks with the server that the
                // versions about to be replaced are the ones this device has seen, before anything
                // is written.
                async Task SelectVisible(string choice)
                {
                    var selectedPart = (string?)choices.Tag;
                    int selectedVersion = 0;
                    if (choice != SettingsSyncHost.ChooseRemote &&
                        (parts.DraftConflict && selectedPart == SettingsSyncHost.DraftKind ||
                         parts.PreferenceConflict && selectedPart == SettingsSyncHost.PreferencesKind))
                    {
                        var expectedValues = parts.ApplyDecisionPlan(selectedPart!, choice).PatchVersions;
                        // A single expected version is sent as the selection; when there are
                        // several, 0 is sent.
                        selectedVersion = expectedValues.Count == 1 ? expectedValues.Values.First() : 0;
                        try
                        {
                            var remote = await parts.RequestRemoteSelectionAsync(selectedPart!, selectedVersion);
                            if (api.ChoiceVersion != selectedVersion || !context.IsCurrent()) return;
                            var remoteValues = remote.RootElement.EnumerateArray()
                                .Select(item => item.GetProperty("currentVersion").GetInt32()).ToList();
                            // The reply must hold exactly one currentVersion per expected version
                            // and no duplicates. For example, expected {3, 5} with the reply [5,
                            // 5] is refused.
                            if (remoteValues.Count != expectedValues.Count || remoteValues.Count != remoteValues.Distinct().Count())
                                throw new JsonException(Localization.T("云端版本响应无效，请刷新后重试。"));
                            // An expected version missing from the reply means the cloud has
                            // changed. The state is evaluated again, the part is redrawn and the
                            // user is asked to check again instead of uploading.
                            if (parts.ApplyDecisionPlan(selectedPart!, choice).PatchVersions.Values.Except(remoteValues).Any())
                            {
                                var fresh = await parts.EvaluateAsync(_cloudPending, CurrentCloudPreferences(), _cloudPreferenceVersions, _cloudPreferenceBaseline, _cloudPreferenceInFlight, _cloudPreferenceConflicts);
                                if (api.ChoiceVersion != selectedVersion || !context.IsCurrent()) return;
                                if (account != _cloudAccountGeneration || server != _settings.Server || !string.Equals(_server?.Account, connection!.Account, StringComparison.Ordinal))
                                {
                                    _settingsFormGeneration = fresh.Form;
                                    return;
                                }
                                parts = fresh;
                                status.Text = Localization.T("云端版本已变化，请重新检查后再保存。");
                                RenderPart(selectedPart!);
                                return;
                            }
                            // Matching versions are pinned into parts, so the write uses exactly
                            // the confirmed remote state.
                            parts = parts.PinRemoteSelection(selectedPart!, choice, remote.RootElement);
                        }
                        catch (Exception error)
                        {
                            if (api.ChoiceVersion != selectedVersion) return;
                            if (error is HttpRequestException { StatusCode: HttpStatusCode.Unauthorized })
                            {
                                RetireCloudRequest(); _cloudReady = false; _cloudPending = parts.Drafts;
                                foreach (var item in controls) item.IsEnabled = false;
                            }
                            status.Text = UserError.Format(error);
                            return;
                        }
                    }
                    await Select(choice);
                }
                // Every action button's state comes from the API, given the parts, whether loading
                // is under way, whether a remote choice is pending, and the selected part.
                void EnableActionsFromState(string state)
                {
                    foreach (var item in controls)
                        item.IsEnabled = api.ActionsReady(parts, state == "loading", IsRemoteChoicePending(), choices.Tag);
                }
                // Raising both counters makes a running selection stop at its next check. The
                // choices are cleared and the actions disabled until the next load.
                void ResetActionChoices()
                {
                    ++choiceVersion;
                    ++api.ChoiceVersion;
                    foreach (var item in controls) item.IsEnabled = false;
                    choices.Children.Clear();
                }
                // Evaluates the cloud state again, for the check button and for the first load,
                // with actions in the loading state. It applies stored preferences the same way
                // Render does and then shows the default part.
                async Task LoadParts()
                {
                    var currentAccount = account;
                    var currentServer = server;
                    EnableActionsFromState("loading");
                    try
                    {
                        parts = await api.EvaluateAsync(_cloudPending, CurrentCloudPreferences(),
                            _cloudPreferenceVersions, _cloudPreferenceBaseline, _cloudPreferenceInFlight, _cloudPreferenceConflicts);
                        if (retired || !context.IsCurrent()) { _settingsFormGeneration = parts.Form; return; }
                        if (currentAccount != _cloudAccountGeneration || currentServer != _settings.Server || !string.Equals(_server?.Account, connection!.Account, StringComparison.Ordinal))
                        {
                            _settingsFormGeneration = parts.Form;
                            _cloudPreferenceInFlight.Clear();
                            return;
                        }
                        _cloudPending = parts.Drafts;
                        foreach (var version in parts.DraftVersions) _cloudDraftVersions[version.Key] = version.Value;
                        foreach (var field in parts.PreferenceVersions) _cloudPreferenceVersions[field.Key] = (int)field.Value;
                        foreach (var stored in parts.StoredPreferences)
                        {
                            var field = stored.Key;
                            var data = stored.Value;
                            if ((field == "notifications" && Json.Str(data, "") is "all" or "mentions" or "muted") ||
                                (field is "language" or "translationLanguage" or "translationPrompt" or "theme"
                                    && Json.Str(data, "") is "system" or "zh-CN" or "en-US" or "ja-JP" or "dark" or "light") ||
                                (field == "soundEffects" && data?.GetValueKind() is JsonValueKind.True or JsonValueKind.False) ||
                                (field == "notificationMutes" && data is JsonObject { Count: <= 128 }))
                            {
                                _cloudPreferenceSnapshots[field] = data?.DeepClone();
                                _cloudPreferenceConflicts.Remove(field);
                            }
                            if (retired || !context.IsCurrent()) return;
                            switch (field)
                            {
                                case "language": _settings.Language = Json.Str(data, "system"); Localization.Active = _settings.Language; break;
                                case "translationLanguage": _settings.TranslationLanguage = Json.Str(data); translationRequests.Clear(); break;
                                case "translationPrompt": _settings.TranslationPrompt = Json.Str(data); translationRequests.Clear(); break;
                                case "theme": SaveSetting("theme", _settings.Theme = Json.Str(data, "dark")); break;
                                case "notifications":
                                    if (Enum.TryParse<NotificationMode>(Json.Str(data, _settings.DefaultNotificationMode.ToString()), true, out var cloudMode))
                                    {
                                        _settings.DefaultNotificationMode = cloudMode;
                                        _notificationMutes = data is JsonObject mutes ? (JsonObject)mutes.DeepClone() : [];
                                        CleanNotificationMutes();
                                        migratingNotifications = true;
                                        SaveSetting("notify.default", _settings.DefaultNotificationMode.ToString().ToLowerInvariant());
                                        SaveSetting("notify.channels", JsonSerializer.Serialize(_notificationMutes, JsonOptions.Default));
                                        migratingNotifications = false;
                                        RefreshNotificationControls();
                                    }
                                    break;
                                case "soundEffects":
                                    bool cloudSounds;
                                    if (bool.TryParse(data?.ToJsonString(), out cloudSounds))
                                        SaveSetting("interface.sounds", _settings.InterfaceSounds = cloudSounds.ToString().ToLowerInvariant());
                                    break;
                            }
                            if (retired || !context.IsCurrent() ||
                                currentAccount != _cloudAccountGeneration || currentServer != _settings.Server || !string.Equals(_server?.Account, connection!.Account, StringComparison.Ordinal)) return;
                        }
                        if (retired || !context.IsCurrent()) return;
                        RenderPart(parts.DefaultChoice());
                        EnableActionsFromState("loaded");
                    }
                    catch (Exception error)
                    {
                        // Error handling is left to the API, with callbacks that retire the
                        // request, drop readiness and reset the choices.
                        if (!api.ReconcilePartError(error,
                            () => RetireCloudRequest(),
                            () => { _cloudReady = false; _cloudPending = parts.Drafts; },
                            ResetActionChoices, status, controls, choices)) return;
                    }
                }
                content.Children.Add(status);
                UiKit.Button(content, Localization.T("检查当前云端内容"), LoadParts);
                UiKit.Button(content, Localization.T("应用云端版本"), () => SelectVisible(SettingsSyncHost.ChooseRemote), false);
                UiKit.Button(content, Localization.T("确认并上传本机版本"), () => SelectVisible(SettingsSyncHost.UploadChoice), false);
                UiKit.Button(content, Localization.T("清除云存档"), ClearCloudSync, false);
                // The card is added before the first LoadParts, so its controls already exist when
                // loading updates them.
                panel.Children.Add(UiKit.Card(content, new Thickness(2, 8, 2, 0))); await LoadParts();
                // True only when a part is selected, a save is running, this section holds an
                // action, and that part still has a preference in flight.
                bool IsRemoteChoicePending()
                {
                    if (choices.Tag is not string part || !_cloudSaving)
                        return false;
                    return actionOwner != null && _cloudPreferenceInFlight.ContainsKey(part);
                }
            }
        }
    }
}
