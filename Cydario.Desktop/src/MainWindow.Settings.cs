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
        await Safe(Localization.T("预览服务器"), () => InspectCommunityAsync(_communityId, null, null, null));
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
        // The draft check and the editor hooks wait until Loaded priority, after the new inputs
        // have settled. The generation guard drops them if another form rendered in the meantime.
        Dispatcher.BeginInvoke(() =>
        {
            if (generation == _settingsFormGeneration)
            {
                DetectCommunitySettingsDraft();
                foreach (var child in SettingsDescendants(SettingsBody).Where(IsNotSoundPreview).ToArray()) HookEditor(child);
            }
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// An edit in one of the form's editors marks the form dirty and shows the save bar.
    /// </summary>
    private void HookEditor(DependencyObject child)
    {
        void Changed(object sender, RoutedEventArgs e)
        {
            _settingsDirty = true;
            SettingsSaveBar.Visibility = Visibility.Visible;
        }
        switch (child)
        {
            case TextBox text: text.TextChanged += Changed; break;
            case CheckBox check: check.Checked += Changed; check.Unchecked += Changed; break;
            case ComboBox combo: combo.SelectionChanged += Changed; break;
            case Slider slider: slider.ValueChanged += Changed; break;
        }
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

}
