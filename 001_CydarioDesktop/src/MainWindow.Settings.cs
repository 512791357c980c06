/*
 * Implements the settings overlay and the screen-share picker for the main window. For community
 * settings it records a baseline of editable input values, compares them later to raise the
 * unsaved-changes flag, and binds the form to a snapshot of account, community and connection, so
 * a switch disables the form instead of saving into the wrong place. Saving runs the action of the
 * form's own save button through the shared save bar, and reset or save re-renders the page. The
 * share picker is a modal that clears and rebuilds its whole panel on every change. It keeps the
 * selection and tuning values in closure locals and writes them to settings only when sharing
 * starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Cydario.Core;
using Cydario.Core.Media;

namespace Cydario.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Gives the value used for draft comparison: the text of a text box, the selected item of a
    /// combo box, or the nullable checked state of a check box. Any other control yields null,
    /// which always equals itself, so such a control never marks the form dirty.
    /// </summary>
    private static object? SettingsInputValue(Control input) => input switch
    {
        TextBox text => text.Text,
        ComboBox combo => combo.SelectedItem,
        CheckBox check => check.IsChecked,
        _ => null,
    };

    /// <summary>
    /// Takes the clean baseline for a community form. It runs only while a community context is
    /// bound and still current, so personal settings and stale forms keep their previous baseline.
    /// </summary>
    private void RememberCommunitySettingsInputs()
    {
        if (_communitySettingsContext == null || !SettingsContextCurrent)
        {
            return;
        }
        // Inputs tagged "settings-non-draft" and read-only text boxes are left out, so editing or
        // refreshing them can never raise the unsaved-changes prompt.
        _communitySettingsBaseline = SettingsDescendants(SettingsBody)
            .OfType<Control>()
            .Where(c => c.Tag as string != "settings-non-draft" &&
                        (c is TextBox { IsReadOnly: false } or ComboBox or CheckBox))
            .Select(c => (Input: c, Value: SettingsInputValue(c)))
            .ToList();
    }

    /// <summary>
    /// Sets the dirty flag only for community forms. Personal settings leave _settingsDirty as
    /// other code set it.
    /// </summary>
    private void DetectCommunitySettingsDraft()
    {
        if (_communitySettingsContext != null)
        {
            // The IsAncestorOf check skips inputs from an earlier render that are no longer in the
            // body. Example: a name box recorded as "General" that now reads "Main" makes Equals
            // false, and the flag becomes true.
            _settingsDirty = _communitySettingsBaseline.Any(x =>
                SettingsBody.IsAncestorOf(x.Input) && !Equals(x.Value, SettingsInputValue(x.Input)));
        }
    }

    /// <summary>
    /// Records the given inputs' values at submit time. It returns a callback to run after a
    /// successful save, which folds those values into the baseline so the saved fields stop
    /// counting as changes. The scope and generation are read now, when the callback is created.
    /// </summary>
    private Action CaptureCommunitySettingsSubmission(params Control[] inputs)
    {
        var scope = _communitySettingsContext;
        var generation = _settingsFormGeneration;
        var submitted = inputs.Select(input => (Input: input, Value: SettingsInputValue(input))).ToArray();
        return () =>
        {
            // The callback does nothing if the context was replaced, the form was re-rendered
            // (generation bumped), or the context went stale. This way a late save completion
            // cannot rewrite the baseline of a newer form.
            if (scope == null || scope != _communitySettingsContext || generation != _settingsFormGeneration || !SettingsContextCurrent)
            {
                return;
            }
            foreach (var value in submitted.Where(b => SettingsBody.IsAncestorOf(b.Input)))
            {
                // Entries are matched by control reference, not by value. Inputs missing from the
                // baseline are appended, so they are compared from now on.
                var index = _communitySettingsBaseline.FindIndex(old => ReferenceEquals(old.Input, value.Input));
                if (index >= 0)
                    _communitySettingsBaseline[index] = value;
                else
                    _communitySettingsBaseline.Add(value);
            }
            // Re-evaluates, so the flag clears once no other input differs from its baseline.
            DetectCommunitySettingsDraft();
        };
    }

    /// <summary>
    /// Snapshots the current account, community, connection object and community name. Any later
    /// mismatch makes SettingsContextCurrent false. The old baseline belonged to the previous form
    /// and is dropped.
    /// </summary>
    private void BindCommunitySettingsContext()
    {
        _communitySettingsContext = new SettingsContext(_ownId, _communityId, _server, _vm.CommunityName);
        _settingsContextInvalid = false;
        _communitySettingsBaseline.Clear();
        UpdateSettingsContext();
    }

    /// <summary>
    /// Personal settings use no context. A null context counts as current unless it has already
    /// been invalidated.
    /// </summary>
    private void ClearSettingsContext()
    {
        _communitySettingsContext = null;
        _settingsContextInvalid = false;
        _communitySettingsBaseline.Clear();
        UpdateSettingsContext();
    }

    /// <summary>
    /// The connection is compared by reference, so a new server object counts as a change even when
    /// the account and community ids match.
    /// </summary>
    private bool SettingsContextCurrent =>
        !_settingsContextInvalid &&
        (_communitySettingsContext == null ||
         (_communitySettingsContext.AccountId == _ownId &&
          _communitySettingsContext.CommunityId == _communityId &&
          ReferenceEquals(_communitySettingsContext.Connection, _server)));

    /// <summary>
    /// Once the context is found stale, _settingsContextInvalid stays true until Bind or Clear
    /// resets it, so switching back to the original account does not re-enable the form. The draft
    /// is checked first, so edits made before the switch still count as unsaved.
    /// </summary>
    private void UpdateSettingsContext()
    {
        if (!SettingsContextCurrent)
        {
            DetectCommunitySettingsDraft();
            _settingsContextInvalid = true;
        }
        // The named parts may not exist yet when this runs early, so the banner and controls are
        // updated only after they exist.
        if (SettingsContextBanner is not null)
        {
            SettingsContextBanner.Visibility = _settingsContextInvalid ? Visibility.Visible : Visibility.Collapsed;
            SettingsContextMessage.Text = _settingsContextInvalid
                ? Localization.F("当前已切换账号、连接或服务器。“{0}”的填写仍保留，但不能继续操作。请关闭后重新打开设置。", _communitySettingsContext?.Name ?? "")
                : "";
            // The chained assignment gives the body, save button and navigation one shared enabled
            // state, which is false while the context is stale or a save is running.
            var savable = SettingsBody.IsEnabled = SettingsSaveButton.IsEnabled =
                !_settingsContextInvalid && !_savingSettings;
            SettingsNavigation.IsEnabled = savable;
            if (_settingsContextInvalid)
            {
                // Bumping the generation voids pending submission callbacks and the deferred draft
                // check in TrackSettingsForm. Clearing _saveSettings turns SettingsSave_Click into
                // a no-op.
                _settingsFormGeneration++;
                _saveSettings = null;
            }
        }
    }

    /// <summary>
    /// Takes the panel that an action is about to change. Only panels that are the settings body,
    /// the navigation, or inside either one are checked, and those throw when the context is stale.
    /// Panels outside both pass without any check.
    /// </summary>
    internal void EnsureSettingsAction(Panel panel)
    {
        if (ReferenceEquals(panel, SettingsBody) || ReferenceEquals(panel, SettingsNavigation) ||
            SettingsBody.IsAncestorOf(panel) || SettingsNavigation.IsAncestorOf(panel))
        {
            EnsureSettingsContext();
        }
    }

    private void EnsureSettingsContext()
    {
        // Updates first, so a switch made since the last update is caught before the check.
        UpdateSettingsContext();
        if (!SettingsContextCurrent)
        {
            throw new InvalidOperationException(Localization.T("设置所属的服务器或账号已改变，请关闭并重新打开设置；原填写仍保留。"));
        }
    }

    /// <summary>
    /// Rebuilds the section-anchor sub-list placed under the voice-and-video navigation button. The
    /// previous sub-panel is removed first, so repeated calls never stack lists. Every other page
    /// ends up with no sub-list.
    /// </summary>
    private void RenderSettingsAnchors()
    {
        if (_settingsSectionNavigation != null)
        {
            SettingsNavigation.Children.Remove(_settingsSectionNavigation);
        }
        _settingsSectionNavigation = null;
        if (_settingsPage != Localization.T("语音与视频")) { return; }

        // First throws if no button carries that tag. StyleSettingsNavigation writes each button's
        // key into Tag, so it must have run before.
        var parent = SettingsNavigation.Children.OfType<Button>()
            .First(b => b.Tag as string == Localization.T("语音与视频"));
        _settingsSectionNavigation = new StackPanel { Margin = new Thickness(27, 0, 0, 4) };
        // _settingsAnchors is filled by AddSettingsSection with titled sections, giving one quiet
        // button per recorded section.
        foreach (var (label, target) in _settingsAnchors)
        {
            var button = new Button
            {
                Content = label,
                Style = (Style)FindResource("QuietButton"),
                Padding = new Thickness(12, 7, 12, 7),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Foreground = UiKit.Brush("#B5BAC1"),
                FontSize = 13,
            };
            button.Click += (_, _) =>
            {
                // The offset is measured at click time, so layout changes after rendering are
                // respected. The body's top margin is added because it sits inside the scrolled
                // content. Example: a section at Y 640 with a 24 top margin scrolls to 664.
                var point = target.TransformToAncestor(SettingsBody).Transform(new Point());
                SettingsScroll.ScrollToVerticalOffset(point.Y + SettingsBody.Margin.Top);
            };
            _settingsSectionNavigation.Children.Add(button);
        }
        SettingsNavigation.Children.Insert(
            SettingsNavigation.Children.IndexOf(parent) + 1,
            _settingsSectionNavigation);
        // Reapplies the current query, so the new sub-panel is hidden when a search is active. The
        // event args are passed as null, which is fine because the handler never reads them.
        SettingsSearch_TextChanged(SettingsSearch, null!);
    }

    private void SettingsProfile_Click(object sender, RoutedEventArgs e)
    {
        ShowSettings("个人资料");
    }

    private void SettingsBackdrop_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Only a press on the backdrop itself closes the overlay. Presses inside the panel arrive
        // with a different OriginalSource.
        if (ReferenceEquals(e.OriginalSource, SettingsOverlay))
        {
            CloseSettings_Click(sender, e);
        }
    }

    /// <summary>
    /// Filters the navigation against the trimmed query. During any search, elements that are not
    /// buttons, such as the anchor sub-list, are hidden, and all of them return when the query is
    /// empty.
    /// </summary>
    private void SettingsSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (SettingsNavigation is null)
        {
            return;
        }
        var query = SettingsSearch.Text.Trim();
        foreach (var element in SettingsNavigation.Children.OfType<FrameworkElement>())
        {
            if (element is Button button)
            {
                // The key comes from Tag, or from Content for a button not yet styled. It is
                // joined with the page's description from SettingsPages and matched
                // case-insensitively. Example: the query "font" matches any page whose description
                // contains "Font".
                var key = button.Tag as string ?? button.Content?.ToString() ?? "";
                // When no page matches, FirstOrDefault returns a default tuple whose Item3 is
                // null, so the "" fallback lets a button without a description still match on its
                // key.
                var description = SettingsPages.FirstOrDefault(p => p.Item1 == key).Item3 ?? "";
                button.Visibility = query.Length == 0 ||
                    (key + " " + description).Contains(query, StringComparison.OrdinalIgnoreCase)
                    ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                element.Visibility = query.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        // The empty-result hint is created once and added to the navigation once. It is not a
        // button, so the loop above has already hidden it, and the assignment below decides its
        // final visibility.
        _settingsSearchEmpty ??= UiKit.Text(Localization.T("未找到匹配设置。试试“语音”“字体”或“录制”。"), 12, "#949BA4", false);
        if (!SettingsNavigation.Children.Contains(_settingsSearchEmpty))
        {
            _settingsSearchEmpty.Margin = new Thickness(12, 14, 12, 0);
            SettingsNavigation.Children.Add(_settingsSearchEmpty);
        }
        // The hint shows only for a non-empty query that leaves no button visible.
        _settingsSearchEmpty.Visibility = query.Length > 0 &&
            !SettingsNavigation.Children.OfType<Button>().Any(button =>
                button.Visibility == Visibility.Visible)
                ? Visibility.Visible
                : Visibility.Collapsed;
    }

    /// <summary>
    /// Updating the settings context first means an open settings form learns about a community
    /// switch. The badge refresh is started without being awaited.
    /// </summary>
    private void UpdateSidebarActions()
    {
        UpdateSettingsContext();
        ServerSidebarHeader.ToolTip = _vm.CommunityName;
        RefreshScheduledEventEntry();
        _ = RefreshScheduledEventBadgeAsync();
    }

    private void CategoryNewChannel_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is Button button)
        {
            // Shows the per-category new-channel button only to community managers or holders of
            // MANAGE_CHANNELS.
            button.Visibility = ManageCommunity || Can("MANAGE_CHANNELS")
                ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void CategoryNewChannel_Click(object sender, RoutedEventArgs e)
    {
        // Marks the click handled so it does not reach the group header. The category id is taken
        // from the group's first channel, so a group with no channels does nothing.
        e.Handled = true;
        if ((sender as FrameworkElement)?.DataContext is System.Windows.Data.CollectionViewGroup group &&
            group.Items.OfType<ChannelItem>().FirstOrDefault() is { } first)
        {
            ShowNewChannel(first.CategoryId);
        }
    }

    private async void SidebarInspect_Click(object sender, RoutedEventArgs e)
    {
        // Without MANAGE_SETTINGS the click is ignored, whatever the button's visibility.
        if (!Can("MANAGE_SETTINGS"))
        {
            return;
        }
        await Safe(Localization.T("预览服务器"), () => InspectCommunityAsync(_communityId));
    }

    /// <summary>
    /// Appends a section with a bottom rule to SettingsBody. A titled section becomes a scroll
    /// anchor keyed by its title, so a repeated title replaces the earlier anchor.
    /// </summary>
    private StackPanel AddSettingsSection(string? title = null, string? description = null)
    {
        var section = new StackPanel();
        var border = new Border
        {
            BorderBrush = UiKit.Brush("#3F4147"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(0, 0, 0, 28),
            Margin = new Thickness(0, 0, 0, 28),
            Child = section,
        };
        SettingsBody.Children.Add(border);
        if (title != null)
        {
            _settingsAnchors[title] = border;
        }
        if (title != null)
        {
            UiKit.Heading(section, title, description);
        }
        return section;
    }

    /// <summary>
    /// Adds a grid with two equal star columns and a 24-pixel gutter to the parent, and returns the
    /// two column panels for the caller to fill.
    /// </summary>
    private static (StackPanel Left, StackPanel Right) SettingsColumns(Panel parent)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var left = new StackPanel();
        var right = new StackPanel();
        Grid.SetColumn(right, 2);
        grid.Children.Add(left);
        grid.Children.Add(right);
        parent.Children.Add(grid);
        return (left, right);
    }

    /// <summary>
    /// Rebuilds every navigation button's content with a selection bar, an icon and a label. The
    /// map turns a page key into a display label and an icon name, and some keys show a different
    /// label from the key. Unknown keys show the key itself with the "sliders" icon.
    /// </summary>
    private void StyleSettingsNavigation(string page)
    {
        var labels = new Dictionary<string, (string, string)>
        {
            [Localization.T("提示音")] = (Localization.T("提示音"), "bell"), [Localization.T("个人资料")] = (Localization.T("个人资料"), "user"),
            [Localization.T("语音与视频")] = (Localization.T("语音与视频"), "headphones"), [Localization.T("账号与安全")] = (Localization.T("账号与安全"), "key"), [Localization.T("通知")] = (Localization.T("通知"), "bell"),
            [Localization.T("外观与聊天")] = (Localization.T("外观与聊天"), "sliders"), [Localization.T("快捷键")] = (Localization.T("快捷键"), "key"), [Localization.T("关于 Cydario")] = (Localization.T("桌面客户端"), "screen"), [Localization.T("退出登录")] = (Localization.T("退出登录"), "back"), [Localization.T("概览")] = (Localization.T("常规"), "sliders"), [Localization.T("成员")] = (Localization.T("用户"), "user"), [Localization.T("频道与分类")] = (Localization.T("频道与分类"), "speaker"),
            [Localization.T("邀请管理")] = (Localization.T("邀请"), "invite"),
        };
        foreach (var button in SettingsNavigation.Children.OfType<Button>())
        {
            // After the first styling, Content is a DockPanel whose ToString is not the key.
            // Writing the key back into Tag keeps later calls, search and anchors working.
            var tag = button.Tag as string ?? button.Content?.ToString() ?? "";
            button.Tag = tag;
            var (label, icon) = labels.GetValueOrDefault(tag, (tag, "sliders"));
            var selected = tag == page;
            var exit = tag == Localization.T("退出登录");
            var content = new DockPanel();
            var indicator = new Border
            {
                Width = 3,
                Height = 16,
                CornerRadius = new CornerRadius(2),
                Margin = new Thickness(0, 0, 9, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = selected ? Visibility.Visible : Visibility.Hidden,
            };
            indicator.SetResourceReference(Border.BackgroundProperty, "FocusBrush");
            content.Children.Add(indicator);
            content.Children.Add(new VoiceIcon { Kind = icon, Width = 16, Height = 16, Margin = new Thickness(0, 0, 9, 0) });
            content.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal,
                TextWrapping = TextWrapping.Wrap,
            });
            button.Content = content;
            button.Style = (Style)FindResource("QuietButton");
            button.Padding = new Thickness(0, 9, 12, 9);
            // The sign-out entry gets a wider top gap, which sets it apart from the pages above.
            button.Margin = new Thickness(0, exit ? 20 : 2, 0, 2);
            button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            if (selected)
            {
                button.SetResourceReference(Control.BackgroundProperty, "SelectedBrush");
            }
            else
            {
                button.Background = Brushes.Transparent;
            }
            button.SetResourceReference(Control.ForegroundProperty, exit ? "DangerBrush" : selected ? "TextBrush" : "MutedBrush");
            // The content is now a panel, so the label is given to screen readers as the
            // automation name.
            AutomationProperties.SetName(button, label);
        }
    }

    /// <summary>
    /// Walks the logical tree depth-first, parent before children, skipping children that are not
    /// DependencyObjects, such as plain strings. The results are yielded lazily, so callers take a
    /// ToList or ToArray to get a fixed snapshot.
    /// </summary>
    private static IEnumerable<DependencyObject> SettingsDescendants(DependencyObject root)
    {
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            yield return child;
            foreach (var descendant in SettingsDescendants(child))
            {
                yield return descendant;
            }
        }
    }

    /// <summary>
    /// Starts a fresh form. Bumping the generation voids callbacks from the previous one, and the
    /// save bar is hidden until a change is detected.
    /// </summary>
    private void ResetSettingsTracking()
    {
        _settingsFormGeneration++;
        _settingsDirty = false;
        _saveSettings = null;
        SettingsSaveBar.Visibility = Visibility.Collapsed;
        SettingsSaveStatus.Text = Localization.T("有尚未保存的更改");
    }

    private void TrackSettingsForm()
    {
        // Finds the form's own save buttons by their localized "Save" prefix and skips those
        // tagged "settings-independent". The action of the last one becomes the shared save-bar
        // action.
        var inputs = SettingsDescendants(SettingsBody)
            .OfType<Button>()
            .Where(b => b.Tag as string != "settings-independent" &&
                        b.Content is string label &&
                        label.StartsWith(Localization.T("保存"), StringComparison.Ordinal))
            .ToArray();
        // With no such button, or no action registered for it, tracking stops here and the buttons
        // stay visible.
        if (inputs.Length == 0 || !UiKit.Actions.TryGetValue(inputs[^1], out var action))
        {
            return;
        }
        _saveSettings = action;
        foreach (var button in inputs)
        {
            // The buttons are hidden, so saving goes only through the save bar.
            button.Visibility = Visibility.Collapsed;
        }
        var generation = _settingsFormGeneration;
        // The draft check waits until Loaded priority, after the new inputs have settled. The
        // generation guard drops it if another form rendered in the meantime.
        Dispatcher.BeginInvoke(() =>
        {
            if (generation == _settingsFormGeneration)
            {
                DetectCommunitySettingsDraft();
            }
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Decides whether the user may leave the settings. It refuses while a save runs and allows
    /// leaving at once when nothing changed. Otherwise it asks, and returns true only when discard
    /// is chosen.
    /// </summary>
    private bool MayLeaveSettings()
    {
        DetectCommunitySettingsDraft();
        if (_savingSettings)
        {
            return false;
        }
        if (!_settingsDirty)
        {
            return true;
        }
        var dialog = Dialogs.Create(Window.GetWindow(SettingsBody) ?? this,
            Localization.T("放弃尚未保存的更改？"), out var panel, 430);
        panel.Children.Add(UiKit.Text(Localization.T("当前页面的修改还没有保存。"), 13, "#B5BAC1", false));
        var keep = Dialogs.Button(panel, Localization.T("继续编辑"), () => dialog.DialogResult = false, true);
        // The keep button is both default and cancel, so Enter and Escape both keep editing.
        // Escape is also handled in PreviewKeyDown.
        keep.IsDefault = keep.IsCancel = true;
        Dialogs.Button(panel, Localization.T("放弃更改"), () => dialog.DialogResult = true, false);
        dialog.Loaded += (_, _) => keep.Focus();
        dialog.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                dialog.DialogResult = false;
            }
        };
        // Closing the dialog any other way leaves the result non-true, which counts as keep
        // editing.
        return dialog.ShowDialog() == true;
    }

    private void SettingsReset_Click(object sender, RoutedEventArgs e)
    {
        // Reset re-renders the current page from stored values, which discards the edits. It is
        // ignored while saving or when the context is stale, and community pages re-render through
        // Safe without being awaited.
        if (!_savingSettings && SettingsContextCurrent)
        {
            if (_communitySettingsContext == null)
            {
                RenderSettings(_settingsPage);
            }
            else
            {
                _ = Safe(() => RenderCommunitySettingsAsync(_settingsPage));
            }
        }
    }

    /// <summary>
    /// Runs the captured save action with the form disabled. If the account or server changed
    /// during the await, EnsureSettingsContext throws, and the catch shows the error in the status
    /// text instead of re-rendering. A successful save re-renders the page, which resets the
    /// tracking.
    /// </summary>
    private async void SettingsSave_Click(object sender, RoutedEventArgs e)
    {
        if (_saveSettings == null || _savingSettings || !SettingsContextCurrent)
        {
            return;
        }
        _savingSettings = true;
        SettingsBody.IsEnabled = false;
        SettingsSaveButton.IsEnabled = false;
        try
        {
            await _saveSettings();
            EnsureSettingsContext();
            _settingsDirty = false;
            if (_communitySettingsContext == null)
            {
                RenderSettings(_settingsPage);
            }
            else
            {
                await RenderCommunitySettingsAsync(_settingsPage);
            }
        }
        catch (Exception error)
        {
            AppLog.Write("settings-save", error.Message);
            SettingsSaveStatus.Text = UserError.Format(error);
            SettingsSaveStatus.Foreground = UiKit.Brush("#5865F2");
        }
        finally
        {
            // UpdateSettingsContext re-enables the controls only if the context is still current,
            // so a stale form stays locked after the save.
            _savingSettings = false;
            UpdateSettingsContext();
        }
    }

    /// <summary>
    /// Opens the share modal. All choices live in locals captured by the nested functions, and
    /// RenderPicker rebuilds the panel from them on every change. Fixtures, when given, replace the
    /// enumerated capture sources.
    /// </summary>
    private void ShowSharePicker(Func<ScreenShareChoice, Task> start,
        IReadOnlyList<CaptureSource>? fixtures = null,
        bool canShareAdvanced = false,
        Func<bool>? ownerCurrent = null)
    {
        var panel = OpenModal(Localization.T("分享你的画面"), 760, false);
        // The host, connection and account are captured so async callbacks can see that the modal
        // was replaced or the account or server changed, and skip the re-render.
        var host = _modalHost;
        var connection = _server;
        var account = _ownId;
        var previews = new List<CapturePreview>();
        CaptureSource? selected = null;
        var sources = fixtures ?? CaptureSources.List();
        // The picker opens on the screen tab when there are no window sources, which includes an
        // empty source list.
        var monitors = !sources.Any(s => !s.IsMonitor);
        var query = "";
        // The tuning values are copied from settings and written back only in ChooseAndStart, so
        // cancelling leaves settings unchanged.
        var height = _settings.ShareHeight;
        var fps = _settings.ShareFps;
        var kbps = _settings.ShareBitrateKbps;
        var adaptive = _settings.AdaptiveShareBitrate;
        var audio = false;
        var advanced = false;
        var preference = NormalizeSharePreference(_settings.AdvancedSharePreference);
        // Closing the modal by any route cancels the capture warm-up.
        _modalClosed = () => TuningSession.CancelCaptureWarmup();
        void RenderPicker()
        {
            panel.Children.Clear();
            panel.Children.Add(UiKit.Text(Localization.T("选择一个窗口，或切换到整个屏幕。"), 13,
                "#B5BAC1", false));
            var split = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(330) },
                    new ColumnDefinition(),
                },
            };
            var sidebar = new StackPanel();
            var right = new StackPanel();
            Grid.SetColumn(right, 1);
            split.Children.Add(sidebar);
            split.Children.Add(right);
            panel.Children.Add(split);

            UiKit.Heading(sidebar, Localization.T("分享正在运行的"));
            // Index 0 is windows and 1 is screens. Switching re-renders, and the realignment below
            // then picks a source of the new kind.
            sidebar.Children.Add(UiKit.Segmented(new[] { "Applications", "Entire Screen" }
                .Select(l => Localization.T(l)).ToArray(),
                monitors ? 1 : 0, value =>
                {
                    monitors = value == 1;
                    RenderPicker();
                }));
            var search = UiKit.Input(Localization.T("搜索可分享的窗口"), 12, m => m != null);
            search.Text = query;
            sidebar.Children.Add(search);
            var list = new StackPanel();
            var scroll = new ScrollViewer
            {
                Height = 500,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = list,
            };
            sidebar.Children.Add(scroll);
            var reload = UiKit.Button(Localization.T("重新获取列表"),
                () => _ = LoadSharePreviewsAsync(), false);
            reload.Margin = new Thickness(0, 12, 0, 0);
            var testSpeed = UiKit.Button(Localization.T("测试上行速度"), () =>
            {
                // The upload test starts without being awaited, and the picker re-renders at once.
                _ = UploadTestAsync();
                RenderPicker();
            }, false);
            testSpeed.Margin = new Thickness(0, 12, 0, 0);
            sidebar.Children.Add(reload);
            sidebar.Children.Add(testSpeed);

            // The live-preview button is offered only on the window tab, for a selected source
            // that supports audio.
            bool audioLive = !monitors && selected != null && CaptureSources.SupportsAudio(selected);
            var preview = new Border
            {
                Height = 240,
                CornerRadius = new CornerRadius(10),
                Background = UiKit.Brush("#1E1F22"),
            };
            right.Children.Add(preview);
            // Keeps the selection while it matches the tab's kind. Otherwise it takes the first
            // source of that kind, or null when there is none.
            selected = selected == null || monitors != selected.IsMonitor
                ? sources.FirstOrDefault(s => s.IsMonitor == monitors)
                : selected;
            // Cuts a title at the first "#！＃" marker, then at the last "#!#" marker. Example:
            // "Editor#!#x" becomes "Editor".
            static string DisplayName(string value) { var designated = value.IndexOf("#！＃"); if (designated >= 0) value = value[..designated]; var legacy = value.LastIndexOf("#!#"); return legacy < 0 ? value : value[..legacy]; }
            var monitorCount = System.Math.Max(1, sources.Count(s => s.IsMonitor));
            // The colour also serves as a state: green means advanced capture is supported. It is
            // compared later to pick the start button's label and to gate the advanced frame rate.
            var capability = selected == null
                ? "#949BA4"
                : CaptureSources.SupportsAdvanced(selected, canShareAdvanced) ? "#23A55A" : "#F0B232";
            // The source's own DisplayName is used when it is non-empty. Otherwise there are
            // fallbacks for no selection, a monitor, or a window title cut by DisplayName.
            var caption = selected?.DisplayName is { Length: > 0 } exactCaption
                ? exactCaption
                : selected == null
                    ? (monitors ? "Cydario" : Localization.T("未加载应用"))
                    : selected.IsMonitor
                        ? Localization.F("整个屏幕 {0}", monitorCount > 1 ? 1 : 0)
                        : DisplayName(selected.Title);
            var line = UiKit.Text(caption, 13,
                "#DBDEE1");
            right.Children.Add(line);
            right.Children.Add(UiKit.Text(selected == null ? Localization.T("没有可分享的源")
                : CaptureSources.SupportsAdvanced(selected, canShareAdvanced)
                    ? Localization.T("受信 helper 可使用更高级的采集帧流")
                    : Localization.T("使用 Cydario 的应用窗口/屏幕捕获"), 11, capability));
            right.Children.Add(UiKit.Button(
                monitors ? Localization.T("重新选择屏幕") : Localization.T("选择另一个窗口"),
                () => ShowSharePicker(start, fixtures, canShareAdvanced), false));

            // Builds a tile with a label and a dropdown listing each value with its unit. Choosing
            // entry i calls update with values[i].
            Border Tile(string label, string input, int[] values, int selectedValue, Action<int> update)
            {
                var tile = new Border
                {
                    Width = 150,
                    Background = UiKit.Brush("#313338"),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(12),
                    Margin = new Thickness(0, 0, 12, 12),
                };
                var stack = new StackPanel();
                tile.Child = stack;
                stack.Children.Add(UiKit.Text(label, 11, "#B5BAC1"));
                var options = values.Select(v => $"{v} {input}").ToArray();
                stack.Children.Add(UiKit.Dropdown(options, Array.IndexOf(values, selectedValue),
                    i => update(values[i]), m => m == null));
                return tile;
            }

            // The physical pixel size is used when positive, and the logical size otherwise. With
            // no selection both are zero.
            var sourceW = selected == null ? 0 : (selected.PhysicalWidth > 0 ? selected.PhysicalWidth : selected.Width);
            var sourceH = selected == null ? 0 : (selected.PhysicalHeight > 0 ? selected.PhysicalHeight : selected.Height);
            var source = UiKit.SourceSize(sourceW, sourceH);
            var actual = UiKit.CaptureProfile(source, height);
            // Screen-size options are ratios in hundredths: 120, the source's ratio times 100
            // rounded, and 100.
            var ratios = new[] { 120, (int)System.Math.Round(source.Ratio * 100), 100 };
            var ratioNames = new[] { Localization.T("高清 (16:9)"), Localization.T("设备原始大小"), Localization.T("裁剪到全屏") };
            void SetAdvanced(bool value)
            {
                advanced = value;
                RenderPicker();
            }
            void SetAdaptive(bool value)
            {
                adaptive = value;
                RenderPicker();
            }

            var bottom = new WrapPanel();
            // All bottom controls share one fixed size so the WrapPanel lines them up in a grid.
            const int controlWidth = 150, controlHeight = 86;
            void AddControl(FrameworkElement element, bool primary)
            {
                var frame = new Border
                {
                    Width = controlWidth,
                    Height = controlHeight,
                    Margin = new Thickness(0, 0, 12, 12),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Child = element,
                };
                if (primary)
                {
                    frame.SetResourceReference(Border.BackgroundProperty, "SelectedBrush");
                }
                else
                {
                    frame.Background = UiKit.Brush("#313338");
                }
                bottom.Children.Add(frame);
            }

            // Builds a tile that shows on or off and flips the value when clicked. Each render
            // makes new tiles, so the captured value is the state at render time, and the click
            // passes its inverse.
            void AddToggleControl(string label, bool value, Action<bool> update)
            {
                var tile = new Border
                {
                    Width = controlWidth,
                    Height = controlHeight,
                    Margin = new Thickness(0, 0, 12, 12),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Style = (Style)FindResource("SelectableTile"),
                };
                var content = new Grid();
                content.Children.Add(new TextBlock
                {
                    Text = label,
                    FontSize = 11,
                    Foreground = UiKit.Brush("#B5BAC1"),
                    Margin = new Thickness(14, 16, 14, 0),
                    TextWrapping = TextWrapping.Wrap,
                });
                content.Children.Add(new TextBlock
                {
                    Text = value ? "开" : "关",
                    FontSize = 22,
                    FontWeight = FontWeights.Bold,
                    Foreground = Brushes.White,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(14, 0, 14, 15),
                });
                tile.Child = content;
                tile.SetResourceReference(Border.BackgroundProperty,
                    value ? "SelectedBrush" : "ElevatedBrush");
                // The click behaviour is registered in UiKit.Actions, keyed by the tile.
                UiKit.Actions[tile] = () =>
                {
                    update(!value);
                    return Task.CompletedTask;
                };
                AutomationProperties.SetName(tile, label);
                bottom.Children.Add(tile);
            }

            var options = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(150) },
                    new ColumnDefinition(),
                    new ColumnDefinition { Width = new GridLength(150) },
                    new ColumnDefinition(),
                },
            };
            var first = new StackPanel();
            var second = new StackPanel();
            var third = new StackPanel();
            var fourth = new StackPanel();
            Grid.SetColumn(second, 1);
            Grid.SetColumn(third, 2);
            Grid.SetColumn(fourth, 3);
            options.Children.Add(first);
            options.Children.Add(second);
            options.Children.Add(third);
            options.Children.Add(fourth);
            // Choosing size, resolution or frame rate switches to advanced mode. For size, the new
            // height comes from PreferredHeight, using the current height, the source's long side
            // and the chosen ratio divided by 100.
            AddControl(Tile(Localization.T("屏幕尺寸"), "", ratios, source.Ratio,
                v => { advanced = true; height = UiKit.PreferredHeight(height, source.Long, v / 100d); RenderPicker(); }), true);
            AddControl(Tile(Localization.T("分辨率"), "P", UiKit.Resolutions, actual.Height,
                v => { advanced = true; height = v; RenderPicker(); }), true);
            AddControl(Tile(Localization.T("帧率"), "FPS", UiKit.FrameRates, fps,
                v => { advanced = true; fps = v; RenderPicker(); }), true);
            AddToggleControl(Localization.T("自适应画质"), adaptive, SetAdaptive);
            // Picking a fixed bitrate turns adaptive quality off.
            AddControl(Tile(Localization.T("视频比特率"), "kbps", UiKit.BitratePresets, kbps,
                v => { adaptive = false; kbps = v; RenderPicker(); }), false);
            // The audio row appears only for sources that support audio. The toggle only changes
            // the local audio flag, and the preview button is replaced by an empty placeholder
            // unless audioLive holds.
            if (CaptureSources.SupportsAudio(selected))
            {
                var audioRow = new Grid { Margin = new Thickness(0, 0, 0, 14) };
                audioRow.ColumnDefinitions.Add(new ColumnDefinition());
                audioRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                audioRow.Children.Add(new StackPanel
                {
                    Children =
                    {
                        UiKit.Text(Localization.T("流附带音频"), 13),
                        UiKit.Text(Localization.T("需要运行中的 helper 提供对应窗口的 WASAPI 回路捕获"), 11, "#949BA4", false),
                    },
                });
                var toggleButton = UiKit.Toggle(audio, v => audio = v);
                toggleButton.SetResourceReference(FrameworkElement.UidProperty, "settings-independent");
                Grid.SetColumn(toggleButton, 1);
                audioRow.Children.Add(toggleButton);
                right.Children.Add(audioRow);
                options.Margin = new Thickness(0, 0, 0, 12);
                bottom.Children.Add(!audioLive ? (FrameworkElement)new StackPanel() : UiKit.Button(
                    Localization.T("开始预览"), () => _ = StartLivePreviewAsync(false),
                    false));
            }

            // Set while RefreshCards moves the caret, so the TextChanged handler skips filtering
            // during that change.
            bool querySelection = false;

            // Persists the choices, starting the settings save without awaiting it, then acts on
            // AppliedCapture.Optimistic. A video result with a start callback closes the modal and
            // starts sharing, and without one it only stops the warm-up. A screen result for a
            // monitor with an advanced preference and a positive fps opens a preview through the
            // view model. Other screen results launch fixed capture with CloseModal as the
            // follow-up, and any other result leaves the modal open.
            void ChooseAndStart()
            {
                var chosenPreference = NormalizeSharePreference(preference);
                _settings.ShareHeight = height;
                _settings.ShareFps = fps;
                _settings.ShareBitrateKbps = kbps;
                _settings.AdaptiveShareBitrate = adaptive;
                _settings.AdvancedSharePreference = preference;
                _ = _vm.SaveSettingsAsync();
                switch (AppliedCapture.Optimistic(selected, fps, kbps, adaptive, chosenPreference))
                {
                    case AppliedCapture.OptimisticResult.Video when start != null:
                        TuningSession.CancelCaptureWarmup();
                        CloseModal();
                        _ = start(new ScreenShareChoice(selected, height, fps, kbps, adaptive, 0, chosenPreference));
                        break;
                    case AppliedCapture.OptimisticResult.Video:
                        TuningSession.CancelCaptureWarmup();
                        break;
                    case AppliedCapture.OptimisticResult.Screen when selected is { IsMonitor: true }
                            && AppliedCapture.IsAdvanced(chosenPreference) && fps > 0:
                        TuningSession.CancelCaptureWarmup();
                        CloseModal();
                        _vm.StartScreenSharePreview(selected, height, fps);
                        break;
                    case AppliedCapture.OptimisticResult.Screen:
                        TuningSession.CancelCaptureWarmup();
                        _ = LaunchSelectedCaptureFixedAsync(
                            null, false, CaptureAction.QualityError, CloseModal);
                        break;
                    default:
                        break;
                }
            }

            var cancel = new Button
            {
                Height = 36,
                MinWidth = 92,
                Margin = new Thickness(0, 0, 0, 12),
                Padding = new Thickness(13, 0, 13, 0),
                Content = Localization.T("取消"),
                Style = (Style)FindResource("QuietButton"),
                Background = UiKit.Brush("#313338"),
                Foreground = UiKit.Brush("#DBDEE1"),
                BorderBrush = Brushes.Transparent,
                BorderThickness = new Thickness(1),
                ToolTip = Localization.T("关闭屏幕共享设置，不开始分享"),
            };
            // Cancel only closes the modal, and _modalClosed then stops the warm-up.
            cancel.Click += (_, _) => CloseModal();
            bottom.Children.Add(cancel);
            bottom.Children.Add(UiKit.Button(
                Localization.T("转到直播设置"), () => ShowSettings(Localization.T("通话")), false));
            bottom.Children.Add(UiKit.Button(
                capability == "#23A55A" ? Localization.T("开始分享") : Localization.T("开始分享（Cydario 兼容）"), ChooseAndStart));
            panel.Children.Add(bottom);
            panel.Children.Add(OptionalSection(
                Localization.T("画质选项"),
                new ToggleButton { Content = Localization.T("应用设置（受信 helper）"), IsChecked = advanced, Focusable = false },
                value => SetAdvanced(value == true),
                () => options,
                false));
            // preference is passed by ref so AdvancedFrameRate can change the local directly. The
            // gate is active whenever capability is not green.
            panel.Children.Add(UiKit.AdvancedFrameRate(ref preference, () => capability != "#23A55A"));

            var apps = new List<Border>();
            // Builds one clickable card with a thumbnail from the matching preview, falling back
            // to a plain colour. A screen is numbered by the monitors before it in sources plus
            // one. Example: with sources [window, screen A, window, screen B], screen B is "2".
            Border Card(Cydario.Core.Media.CaptureSource source)
            {
                var card = new Border
                {
                    Width = 135,
                    Height = 118,
                    Margin = new Thickness(0, 0, 10, 10),
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(0, 9, 0, 8),
                    CornerRadius = new CornerRadius(8),
                    Cursor = Cursors.Hand,
                    BorderBrush = selected == source ? Brushes.Transparent : UiKit.Brush("#3F4147"),
                    Child = new StackPanel
                    {
                        Children =
                        {
                            new Grid
                            {
                                Height = 60,
                                Width = 64,
                                HorizontalAlignment = HorizontalAlignment.Center,
                                VerticalAlignment = VerticalAlignment.Center,
                                Background = CapturePreview.Brush(
                                    previews.FirstOrDefault(p =>
                                        p.Source == source)?.Image, "#1E1F22"),
                            },
                            new TextBlock
                            {
                                Text = source!.IsMonitor
                                    ? Localization.F("屏幕 {0}", sources.TakeWhile(x => x != source).Count(x => x.IsMonitor) + 1)
                                    : DisplayName(source.Title),
                                TextWrapping = TextWrapping.Wrap,
                                MaxHeight = 34,
                                Margin = new Thickness(6, 4, 6, 0),
                                FontSize = 12,
                                Foreground = UiKit.Brush("#DBDEE1"),
                            },
                            source.IsActive ? new TextBlock
                            {
                                Text = Localization.F("{0} 正在使用 Cydario", source.Initials),
                                FontSize = 10,
                                Foreground = UiKit.Brush("#949BA4"),
                                MaxHeight = 18,
                                TextWrapping = TextWrapping.Wrap,
                                Margin = new Thickness(6, 3, 6, 0),
                            } : (FrameworkElement)new Border { Height = 4 },
                        },
                    },
                };
                UiKit.Actions[card] = () =>
                {
                    // The selection is stored in the captured local. The preview session is told
                    // about it, audio-capable sources start a live preview, and the re-render
                    // shows the new state.
                    selected = source;
                    _ = CapturePreviewSession.SelectAsync(source.Id);
                    if (CaptureSources.SupportsAudio(source))
                    {
                        _ = StartLivePreviewAsync();
                    }
                    RenderPicker();
                    return Task.CompletedTask;
                };
                return card;
            }
            var visibleCount = 0;
            // Rebuilds the window cards that match the query, using a case-insensitive substring
            // test where an empty query matches all. Window cards are shown only on the window
            // tab. Screen cards are shown on the screen tab, or on the window tab when at least
            // one window matches.
            void RefreshCards()
            {
                apps.Clear();
                foreach (var match in sources.Where(s => !s.IsMonitor && s.Title.Contains(query, StringComparison.OrdinalIgnoreCase))) { apps.Add(Card(match)); }
                visibleCount = apps.Count;
                list.Children.Clear();
                if (!monitors)
                {
                    querySelection = true;
                    search.SelectionStart = search.Text.Length;
                    querySelection = false;
                    foreach (var app in apps)
                    {
                        if (app.Parent is Panel parent)
                        {
                            parent.Children.Remove(app);
                        }
                    }
                    // The first card goes into a new WrapPanel and the rest are moved in after it.
                    // When nothing matches, a message takes the first card's place.
                    list.Children.Add(new WrapPanel { Children = { apps.Count == 0 ? (FrameworkElement)UiKit.Text(Localization.T("未找到匹配的正在运行的应用"), 13) : apps.First() } });
                    for (var i = 1; i < apps.Count; i++)
                    {
                        ((Panel)apps[0].Parent).Children.Remove(apps[i]);
                        ((WrapPanel)list.Children[0]).Children.Add(apps[i]);
                    }
                }
                if (monitors || visibleCount > 0)
                {
                    var grid = new WrapPanel();
                    foreach (var match in sources.Where(s => s.IsMonitor)) { grid.Children.Add(Card(match)); }
                    list.Children.Add(grid);
                }

                // Keeps the selection in step with the tab. If its kind differs, it moves to the
                // first source of the tab's kind, or failing that to the first matching window, or
                // else stays as it was.
                if (selected != null)
                {
                    var isSelectedMonitor = sources.Any(s => s.Id == selected.Id && s.IsMonitor);
                    if (isSelectedMonitor != monitors)
                    {
                        var replacement = sources.FirstOrDefault(s => s.IsMonitor == monitors);
                        if (replacement == null)
                        {
                            selected = sources.FirstOrDefault(s => !s.IsMonitor && s.Title.Contains(query, StringComparison.OrdinalIgnoreCase)) ?? selected;
                        }
                        else
                        {
                            selected = replacement;
                        }
                    }
                }
            }
            // Re-renders only if the modal, connection and account are the same as when the picker
            // opened.
            void FilterCards()
            {
                RefreshCards();
                if (!ReferenceEquals(host, _modalHost) || !ReferenceEquals(connection, _server)
                        || account != _ownId)
                {
                    return;
                }
                RenderPicker();
            }

            RefreshCards();
            // Typing stores the query and filters. The re-render rebuilds the search box with the
            // same text, and the caret is then put at the end.
            search.TextChanged += (_, _) =>
            {
                if (!querySelection)
                {
                    query = search.Text;
                    FilterCards();
                }
            };
            search.SelectionStart = search.Text.Length;
        }
        RenderPicker();

        // Rebuilds the preview entries for one kind, then runs the preview session, re-rendering
        // on each update while the modal and context are unchanged. With enumerated sources, when
        // every existing preview is of the current tab's kind and already covers that kind, the
        // other kind is loaded. Otherwise the current tab's kind is loaded.
        async Task LoadSharePreviewsAsync()
        {
            var owner = _ownId;
            var service = _server;
            var dialogHost = _modalHost;
            {
                foreach (var isMonitor in fixtures == null && !previews.Any(p => p.Source.IsMonitor != monitors)
                    && sources.Count(s => s.IsMonitor == monitors) <= previews.Count
                    ? new[] { !monitors }
                    : new[] { monitors })
                {
                    // The first old image of that kind becomes the placeholder for all new entries
                    // of that kind until fresh frames arrive.
                    var stale = previews.FirstOrDefault(p => p.Source.IsMonitor == isMonitor)?
                        .Image as System.Windows.Media.Imaging.BitmapSource;
                    previews.RemoveAll(preview => preview.Source.IsMonitor == isMonitor);
                    foreach (var source in sources.Where(s => s.IsMonitor == isMonitor))
                    {
                        previews.Add(new CapturePreview(source, stale));
                    }
                }
                // Packs the current tuning into one int handed to CapturePreviewSession.Start.
                // Height goes in the low bits, then fps shifted by 10, kbps by 17, the adaptive
                // flag by 22, the low two bits of the preference by 23, and the fixed quality word
                // by 25.
                var quality = 1 | (5000 << 4) | (1 << 20);
                var card = height | (fps << 10) | (kbps << 17)
                    | ((adaptive ? 1 : 0) << 22) | (((int)preference & 3) << 23)
                    | (quality << 25);
                var request = CapturePreviewSession.Start(service, owner, previews, card);
                await CapturePreviewSession.RunAsync(request, (_, _) =>
                {
                    // The same guard as FilterCards: updates that arrive after the modal,
                    // connection or account changed do not re-render.
                    if (!ReferenceEquals(dialogHost, _modalHost) || !ReferenceEquals(service, _server)
                        || owner != _ownId)
                    {
                        return;
                    }
                    RenderPicker();
                });
            }
        }
    }
}
