// Left out of the build (see the README): MainWindow members from MainWindow.AudioSettingsPage.cs that nothing calls and that
// need more than small mends (names no file holds). Kept here unchanged so that no line of the first commit is lost.

namespace Cydario.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Returns silently when the server lacks the privateThreads feature or the user cannot view
    /// the channel. The locals declared below are the dialog's shared state, read and written by
    /// the nested functions and button handlers.
    /// </summary>
    private async Task ShowPrivateDiscussionsAsync(int channelId)
    {
        if (!SupportsServerFeature("privateThreads") || !ChannelAllows(channelId, "VIEW_CHANNEL"))
        {
            return;
        }

        var panel = OpenModal(Localization.T("私密讨论串"), 640);
        var context = CaptureSurfaceContext();
        var connection = _server;
        // 应用一侧的拥有者失效谓词；服务端归属和权限检查仍是最终授权依据。
        _modalPendingOwnerInvalid = () => context.SameSession(this);
        UiKit.Heading(panel, Localization.T("私密讨论串"), Localization.T("仅受邀成员及有管理权限的成员可查看，成员仍需有权访问所属频道。"));
        JsonNode? directory = null, detail = null;
        var pending = false;
        var detailConflict = false;
        var directoryFresh = false;
        string? detailName = null;
        SurfaceRequestAuthorization? directoryAuthorization = null;
        SurfaceRequestAuthorization? detailAuthorization = null;
        (int, bool, bool)? committedRefresh = null;
        var error = UiKit.Text("", 13, "#F2F3F5", false);
        panel.Children.Add(error);
        var discussionSearch = UiKit.Input(panel, Localization.T("搜索讨论串"), "", 80);
        var showArchived = UiKit.Toggle(panel, Localization.T("显示已归档讨论串"), false);
        var list = new StackPanel();
        var detailPanel = new StackPanel();
        var createPanel = new StackPanel();
        panel.Children.Add(list);
        panel.Children.Add(detailPanel);
        panel.Children.Add(createPanel);
        var changedNotice = UiKit.Text("", 13, "#F2F3F5", false);
        panel.Children.Insert(panel.Children.IndexOf(detailPanel), changedNotice);
        Action refreshState = () => RenderPrivateThreadWaiting();
        // Registers this dialog's refresh callback. The Unloaded handler clears it only if it is
        // still this one, so a newer dialog's callback survives.
        _privateDiscussionStateChanged = refreshState;
        panel.Unloaded += (_, _) =>
        {
            if (ReferenceEquals(_privateDiscussionStateChanged, refreshState))
            {
                _privateDiscussionStateChanged = null;
            }
        };
        // Member ids picked for the new thread. The set persists across ShowChoices rebuilds, so
        // filtering never loses a selection.
        var selected = new HashSet<int>();
        var name = UiKit.Input(createPanel, Localization.T("讨论串名称"), "", 27);
        var memberFilter = UiKit.Input(createPanel, Localization.T("搜索成员"), "", 80);
        var capacity = UiKit.Text("", 12, "#F2F3F5", false);
        createPanel.Children.Add(capacity);
        var selectionNotice = UiKit.Text("", 12, "#F2F3F5", false);
        createPanel.Children.Add(selectionNotice);
        var choices = new StackPanel();
        createPanel.Children.Add(choices);
        // Rebuilds the member buttons from scratch. It skips non-positive ids, the user's own id
        // and blocked users, applies a case-insensitive name filter, and sorts by name.
        void ShowChoices()
        {
            UiKit.SetItems(choices, Array.Empty<object>());
            var filter = memberFilter.Text.Trim();
            foreach (var user in _vm.Members
                .Where(item => item.Id is > 0 and var id &&
                               id != _ownId && !_blocked.Contains(id) &&
                               (filter.Length == 0 || item.Name.Contains(filter, StringComparison.CurrentCultureIgnoreCase)))
                .OrderBy(item => item.Name))
            {
                var id = (int)user.Id;
                // isSelected is captured when the button is built. That is why each click ends
                // with a full rebuild, so the next click sees fresh state.
                var isSelected = selected.Contains(id);
                var label = (isSelected ? Localization.T("已选择") : Localization.T("选择成员")) + "：" + SafeAvatarText(user.Name);
                var button = new Button { Content = label, Style = CommunityControls.ButtonStyle, HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 0, 0, 6), Padding = new Thickness(10, 8, 10, 8) };
                button.Click += (_, _) =>
                {
                    if (isSelected)
                    {
                        selected.Remove(id);
                    }
                    else if (selected.Count == UtilityRules.PrivateThreadPerson - 2)
                    {
                        selectionNotice.Text = UtilityRules.PrivateThreadSelectionCapacityMessage;
                        return;
                    }
                    else
                    {
                        selected.Add(id);
                    }
                    selectionNotice.Text = "";
                    ShowChoices();
                };
                choices.Children.Add(button);
            }
            if (choices.Children.Count == 0)
            {
                UiKit.Label(choices, filter.Length == 0 ? Localization.T("当前没有可选择的成员。") : Localization.T("没有匹配的成员。"));
            }
        }
        ShowChoices();

        // Shows either the detail panel or the create panel, never both. With no detail it clears
        // detailName and shows the "updated, reopen" notice only when detailConflict is set.
        void ShowDetails()
        {
            changedNotice.Text = "";
            var hasDetail = detail is not null;
            UiKit.SetVisibility(detailPanel, hasDetail);
            UiKit.SetVisibility(createPanel, !hasDetail);
            UiKit.SetItems(detailPanel, Array.Empty<object>());
            if (detail is null)
            {
                detailName = null;
                ShowApplicationNotice(detailConflict ? Localization.T("讨论串已更新，请重新打开。") : "");
                return;
            }
            detailName = (string?)detail["name"];
            ShowApplicationNotice("");
        }

        memberFilter.TextChanged += (_, _) => ShowChoices();
        // Every keystroke and every archive toggle starts a separate fire-and-forget reload
        // wrapped in Safe.
        discussionSearch.TextChanged += (_, _) => _ = Safe(LoadDiscussions);
        showArchived.Checked += (_, _) => _ = Safe(LoadDiscussions);
        showArchived.Unchecked += (_, _) => _ = Safe(LoadDiscussions);
        UiKit.Button(createPanel, Localization.T("创建私密讨论串"), async () =>
        {
            // When the directory is fresh and the discussion-page draft is dirty, this asks to
            // discard instead of creating.
            if (directoryFresh && !DraftsClear(["discussion-page"])) { AskToDiscard(); return; }
            await PrepareCreationMutationAsync();
            // The mutation runs only if the connection is still the one captured when the dialog
            // opened. The validation throws come after this check, so a changed connection skips
            // them too.
            if (ReferenceEquals(_server, connection))
            {
                if (string.IsNullOrWhiteSpace(name.Text)) throw new InvalidOperationException("讨论串名称不能为空。");
                if (selected.Count >= UtilityRules.PrivateThreadPerson - 1)
                {
                    throw new InvalidOperationException(UtilityRules.PrivateThreadSelectionCapacityMessage);
                }
                // The invite preview's share id is parsed as an int; a missing or non-numeric id
                // sends null.
                var shareId = (string?)(await connection!.QueryAsync("communities.preview", new { token = _settings.Invite }))?["share"]?["id"];
                var result = await connection!.MutateAsync("privateThreads.create", new { name = name.Text.Trim(), channelId, members = selected, inviteShareId = int.TryParse(shareId, out var id) ? id : (int?)null });
                // The server's returned item list replaces the directory, then detail and conflict
                // state are reset and the form and drafts are cleared.
                SetDirectory((JsonArray)result!["items"]!); detail = null; detailConflict = false; detailName = null; ShowDetails();
                directoryFresh = true; name.Text = ""; memberFilter.Text = "";
                MarkDraftsClean(["discussion-page"], true);
                RestartSessionMaintenanceClock();
                pending = false; error!.Text = "";
                Notice(Localization.T("已创建讨论串，成员和后续放行列表以服务器返回为准。"), NoticeKind.Success);
            }
        }, true);
        // Hidden prompt shown when the user tries to dismiss with unsaved input. Keep editing
        // restores the focus recorded at dismissal and removes the footer.
        var discardFooter = new StackPanel { Margin = new Thickness(24, 12, 24, 16), Visibility = Visibility.Collapsed };
        SetModalFooter(discardFooter);
        discardFooter.Children.Add(UiKit.Text(Localization.T("还有未保存的输入。要放弃并关闭吗？"), 14, "#F2F3F5", false));
        UIElement? previousDraftFocus = null;
        var keepEditing = UiKit.Button(discardFooter, Localization.T("继续编辑"), async () => { if (previousDraftFocus is FrameworkElement element) element.Focus(); SetModalFooter(null); await Task.CompletedTask; });
        UiKit.Button(discardFooter, Localization.T("放弃并关闭"), async () => CloseModal());
        // With focus inside the drawer, only the drawer closes. With the settings overlay visible
        // and warnings not suppressed, the discard prompt appears. Otherwise the modal closes at
        // once.
        _modalUserDismissHandler = () =>
        {
            if (IsDrawerDescendant(Keyboard.FocusedElement as DependencyObject))
            {
                SetModalFooter(null);
                CloseDrawer();
                return;
            }
            if (SettingsOverlay.IsVisible && !_settings.SuppressCloseDraftWarning)
            {
                previousDraftFocus = Keyboard.FocusedElement as UIElement;
                SetModalFooter(discardFooter);
                // The keep-editing button gets focus only when it is attached to a parent;
                // otherwise the footer itself takes focus.
                switch (keepEditing)
                {
                    case var button when button.Parent is DependencyObject buttonParent:
                        button.Focus();
                        break;
                    default:
                        discardFooter.Focus();
                        break;
                }
                return;
            }
            SetModalFooter(null);
            CloseModal();
        };
        UiKit.Button(panel, Localization.T("刷新"), async () => { if (directoryFresh && !DraftsClear(["discussion-page"])) { AskToDiscard(); return; } await Safe(LoadDiscussions); });

        // Captures the draft first, then the request authorization before the query, so the reply
        // can be checked against the context as it was when the request was sent.
        async Task LoadDiscussions()
        {
            CaptureDraft();
            if (connection != null)
            {
                // 列表和详情是两个独立请求；同一上下文授权可以在近同时请求中保持有效。
                directoryAuthorization = context.Capture();
            }
            var search = discussionSearch.Text.Trim();
            var result = connection == null
                ? null
                : await connection.QueryAsync("privateThreads.list", new
                {
                    search = search.Length == 0 ? null : search,
                    channelId = (int?)null,
                    cursor = (string?)null,
                    limit = 50,
                    returnArchived = showArchived.IsChecked == true
                });
            // The result is dropped when the authorization is no longer current or a change
            // conflict is reported. A dialog opened without a connection never sets the
            // authorization, so it always returns here before the null result is dereferenced.
            var leaveConflict = ShowChangedMessage(ref committedRefresh);
            if (directoryAuthorization?.IsCurrent(this, connection) != true ||
                connection is null && !context.Current() || leaveConflict)
            {
                return;
            }
            SetDirectory((JsonArray)result!["items"]!);
            // If the open thread's discussionId no longer matches any listed button's CommunityId
            // string, the detail is cleared and marked as a conflict.
            if (detail != null)
            {
                var selectedId = (string?)detail["discussionId"];
                if (!(list.Children.OfType<CommunityButton>()
                        .Any(b => b.CommunityId.ToString() == selectedId)))
                {
                    detail = null; detailName = null;
                    detailConflict = true;
                    ShowDetails();
                }
            }
        }
        // Initial load runs once the dialog has been assembled.
        await Safe(async () => await LoadDiscussions());
    }
    /// <summary>
    /// Adapts existing methods to ProfileActionApi. The social action's third argument is ignored,
    /// and null is passed for the extra DM and social parameters.
    /// </summary>
    private ProfileActionApi ProfileActions() => new(
        (id, action, _) => ChangeSocialAsync(id, action, null, null),
        (member, current) => OpenDmAsync(member, current, null, null),
        () => ShowSettings(Localization.T("个人资料")),
        ShowMemberManagement);

    /// <summary>
    /// Only users.changeAvatar gets the avatar crop; any other route gets the wide banner crop. The
    /// uploaded id is then sent to that route. With no picker given, _profileImageFilePicker is
    /// used, and if that is also null a file dialog opens.
    /// </summary>
    private async Task<BitmapSource?> ChangeProfileImage(string route, Func<string?>? selectFile = null) => await ChangeImageAsync(route == "users.changeAvatar" ? ImageCropSize.Avatar : ImageCropSize.WideBanner,
        async id => await _server!.MutateAsync(route, new { id }), selectFile ?? _profileImageFilePicker);
    private async Task<BitmapSource?> ChangeImageAsync(ImageCropSize size, Func<string, Task> save, Func<string?>? selectFile = null)
    {
        // Current() is checked after every await, and any stale check returns null without a
        // notice.
        var Current = CaptureImageContext();
        string? temp = null;
        try
        {
            string? selectedPath;
            if (selectFile is null)
            {
                var dialog = new Microsoft.Win32.OpenFileDialog { Title = Localization.T("选择图片"), Filter = Localization.T("图片|*.png;*.jpg;*.jpeg;*.webp;*.gif") };
                // The dialog is owned by the settings overlay's window when it is visible, and by
                // this window otherwise.
                selectedPath = dialog.ShowDialog(SettingsOverlay.IsVisible ? Window.GetWindow(SettingsOverlay) ?? this : this) == true ? dialog.FileName : null;
            }
            else
            {
                selectedPath = selectFile();
            }
            if (selectedPath is null || !Current()) return null;
            // The connection is captured only after the file is chosen. After cropping it must be
            // the same connection and still connected, or an IOException is thrown.
            var connection = _server;
            var source = await ReadProfileImageAsync(selectedPath);
            if (!Current()) return null;
            // Animation is decided by file extension alone; a .gif goes through the animated
            // export, and everything else is re-encoded as PNG.
            var animated = Path.GetExtension(selectedPath).Equals(".gif", StringComparison.OrdinalIgnoreCase);
            var choice = await CropProfileImageAsync(source, size, animated);
            if (choice is null || !Current()) return null;
            if (!ReferenceEquals(_server, connection) || connection?.Connected != true)
                throw new IOException(Localization.T("连接已改变，请重新选择图片。"));
            // An unchanged crop uploads the original file and creates no temp file. Otherwise a
            // uniquely named temp file holds the cropped output.
            temp = choice.Value.Unchanged ? null : Path.Combine(Path.GetTempPath(), $"cydario-crop-{Guid.NewGuid():N}{(animated ? ".gif" : ".png")}");
            if (temp != null && animated) await ExportAnimatedCropAsync(selectedPath, temp, choice.Value.Crop, size);
            else if (temp != null)
            {
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(choice.Value.Image));
                await using var output = File.Create(temp);
                encoder.Save(output);
            }
            if (!Current()) return null;
            var id = await UploadAsync(temp ?? selectedPath);
            if (!Current()) return null;
            await save(id);
            if (!Current()) return null;
            Notice(Localization.T("图片已更新。"), NoticeKind.Info);
            // Returns the cropped image so the caller can preview it.
            return choice.Value.Image;
        }
        catch (Exception exception) when (!Current())
        {
            AppLog.Write("image-upload-stale", exception.GetType().Name);
            return null;
        }
        finally
        {
            if (temp != null && File.Exists(temp)) File.Delete(temp);
        }
    }
}
