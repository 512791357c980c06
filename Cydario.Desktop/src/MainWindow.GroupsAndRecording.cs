/*
 * Runs the main window's group direct-message modals, language and recording settings, recording
 * buttons, shell header state and audio-device quick menu. Each modal flow snapshots the surface
 * context, server, cloud account generation and modal open version when it opens, and re-checks
 * that snapshot after every await, so a reply that lands after the user switched account, server
 * or modal changes nothing. The create and member-management modals each run a 150 ms
 * DispatcherTimer that stops itself once the snapshot goes stale, use a shared busy flag to block
 * overlapping requests, and set _modalClosed to stop that timer. Recording start and stop go
 * through one toggle guarded by _recordingBusy, and every path ends by re-rendering both record
 * buttons and the player indicator.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Text.Json.Nodes;

namespace Cydario.Desktop
{
    public partial class MainWindow
    {
        /// <summary>
        /// The group row of the local conversation list for a channel, or null when the channel
        /// is no known group conversation.
        /// </summary>
        private System.Text.Json.Nodes.JsonNode? GroupConversation(int channelId) =>
            _conversations.FirstOrDefault(new GroupRowMatch { channelId = channelId }.Matches);

        /// <summary>
        /// Drops one group row from the local conversation list and refreshes the social rows; does
        /// nothing, not even a refresh, when the channel is not a known group.
        /// </summary>
        private void RemoveRevokedGroupConversation(int channelId)
        {
            var group = GroupConversation(channelId);
            if (group is null) return;
            // The kept rows are deep-cloned because a JsonNode can only have one parent, and
            // adding a node still attached to the old array to a new JsonArray throws. Removal is
            // by reference, so only the exact node returned by GroupConversation is dropped.
            _conversations = new System.Text.Json.Nodes.JsonArray(
                _conversations.Where(row => row != group).Select(row => row?.DeepClone()).ToArray());
            RefreshSocialRows();
        }

        /// <summary>
        /// True only when the channel is not revoked, the direct rows are the current view (a null
        /// _directRowsCurrent counts as false), the group exists locally and its memberIds include
        /// our own id. Used both to decide whether to open management and, later, to re-check while
        /// it loads.
        /// </summary>
        private bool GroupEntryTarget(int channelId) =>
            !MessageChannelRevoked(channelId)
            && _directRowsCurrent?.Invoke() == true
            && GroupConversation(channelId) is { } conversation
            && Cydario.Core.Json.Arr(conversation["memberIds"]).Any(id => Cydario.Core.Json.Int(id, 0) == _ownId);

        /// <summary>
        /// Opens the members modal only for a group this account still belongs to; the modal
        /// offers leaving the group among its actions.
        /// </summary>
        private Task OpenGroupManagementEntryAsync(int channelId, bool promptLeave = false) =>
            GroupEntryTarget(channelId)
                ? ShowGroupMembersAsync(channelId)
                : Task.CompletedTask;

        /// <summary>
        /// Only DM channels that resolve to a group conversation are renamed; one-to-one DMs keep
        /// their names. The header title follows only when Home is shown and the open channel is a
        /// group.
        /// </summary>
        private void RefreshGroupConversationTitles()
        {
            foreach (var item in _vm.Channels.Where(channel => channel.IsDm))
            {
                if (GroupConversation(item.Id) is { } conversation)
                    item.UpdateDisplayName(Cydario.Core.Json.Str(conversation["name"]));
            }
            if (IsHome && GroupConversation(_channelId) is { } current)
                _vm.ChannelName = Cydario.Core.Json.Str(current["name"]);
        }

        /// <summary>
        /// Group rows carry their own name; any other kind is named after the user in userId.
        /// </summary>
        private string ConversationName(System.Text.Json.Nodes.JsonNode? row) =>
            Cydario.Core.Json.Str(row?["kind"]) == "group"
                ? Cydario.Core.Json.Str(row?["name"])
                : UserName(Cydario.Core.Json.Int(row?["userId"]));

        /// <summary>
        /// Builds a left-aligned footer button, registers the action with UiKit.Actions and also
        /// awaits it from Click. The button is returned so callers can swap its label or toggle
        /// IsEnabled.
        /// </summary>
        private System.Windows.Controls.Button GroupButton(
            System.Windows.Controls.Panel panel,
            string text,
            Func<Task> action,
            bool primary = false)
        {
            var button = new System.Windows.Controls.Button
            {
                Content = text,
                Padding = new System.Windows.Thickness(12, 7, 12, 7),
                Margin = new System.Windows.Thickness(0, 6, 8, 0),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            };
            // The PrimaryButton resource must exist; FindResource throws if it is missing.
            if (primary) button.Style = (System.Windows.Style)FindResource("PrimaryButton");
            UiKit.Actions.Add(button, action);
            button.Click += async (_, _) =>
            {
                await action();
            };
            panel.Children.Add(button);
            return button;
        }

        /// <summary>
        /// The create modal of a group DM: a name and 2 to 9 friends; GroupCreation checks the
        /// choice, creates the group and opens it in the direct-message list.
        /// </summary>
        private void ShowCreateGroup()
        {
            if (_server is not { } connection) return;
            var panel = OpenModal(Cydario.Core.Localization.T("新建群组私信"), 480);
            var creation = new GroupCreation { owner = this, connection = connection };
            creation.name = UiKit.Input(panel, Cydario.Core.Localization.T("群组名称"), "", 100);
            panel.Children.Add(UiKit.Text(Cydario.Core.Localization.T("选择 2 至 9 位好友，包含自己最多 10 人。"), 12, "#F2F3F5"));
            creation.list = new System.Windows.Controls.ListBox
            {
                SelectionMode = System.Windows.Controls.SelectionMode.Multiple, MaxHeight = 260, DisplayMemberPath = "Name",
                ItemsSource = _relationships.Where(r => r.Value == "friend").Select(creation.ToPerson).OrderBy(person => person.Name).ToArray()
            };
            System.Windows.Automation.AutomationProperties.SetName(creation.list, Cydario.Core.Localization.T("选择群组好友"));
            panel.Children.Add(creation.list);
            if (creation.list.Items.Count == 0) panel.Children.Add(UiKit.Text(Cydario.Core.Localization.T("还没有可邀请的好友。"), 13, "#F2F3F5"));
            UiKit.Button(panel, Cydario.Core.Localization.T("创建群组"), creation.CreateAsync, true);
        }

        /// <summary>
        /// Modal leave confirmation. Cancel is both IsCancel and IsDefault, so Esc and Enter both
        /// decline, and it gets focus on load. Only an explicit confirm returns true; closing the
        /// window leaves DialogResult null, which counts as false.
        /// </summary>
        private bool ConfirmGroupLeave()
        {
            var dialog = Dialogs.Create(this, Cydario.Core.Localization.T("离开群组"), out var panel, 480);
            panel.Children.Add(UiKit.Text(Cydario.Core.Localization.T("离开后将无法访问群组消息，当前群主离开会自动转交。"), 14, "#F2F3F5"));
            var cancel = Dialogs.Button(panel, Cydario.Core.Localization.T("取消"), () => dialog.DialogResult = false);
            cancel.IsCancel = cancel.IsDefault = true;
            Dialogs.Button(panel, Cydario.Core.Localization.T("确认离开群组"), () => dialog.DialogResult = true, true);
            dialog.Loaded += (_, _) => cancel.Focus();
            return dialog.ShowDialog() == true;
        }

        /// <summary>
        /// Wraps OpenNavigationEntryAsync for the inbox unread API, passing the click's current check
        /// and the drawer close.
        /// </summary>
        private InboxUnreadApi InboxUnreadActions() =>
            new InboxUnreadApi((entry, current, close) => OpenNavigationEntryAsync(entry, current, closeDrawer: close));

        /// <summary>
        /// Opens the language settings in their own 520-wide modal.
        /// </summary>
        private void Language_Click(object sender, RoutedEventArgs e) =>
            RenderLanguageSettings(OpenModal(Cydario.Core.Localization.T("语言 / Language"), 520));

        /// <summary>
        /// Renders the language controls into either a modal or the settings page. When the panel
        /// sits inside SettingsBody, the settings form generation must also stay unchanged for
        /// saves to apply.
        /// </summary>
        private void RenderLanguageSettings(Panel panel)
        {
            var scope = CaptureSurfaceContext();
            var account = _cloudAccountGeneration;
            var server = _settings.Server;
            var settingsForm = _settingsFormGeneration;
            var modal = _modalOpenVersion;
            var inSettings = SettingsBody.IsAncestorOf(panel);
            UiKit.Heading(panel, Cydario.Core.Localization.T("语言"), Cydario.Core.Localization.T("默认跟随 Windows 显示语言。中文系统使用中文，其他系统使用英文。"));
            var languages = new[]
            {
                new LanguageOption("system", Cydario.Core.Localization.T("跟随系统 / System")),
                new LanguageOption("zh", Cydario.Core.Localization.T("中文")),
                new LanguageOption("en", "English"),
            };
            // An unknown stored code falls back to the first option, "system".
            var language = UiKit.Select(panel, Cydario.Core.Localization.T("显示语言"), languages,
                languages.FirstOrDefault(option => option.Id == _settings.Language) ?? languages[0]);
            var translations = new[]
            {
                new LanguageOption("zh-Hans", Cydario.Core.Localization.T("简体中文")),
                new LanguageOption("en", Cydario.Core.Localization.T("英语")),
            };
            var translation = UiKit.Select(panel, Cydario.Core.Localization.T("翻译目标语言"), translations,
                translations.First(option => option.Id == _settings.GetTranslationTarget()));
            panel.Children.Add(UiKit.Text(Cydario.Core.Localization.T("翻译语言与界面语言独立，也可以在每条消息旁切换。"), 12, "#B5BAC1"));
            // The translation target is saved as soon as it changes; the display language waits
            // for one of the save buttons.
            translation.SelectionChanged += (_, _) =>
            {
                if (Current() && translation.SelectedItem is LanguageOption option)
                {
                    _settings.TranslationLanguage = option.Id;
                    _settings.Save();
                    UpdateTranslationLabel();
                }
            };
            panel.Children.Add(UiKit.Text(Cydario.Core.Localization.T("保存后重启应用生效。语音连接会断开，聊天草稿会保留。"), 12, "#B5BAC1"));
            UiKit.Button(panel, Cydario.Core.Localization.T("保存语言设置"), async () => Save(), true);
            // The restart happens only when Save actually wrote the setting.
            UiKit.Button(panel, Cydario.Core.Localization.T("保存并重启"), async () =>
            {
                if (Save()) RestartApplication();
            }, false).Tag = "settings-independent";

            // True only while the surface, account, server and modal match the snapshot, plus the
            // settings form generation when shown inside settings.
            bool Current() =>
                scope.IsCurrent() && _cloudAccountGeneration == account && _settings.Server == server
                && _modalOpenVersion == modal && (!inSettings || _settingsFormGeneration == settingsForm);

            // Returns false without saving when stale or when no option is selected.
            bool Save()
            {
                if (!Current() || language.SelectedItem is not LanguageOption option) return false;
                _settings.Language = option.Id;
                _settings.Save();
                return true;
            }
        }

        /// <summary>
        /// Renders the recording settings. Browse and save check the form through
        /// RecordingFormCurrent, since these controls live in the settings form.
        /// </summary>
        private void RenderRecordingSettings(StackPanel panel)
        {
            var scope = CaptureSurfaceContext();
            var generation = _settingsFormGeneration;
            UiKit.Heading(panel, Cydario.Core.Localization.T("本地录制"), Cydario.Core.Localization.T("录音和屏幕共享录像保存在这台电脑，不会自动上传。"));
            var path = UiKit.Input(panel, Cydario.Core.Localization.T("录制保存路径"), _settings.GetRecordingDirectory(), 2048, false);
            UiKit.Button(panel, Cydario.Core.Localization.T("选择文件夹"), () => BrowseRecordingDirectoryAsync(scope, generation, panel, path), false);
            // Opens the saved directory, not the unsaved text in the path box.
            UiKit.Button(panel, Cydario.Core.Localization.T("打开录制文件夹"), OpenRecordingDirectoryAsync, false);
            UiKit.Label(panel, Cydario.Core.Localization.T("语音连接区点击录音；打开自己或他人的屏幕共享后，在播放器中点击录制共享。一次录制一份文件。"));
            UiKit.Label(panel, Cydario.Core.Localization.T("录音包含有效麦克风和 Cydario 播放的声音；录制自己的共享时，还会加入正在共享的应用声音。静音和按键说话设置继续生效。"));
            UiKit.Label(panel, Cydario.Core.Localization.T("音频保存为 M4A；共享保存为 MP4，最高 1080p、30 帧。更改目录对下一次录制生效。停止观看、共享结束或离开语音会自动保存。"));
            UiKit.Label(panel, Cydario.Core.Localization.T("录制时保留带 recording 的临时文件，正常停止后自动完成命名。请勿在录制中移动或删除文件。"));
            UiKit.Button(panel, Cydario.Core.Localization.T("保存录制设置"), () => SaveRecordingDirectoryAsync(scope, generation, panel, path), true);
        }

        /// <summary>
        /// async void is required for a Click handler; both buttons share one toggle.
        /// </summary>
        private async void RecordVoice_Click(object sender, RoutedEventArgs e) => await ToggleRecordingAsync(false);

        private async void RecordScreen_Click(object sender, RoutedEventArgs e) => await ToggleRecordingAsync(true);

        /// <summary>
        /// Starts or stops a recording. _recordingBusy blocks re-entry while a toggle is running.
        /// If any recording is active, either button stops it, whatever kind it is. Otherwise a
        /// screen recording needs a watched screen share with a positive user id, and a voice
        /// recording passes null as the screen user. The finally block always clears busy and
        /// re-renders, even when the work throws.
        /// </summary>
        private async Task ToggleRecordingAsync(bool screen)
        {
            if (_recordingBusy) return;
            _recordingBusy = true;
            UpdateRecordingControls();
            try
            {
                await Safe(async () =>
                {
                    var voice = _voice ?? throw new InvalidOperationException(Cydario.Core.Localization.T("请先加入语音房间。"));
                    if (voice.Recording is not null)
                    {
                        await voice.StopRecordingAsync();
                        return;
                    }
                    if (screen && (_watchUser <= 0 || _watchKind != "screen"))
                        throw new InvalidOperationException(Cydario.Core.Localization.T("请先打开要录制的屏幕共享。"));
                    await voice.StartRecordingAsync(screen ? _watchUser : null);
                }, false, null);
            }
            finally
            {
                _recordingBusy = false;
                UpdateRecordingControls();
            }
        }

        /// <summary>
        /// With no voice session there is no recording, a zero duration and a disconnected state.
        /// </summary>
        private void UpdateRecordingControls()
        {
            var recording = _voice?.Recording;
            RenderRecordingControls(recording?.Path, recording?.Duration ?? TimeSpan.Zero, _voice?.IsConnected ?? false);
        }

        /// <summary>
        /// Builds both record buttons and the player indicator from the path, elapsed time and
        /// connection state; a non-null path means a recording is running. Example: 65 seconds
        /// gives " · 00:01:05" appended to the stop label.
        /// </summary>
        private void RenderRecordingControls(string recordingPath, TimeSpan duration, bool connected)
        {
            var recording = recordingPath != null;
            var elapsed = recording ? " · " + duration.ToString("hh\\:mm\\:ss") : "";
            RecordVoiceButton.Content = recording ? Cydario.Core.Localization.T("停止录制") + elapsed : Cydario.Core.Localization.T("录音");
            RecordVoiceButton.Tag = recording ? duration.ToString("hh\\:mm\\:ss") : null;
            // A running recording keeps the button enabled so it can be stopped even if the
            // connection dropped; otherwise a connection is required.
            RecordVoiceButton.IsEnabled = !_recordingBusy && (recording || connected);
            RecordVoiceButton.Foreground = (System.Windows.Media.Brush)FindResource(recording ? "DangerBrush" : "MutedBrush");
            RecordVoiceButton.ToolTip = recordingPath ?? Cydario.Core.Localization.T("将语音录制到本机");
            RecordScreenButton.Content = recording
                ? "■ " + Cydario.Core.Localization.T("停止录制") + elapsed
                : "● " + Cydario.Core.Localization.T("录制共享");
            // && binds tighter than ||, so starting a screen recording needs a connection plus a
            // watched screen share with a positive user id.
            RecordScreenButton.IsEnabled = !_recordingBusy && (recording || connected && _watchKind == "screen" && _watchUser > 0);
            RecordScreenButton.ToolTip = recordingPath ?? Cydario.Core.Localization.T("录制当前共享及语音");
            // The indicator appears only while the screen is shown and the running recording
            // targets the watched user.
            var playerRecording = recording && ShowingScreen && _voice?.Recording?.ScreenUserId == _watchUser;
            PlayerRecordingStatus.Visibility = playerRecording ? Visibility.Visible : Visibility.Collapsed;
            PlayerRecordingStatus.ToolTip = playerRecording ? Cydario.Core.Localization.T("正在录制共享") + elapsed : null;
        }

        /// <summary>
        /// The chained assignment gives every login control the same enabled value.
        /// </summary>
        private void SetLoginInputsEnabled(bool enabled) =>
            IdentityBox.IsEnabled = PasswordBox.IsEnabled = InviteBox.IsEnabled = RememberBox.IsEnabled = RememberedLoginButton.IsEnabled = enabled;

        /// <summary>
        /// Wires up the shell once. Layouts below revision 4 are migrated a single time: a sidebar
        /// width of 248 or 300 counts as not customized and any other width, such as 260, counts as
        /// customized. The revision is then saved as 4, so the migration never runs again.
        /// </summary>
        private void InitializeMainShell()
        {
            if (_settings.DesktopLayoutRevision < 4)
            {
                _settings.SidebarWidthCustomized = _settings.SidebarWidth is not (248d or 300d);
                _settings.DesktopLayoutRevision = 4;
                _settings.Save();
            }
            UpdateDrawerLayout(true);
            // Resizing, moving or deactivating the window closes the member card; resizing also
            // recomputes the shell.
            SizeChanged += (_, _) =>
            {
                CloseMemberCard(false);
                UpdateDrawerLayout(true);
                UpdateMainShell();
            };
            LocationChanged += (_, _) => CloseMemberCard(false);
            Deactivated += (_, _) => CloseMemberCard(false);
            ChannelContent.IsVisibleChanged += (_, _) => RefreshChannelTopic();
            // The heading layout depends on whether the search button and DM avatar are visible,
            // so it is recomputed whenever either changes.
            HeaderSearchButton.IsVisibleChanged += (_, _) => UpdateChannelHeadingLayout();
            HeaderDmAvatar.IsVisibleChanged += (_, _) => UpdateChannelHeadingLayout();
            UpdateMainShell();
        }

        /// <summary>
        /// Recomputes header and navigation state from the current view. The context title is
        /// "Cydario" while the workspace is hidden; otherwise it shows Friends, the channel name at
        /// Home, or the community name.
        /// </summary>
        private void UpdateMainShell()
        {
            HistoryBack.IsEnabled = _channelHistory.Previous.HasValue;
            HistoryForward.IsEnabled = _channelHistory.Next.HasValue;
            WindowContext.Text = Workspace.Visibility != Visibility.Visible
                ? "Cydario"
                : IsFriends ? Cydario.Core.Localization.T("好友") : IsHome ? _vm.ChannelName : _vm.CommunityName;
            HomeNavigation.Background = UiKit.Brush(IsHome ? "#5865F2" : "#35373C");
            HomeNavigation.SetResourceReference(Control.ForegroundProperty, IsHome ? "OnAccentBrush" : "MutedBrush");
            // At Home the members button appears only for a group DM that passes GroupEntryTarget;
            // outside Home it always shows.
            HeaderMembersButton.Visibility = IsHome && !GroupEntryTarget(_channelId) ? Visibility.Collapsed : Visibility.Visible;
            RefreshChannelTopic();
            RefreshThreadDirectoryButton();
            UpdateFriendActivities();
        }

        /// <summary>
        /// Both history buttons run NavigateHistoryAsync through Safe with a direction flag: false
        /// goes back, true goes forward.
        /// </summary>
        private async void HistoryBack_Click(object sender, RoutedEventArgs e) =>
            await Safe(Cydario.Core.Localization.T("返回上一页"), () => NavigateHistoryAsync(false));

        private async void HistoryForward_Click(object sender, RoutedEventArgs e) =>
            await Safe(Cydario.Core.Localization.T("前进到下一页"), () => NavigateHistoryAsync(true));

        /// <summary>
        /// Builds a device menu on the fly. A sender Tag of "input" picks the input device and
        /// anything else picks output. The first item is a disabled title.
        /// </summary>
        private void QuickAudioDevice_Click(object sender, RoutedEventArgs e)
        {
            var input = (sender as FrameworkElement)?.Tag as string == "input";
            var current = input ? _settings.InputDevice : _settings.OutputDevice;
            var menu = new ContextMenu();
            menu.Items.Add(new MenuItem
            {
                Header = input ? Cydario.Core.Localization.T("输入设备") : Cydario.Core.Localization.T("输出设备"),
                IsEnabled = false,
            });
            foreach (var device in SafeAudioDevices(input, current))
            {
                var item = new MenuItem
                {
                    Header = device.Name,
                    IsCheckable = true,
                    IsChecked = device.Id == (current ?? ""),
                };
                item.Click += (_, _) =>
                {
                    if (input) _settings.InputDevice = device.Id;
                    else _settings.OutputDevice = device.Id;
                    _settings.Save();
                    // Only the saved setting changes; nothing here switches the live voice
                    // connection, so an active session gets a notice instead.
                    if (_voice is not null)
                        Notice(Cydario.Core.Localization.T("设备已保存，将在下次加入语音时使用。"), Cydario.Core.NoticeKind.Info);
                };
                menu.Items.Add(item);
            }
            menu.Items.Add(new Separator());
            AddMenu(menu, Cydario.Core.Localization.T("语音与视频设置"), () => ShowSettings(Cydario.Core.Localization.T("语音与视频")));
            // Anchored to the clicked element and opened right away; nothing keeps the menu once
            // it closes.
            menu.PlacementTarget = sender as UIElement;
            menu.IsOpen = true;
        }
    }
}
