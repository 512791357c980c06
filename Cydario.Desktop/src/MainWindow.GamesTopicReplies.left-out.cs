// Left out of the build (see the README): MainWindow members from MainWindow.GamesTopicReplies.cs that nothing calls and that
// need more than small mends (names no file holds). Kept here unchanged so that no line of the first commit is lost.

namespace Cydario.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Two modes: with no callbacks it reads and writes through the server's category endpoints and
    /// sends the account id as expectedId; with query and save it uses those callbacks, sends the
    /// community id instead and adds the loaded revision.
    /// </summary>
    private async Task ShowCategoryPermissionsAsync(
        int categoryId,
        string name,
        Func<Task<JsonNode?>>? query = null,
        Func<JsonObject, Task>? save = null)
    {
        // Hides the settings overlay so the drawer opened next is not covered.
        SettingsOverlay.Visibility =
            Visibility.Collapsed;
        var panel = OpenDrawer(
            Localization.T("分类权限") + " · " + name,
            "details");
        // Drawer generation, connection, account and community are captured for PanelCurrent,
        // which every post-await step consults before touching the panel.
        var generation = _drawerGeneration;
        var connection = _server;
        var account = _ownId;
        var community = _communityId;
        UiKit.Label(
            panel,
            Localization.T("加载中…"));
        JsonNode data;
        JsonObject template;
        try
        {
            // A null reply and a reply without a template object both become an IOException, so
            // both reach the same retry view.
            data = (query == null
                ? await connection.QueryAsync(
                    "categories.getPermissions",
                    new { categoryId })
                : await query())
                    ?? throw new IOException(
                        Localization.T(
                            "无法加载分类权限。"));
            // The template is deep-cloned, giving a detached copy whose nodes can be read and
            // cloned further on their own.
            template = data["template"]?.DeepClone()
                as JsonObject
                ?? throw new IOException(
                    Localization.T(
                        "无法加载分类权限。"));
        }
        catch (Exception)
        {
            // A drawer that was closed or replaced during the load gets no error view.
            if (!PanelCurrent())
                return;
            panel.Children.Clear();
            UiKit.Label(
                panel,
                Localization.T("无法加载分类权限。"));
            // Retry reruns the whole method with the same arguments, opening a fresh drawer and
            // generation.
            UiKit.Button(
                panel,
                Localization.T("重试"),
                async () => await ShowCategoryPermissionsAsync(
                    categoryId,
                    name,
                    query,
                    save),
                false);
            return;
        }
        if (!PanelCurrent())
            return;
        panel.Children.Clear();
        UiKit.Heading(
            panel,
            Localization.T("分类权限"),
            Localization.T(
                "已同步的频道会随分类权限更新；独立频道保留自己的设置。"));
        var privateChannel = UiKit.Toggle(
            panel,
            Localization.T("默认设为私密频道"),
            Json.Bool(template["private"], false));
        // The selected index of this list is also the index into template["targets"]: 0 @everyone,
        // 1 community roles, 2 members and, only before legacy migration, 3 legacy roles.
        var kinds = Json.Bool(
            data["legacyRolesMigrated"],
            false)
            ? new[]
            {
                "@everyone",
                Localization.T("社区身份组"),
                Localization.T("成员")
            }
            : new[]
            {
                "@everyone",
                Localization.T("社区身份组"),
                Localization.T("成员"),
                Localization.T("旧平台身份组")
            };
        var kind = UiKit.Select(
            panel,
            Localization.T("权限对象"),
            kinds,
            kinds[0]);
        var target = new ComboBox();
        panel.Children.Add(target);
        var checks = new StackPanel();
        panel.Children.Add(checks);
        // A permission with a string state gives an enabled toggle, checked only for "Allow"; a
        // missing or non-string state gives a disabled toggle, with the second argument true.
        // States are read from the selected kind's object, so the target choice does not change
        // which object is read.
        void renderChecks()
        {
            checks.Children.Clear();
            var snapshot =
                template["targets"]?[kind.SelectedIndex]?[
                    "permissions"] as JsonObject;
            foreach (var permission in _communityPermissionOrder)
            {
                var node = snapshot?[permission];
                string? state = null;
                var selected = node is JsonValue value &&
                    value.TryGetValue<string>(out state);
                var toggle = DisplayUi.DisabledToggle(
                    PermissionLabels[permission],
                    !selected || state == "Allow");
                toggle.IsEnabled = selected;
                checks.Children.Add(toggle);
            }
        }
        // Refills targets from the kind's values array and selects the first one, which leaves no
        // selection when the array is empty.
        void renderTargets()
        {
            target.ItemsSource =
                template["targets"]?[kind.SelectedIndex]?["values"]
                    as JsonArray;
            target.SelectedIndex = 0;
            renderChecks();
        }
        kind.SelectionChanged += (_, _) => renderTargets();
        target.SelectionChanged += (_, _) => renderChecks();
        renderTargets();
        // Each category channel is listed with whether it follows the category or keeps its own
        // permissions.
        foreach (
            var channel in
            Json.Arr(data["channels"])
                .OfType<JsonObject>())
            UiKit.Label(
                panel,
                Json.Str(channel["name"], "") +
                    " · " +
                    (Json.Bool(channel["synced"], false)
                        ? Localization.T("与分类同步")
                        : Localization.T("独立权限")));
        UiKit.Button(
            panel,
            Localization.T("保存权限"),
            async () =>
        {
            // A save clicked after the drawer went stale does nothing.
            if (!PanelCurrent())
                return;
            JsonObject? targetValue;
            // Members need a concrete target: either a FlexibleSetting item or an item whose text
            // form is a non-negative integer, such as a JSON number 42 giving id 42; the id must
            // then match an entry in the members values array.
            if (kind.SelectedIndex == 2)
            {
                var selected = target.SelectedItem as FlexibleSetting;
                var generic = 0;
                if (selected is null &&
                    !int.TryParse(
                        Convert.ToString(
                            target.SelectedItem,
                            CultureInfo.InvariantCulture),
                        NumberStyles.None,
                        CultureInfo.InvariantCulture,
                        out generic))
                {
                    Notice(
                        Localization.T("缺少权限目标。"),
                        NoticeKind.Error);
                    return;
                }
                var id = selected?.Id ?? generic;
                var entries = template["targets"]?[2]
                    ?["values"] as JsonArray;
                var entry = entries?.OfType<JsonObject>()
                    .FirstOrDefault(candidate => Json.Int(
                        candidate["id"],
                        0) == id);
                if (entry is null)
                {
                    Notice(
                        Localization.T("缺少权限目标。"),
                        NoticeKind.Error);
                    return;
                }
                targetValue = new JsonObject
                {
                    ["kind"] = kind.SelectedIndex,
                    ["id"] = id
                };
                // A positive revision on the matched entry is copied along with the target.
                if (Json.Int(entry["revision"], 0) > 0)
                    targetValue["revision"] =
                        entry["revision"]!.DeepClone();
            }
            else
            {
                // Non-member kinds send id 0 for @everyone and 1 for every other kind, legacy
                // roles included.
                targetValue = new JsonObject
                {
                    ["kind"] = kind.SelectedIndex,
                    ["id"] = kind.SelectedIndex == 0 ? 0 : 1
                };
            }
            // Built from the loaded template rather than from the toggles: string states become
            // "Allow" or "Inherit" (a "Deny" becomes "Inherit"), and missing or non-string nodes
            // are copied as they are, null when absent.
            var currentTarget = template["targets"]?[
                kind.SelectedIndex] as JsonObject;
            var currentPermissions = currentTarget?[
                "permissions"] as JsonObject;
            var permissions = new JsonObject();
            foreach (var permission in
                _communityPermissionOrder)
            {
                var node = currentPermissions?[permission];
                if (node is not JsonValue value ||
                    !value.TryGetValue<string>(out var state))
                {
                    permissions[permission] =
                        node?.DeepClone();
                    continue;
                }
                permissions[permission] =
                    state == "Allow"
                        ? "Allow"
                        : "Inherit";
            }
            var input = new JsonObject
            {
                ["categoryId"] = categoryId,
                ["expectedId"] = query == null
                    ? account
                    : community,
                ["template"] = new JsonObject
                {
                    ["target"] = targetValue,
                    ["private"] = privateChannel.IsChecked == true,
                    ["permissions"] = permissions
                }
            };
            // Only callback mode sends the revision read at load time.
            if (query != null)
                input["expectedRevision"] =
                    data["revision"]?.DeepClone();
            try
            {
                if (save == null)
                    await connection.MutateAsync(
                        "categories.updatePermissions",
                        input);
                else
                    await save(input);
            }
            catch (Exception exception)
            {
                // A failed save leaves the drawer as it is and only raises an error notice.
                Notice(
                    exception.Message,
                    NoticeKind.Error);
                return;
            }
            if (!PanelCurrent())
                return;
            Notice(
                Localization.T("分类权限已保存"),
                NoticeKind.Success);
            try
            {
                // Direct mode reopens the community permissions view; callback mode reruns the
                // query and discards its result.
                if (query == null)
                    await ShowCommunityPermissionsAsync(
                        community);
                else
                    await query();
            }
            catch (Exception exception)
            {
                if (!PanelCurrent())
                    return;
                Notice(
                    exception.Message,
                    NoticeKind.Error);
                return;
            }
            if (!PanelCurrent())
                return;
        }, true);
        // The panel is current only while the details drawer from this generation is open and the
        // connection object, account and community are all unchanged.
        bool PanelCurrent() =>
            _drawer?.Tag as string == "details" &&
            _drawerGeneration == generation &&
            ReferenceEquals(_server, connection) &&
            _ownId == account &&
            _communityId == community;
    }

    /// <summary>
    /// When saveReminder is given, persistence is handed to that callback and local bookmark state
    /// is not touched; without it, the server mutation runs and the shared reminder map is updated
    /// only if the modal, bookmark collection and session are all unchanged after the await.
    /// </summary>
    private void ShowBookmarkReminderEditor(
        int id,
        Func<int, long?, Task>? saveReminder = null)
    {
        var stack = OpenModal(
            Localization.T("设置消息提醒"),
            460,
            false);
        // The modal host and bookmark collection are captured here so the save handler can tell
        // after each await whether this modal was replaced or the bookmarks were reloaded.
        var host = _modalHost;
        var context = CaptureSurfaceContext();
        var bookmarks = _bookmarks;
        var server = _settings.Server;
        // The modal stays open and shows only the explanation line, with no inputs or save button,
        // when the server lacks the feature.
        if (!SupportsServerFeature("bookmarkReminders"))
        {
            stack.Children.Add(
                UiKit.Text(
                    Localization.T("当前服务器尚不支持书签提醒。"),
                    14,
                    "#F2F3F5",
                    false));
            return;
        }
        stack.Children.Add(
            UiKit.Text(
                Localization.T("按本地时间提醒，最多可提前 30 天设置。消息会同时保存在书签中。"),
                13,
                "#F2F3F5",
                false));
        // An existing reminder is converted from Unix milliseconds to local wall time; otherwise
        // the editor starts one hour from now.
        var current = bookmarks.Reminders.TryGetValue(id, out var value)
            ? DateTimeOffset
                .FromUnixTimeMilliseconds(value.RemindAt)
                .LocalDateTime
            : DateTime.Now.AddHours(1);
        stack.Children.Add(UiKit.Text(
            Localization.T("夏令时结束时重复的时间使用第一次。"),
            13,
            "#F2F3F5",
            false));
        UiKit.Label(
            stack,
            Localization.T("日期"));
        // Offers today plus the next 30 days (31 entries), then appends the current reminder's
        // date and removes duplicates, so a stored date outside that window, for example one three
        // days ago, still appears and can be preselected; sorting puts it first in that case.
        var date = new ComboBox
        {
            ItemsSource = Enumerable.Range(0, 31)
                .Select(offset => DateTime.Today.AddDays(offset))
                .Append(current.Date)
                .Distinct()
                .OrderBy(day => day)
                .ToArray(),
            ItemStringFormat = "yyyy-MM-dd (ddd)",
            SelectedItem = current.Date,
            Margin = new(0, 0, 0, 12)
        };
        stack.Children.Add(date);
        AutomationProperties.SetName(
            date,
            Localization.T("提醒日期"));
        // Prefilled in invariant 24-hour form, for example "14:05", so the parser below accepts
        // the default value unchanged.
        var time = UiKit.Input(
            stack,
            Localization.T("时间（24 小时制）"),
            current.ToString(
                "HH:mm",
                CultureInfo.InvariantCulture),
            5,
            false);
        var error = UiKit.Text(
            "",
            13,
            "#F2A6A6",
            false);
        stack.Children.Add(error);
        var save = new Button
        {
            Content = Localization.T("保存提醒"),
            Padding = new(14, 8, 14, 8),
            HorizontalAlignment = 
                System.Windows.HorizontalAlignment.Right,
            Margin = new(0, 12, 0, 0),
            Style = (Style)FindResource("PrimaryButton")
        };
        stack.Children.Add(save);
        save.Click += async (_, _) =>
        {
            // Only outer whitespace is trimmed; NumberStyles.None rejects signs and inner spaces,
            // so "9:5" passes as 09:05 while " 9 :05", "-1:00" and "24:00" all fail.
            var day = date.SelectedItem as DateTime?;
            var parts = time.Text.Trim().Split(':');
            if (day == null ||
                parts.Length != 2 ||
                !int.TryParse(
                    parts[0],
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out var hour) ||
                !int.TryParse(
                    parts[1],
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out var minute) ||
                hour is < 0 or > 23 ||
                minute is < 0 or > 59)
            {
                error.Text = Localization.T("请选择有效日期和时间。");
                return;
            }
            // Dates from DateTime.Today carry local kind, so the DateTimeOffset constructor
            // applies the local zone's offset when converting to Unix milliseconds.
            var local = day.Value
                .AddHours(hour)
                .AddMinutes(minute);
            var reminderAt = new DateTimeOffset(local)
                .ToUnixTimeMilliseconds();
            // The reminder must be more than 30 seconds ahead, which also rejects a time chosen
            // for today that has already passed.
            if (reminderAt <=
                DateTimeOffset.UtcNow
                    .AddSeconds(30)
                    .ToUnixTimeMilliseconds())
            {
                error.Text = Localization.T("请选择未来时间。");
                return;
            }
            // The last offered day can still fail this check: at 10:00 now, choosing today+30 days
            // at 11:00 lands an hour past the 30-day limit and shows the error.
            if (reminderAt >
                DateTimeOffset.UtcNow
                    .AddDays(30)
                    .ToUnixTimeMilliseconds())
            {
                error.Text = Localization.T("最多可提前 30 天设置。");
                return;
            }
            // Callback mode closes the modal only on success and leaves it open with the exception
            // message on failure.
            if (saveReminder != null)
            {
                try
                {
                    await saveReminder(id, reminderAt);
                    CloseModal();
                }
                catch (Exception exception)
                {
                    error.Text = exception.Message;
                }
                return;
            }
            // Before any network call, a replaced modal or reloaded bookmark set means the data
            // under this editor is gone, so it just closes.
            if (_modalHost != host ||
                _bookmarks != bookmarks)
            {
                CloseModal();
                return;
            }
            var reminder = new BookmarkReminder(
                id,
                reminderAt);
            try
            {
                // The server call uses the message id and the chosen instant; the reminder object
                // built above is stored locally only after this succeeds.
                await _server!.MutateAsync(
                    "reminders.setForMessage",
                    new JsonObject
                    {
                        ["messageId"] = id,
                        ["remindAt"] = reminderAt
                    });
            }
            catch (Exception exception)
            {
                // An error is shown in the modal only when it is still the one this handler built;
                // otherwise it closes silently.
                if (_modalHost != host ||
                    _bookmarks != bookmarks)
                {
                    CloseModal();
                    return;
                }
                error.Text = exception.Message;
                return;
            }
            if (_modalHost != host ||
                _bookmarks != bookmarks)
            {
                CloseModal();
                return;
            }
            // Even with the same modal and bookmarks, a different session means the captured
            // collection must not receive this reminder.
            if (!context.SameSession(this))
            {
                CloseModal();
                return;
            }
            // Overwrites any earlier reminder for the same message id, so saving again reschedules
            // rather than adding a second entry.
            bookmarks.Reminders[id] = reminder;
            RefreshBookmarksPresentationNow();
            CloseModal();
            Notice(
                Localization.T("书签提醒已保存"),
                NoticeKind.Success);
        };
    }
    internal Task OpenMessageChannelReferenceAsync(
        MessageItem message,
        int channelId)
    {
        return Safe(async () =>
        {
            // The first listing only locates the target's community, starting from the message's
            // active community or the current one; a target not found there falls back to the
            // current community.
            var channels = (await _server!.QueryAsync(
                    "channels.list",
                    new Rpc<int>
                    {
                        Value = message.Communities
                            ?.ActiveId() ??
                            _communityId
                    }))
                .AsArray()
                .Select(ChannelItem.From)
                .ToArray();
            var communityId = channels.FirstOrDefault(
                    item => item.Id == channelId &&
                            item.CommunityId > 0)
                ?.CommunityId ??
                _communityId;
            // Switching communities uses the message's community item, or a placeholder with blank
            // fields when the message has none.
            if (communityId != _communityId)
                await OpenCommunityAsync(
                    message.Communities ??
                        new CommunityItem(
                            communityId,
                            "",
                            "",
                            ""));
            // A second listing is read after any community switch so the channel data matches the
            // community now open.
            var current = await _server!.QueryAsync(
                "channels.list",
                new Rpc<int> { Value = communityId })
                .ContinueWith(
                    read => read.Result.AsArray()
                        .Select(ChannelItem.From)
                        .ToArray());
            var channel = current.FirstOrDefault(
                item => item.Id == channelId);
            // A channel missing from the top level is searched for among the children of each
            // group that can hold channels, stopping at the first match.
            if (channel is null)
            {
                foreach (var item in current.Where(
                    item => item.IsGroup &&
                        item.CanHold))
                {
                    var children = (await _server.QueryAsync(
                            "channels.list",
                            new Rpc<int>
                            {
                                Value = communityId,
                                RawArray = { item.Id }
                            }))
                        .AsArray()
                        .Select(ChannelItem.From);
                    channel = children.FirstOrDefault(
                        child => child.Id == channelId);
                    if (channel != null)
                        break;
                }
            }
            // A channel that still cannot be found is raised as an IOException inside Safe with a
            // no-access message.
            if (channel == null)
                throw new IOException(
                    Localization.T(
                        "你已无权查看该频道。"));
            ApplyChannel(null, channel);
            await OpenChannelAsync(
                channel.Id,
                communityId);
        });
    }

    /// <summary>
    /// The other version's keep set for the image cache clear in RenderCacheSettings (MainWindow.GamesTopicReplies.cs), which handed it
    /// to ImageDiskCache.ClearUnusedAsync; the built clear goes through MediaStore.ClearImageCache, which takes no keep set.
    /// </summary>
    private HashSet<string> CollectKeptImageUrls()
    {
                // Collects URLs of images that stay on disk; case-insensitive so differently cased
                // spellings of one URL count once.
                var active = new HashSet<string>(
                    StringComparer.OrdinalIgnoreCase);
                // Falls back to the cached token under its lock when no current one exists; with
                // neither, the keep set stays empty when passed to ClearUnusedAsync.
                var token = SessionToken.Current;
                if (String.IsNullOrWhiteSpace(token))
                    lock (SessionToken.Lock)
                        token = SessionToken.Cached;
                if (!String.IsNullOrWhiteSpace(token))
                {
                    // Adds both variants of a user's avatar URL, the true and false forms of the last
                    // argument, so either one that the UI requested survives.
                    void addUser(int id, string? raw)
                    {
                        var normalized =
                            AvatarService.NormalizeRaw(raw);
                        if (String.IsNullOrEmpty(normalized))
                            return;
                        active.Add(
                            AvatarService.Url(
                                _settings.Server,
                                normalized,
                                token,
                                id,
                                true));
                        active.Add(
                            AvatarService.Url(
                                _settings.Server,
                                normalized,
                                token,
                                id,
                                false));
                    }
                    // Banner URLs are built with a null user id; an empty normalized value adds
                    // nothing.
                    void addBanner(string? raw)
                    {
                        var normalized =
                            AvatarService.NormalizeRaw(raw);
                        if (!String.IsNullOrEmpty(normalized))
                            active.Add(
                                AvatarService.Url(
                                    _settings.Server,
                                    normalized,
                                    token,
                                    null));
                    }
                    // Attachments with all four ids positive get their URLs rebuilt per size; any
                    // missing or non-positive id falls back to the item's own ImageUrl, and only for
                    // image attachments.
                    void addAttachment(JsonNode raw)
                    {
                        var messageId = Json.Int(
                            raw["messageId"],
                            0);
                        var uploadId = Json.Int(raw["uploadId"], 0);
                        var attachmentId = Json.Int(
                            raw["id"],
                            0);
                        var channelId = Json.Int(
                            raw["channelId"],
                            0);
                        if (messageId <= 0 ||
                            uploadId <= 0 ||
                            attachmentId <= 0 ||
                            channelId <= 0)
                        {
                            var attachment = AttachmentItem.From(
                                raw,
                                _settings.Server,
                                token);
                            if (attachment.Image &&
                                !String.IsNullOrWhiteSpace(
                                    attachment.ImageUrl))
                                active.Add(attachment.ImageUrl);
                            return;
                        }
                        // Each entry is a width and height pair; one WebP URL per pair is kept, for
                        // example 1600x1200, 420x420 and 420x170, each with channel and attachment ids
                        // appended.
                        int[][] resolutions =
                        [
                            [1600, 1200],
                            [420, 420],
                            [420, 170]
                        ];
                        foreach (var size in resolutions)
                            active.Add(
                                AttachmentItem.Url(
                                    _settings.Server,
                                    token,
                                    messageId,
                                    uploadId,
                                    size[0],
                                    size[1],
                                    "webp",
                                    false) +
                                "&ch=" + channelId +
                                "&a=" + attachmentId);
                    }
                    // Unicode emoji keep every resource the catalog lists for their text; custom emoji
                    // need a positive id, and animated ones keep a .gif URL without size or default
                    // arguments.
                    void addEmoji(
                        EmojiItem? emoji,
                        int? imageSize,
                        bool includeDefault)
                    {
                        if (emoji == null)
                            return;
                        if (emoji.Unicode)
                        {
                            foreach (var image in
                                EmojiCatalog.Resources(
                                    emoji.UnicodeText()))
                                active.Add(
                                    EmojiUrl(
                                        _settings.Server,
                                        image,
                                        imageSize,
                                        includeDefault));
                            return;
                        }
                        if (emoji.Id <= 0)
                            return;
                        if (emoji.Animated)
                        {
                            active.Add(
                                EmojiUrl(
                                    _settings.Server,
                                    emoji.Id + ".gif"));
                            return;
                        }
                        active.Add(
                            EmojiUrl(
                                _settings.Server,
                                emoji.Id + ".png",
                                imageSize,
                                includeDefault));
                    }
                    // Any exception while walking the view models ends collection early, and clearing
                    // still proceeds with whatever URLs were gathered up to that point.
                    try
                    {
                        foreach (var item in _vm.People)
                            addUser(item.Id, item.Avatar);
                        foreach (var item in _vm.DmUsers)
                            addUser(item.Id, item.Avatar);
                        foreach (var item in _vm.SortedMembers)
                            addUser(item.Id, item.Avatar);
                        foreach (var item in _vm.Communities)
                            addBanner(item.Banner);
                        // The own avatar is added from both the view model and the loaded profile,
                        // since the two may hold different raw values.
                        addBanner(_vm.CommunityBanner);
                        addUser(
                            token.OwnId(),
                            _vm.ProfileAvatar);
                        addUser(
                            token.OwnId(),
                            _profile?.Avatar);
                        addBanner(_profile?.BannerRaw);
                        // Iterates a copy of the message list so the walk is not tied to the live
                        // collection.
                        foreach (var item in _vm.Messages.ToArray())
                        {
                            foreach (var banner in
                                item.BioBanners)
                                active.Add(banner);
                            addUser(
                                Json.Int(
                                    item.Data["authorId"],
                                    0),
                                Json.Str(
                                    item.Data["authorAvatar"],
                                    ""));
                            foreach (var attachment in
                                item.Attachments)
                                addAttachment(
                                    attachment.Data);
                            // Message emoji are kept at size 44 with default variants; custom reaction
                            // ids and the reaction emoji are kept at size 24, the latter without
                            // defaults.
                            addEmoji(item.Emoji, 44, true);
                            foreach (
                                var reaction in
                                item.Reactions)
                            {
                                var custom = Json.Int(
                                    reaction["emojiId"],
                                    0);
                                if (custom > 0)
                                    active.Add(
                                        EmojiUrl(
                                            _settings.Server,
                                            custom + ".png",
                                            24));
                            }
                            addEmoji(
                                item.ReactionEmoji(),
                                24,
                                false);
                            foreach (
                                var embed in
                                item.EmbedItems)
                            {
                                // An invite embed banner joins the set only when the message author id
                                // string equals the server address without its trailing slash followed
                                // by "-unknown".
                                if (embed.Banner != null &&
                                    String.Equals(
                                        embed.Data["type"]?.GetValue<string>(),
                                        "invite",
                                        StringComparison.Ordinal) &&
                                    String.Equals(
                                        Json.Str(
                                            item.Data["authorId"],
                                            ""),
                                        _settings.Server
                                            .TrimEnd(
                                                '/') +
                                            "-unknown",
                                        StringComparison.Ordinal))
                                    active.Add(
                                        embed.Banner);
                                // Friend embed images are reported through the callback below, which
                                // ignores blank URLs.
                                AddFriendEmbedImage(
                                    embed.Data["type"]?.GetValue<string>(),
                                    embed.Data["title"]?.GetValue<string>(),
                                    embed.Banner,
                                    AddEmbedImage);
                        void AddEmbedImage(string? url)
                            {
                                if (!String.IsNullOrWhiteSpace(
                                    url))
                                    active.Add(url);
                            }
                            }
                            foreach (
                                var member in
                                item.Mentions)
                                addUser(
                                    member.UserId,
                                    member.Avatar);
                        }
                    }
                    catch
                    {
                    }
                }
        return active;
    }
}
