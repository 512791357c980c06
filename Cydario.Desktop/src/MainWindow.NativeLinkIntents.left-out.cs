// Left out of the build (see the README): copies of MainWindow members from MainWindow.NativeLinkIntents.cs
// that another file builds. Kept here so that no line of the first commit is lost.

namespace Cydario.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Navigates with neither a staleness predicate nor the third argument, so the move is never
    /// cut short as stale.
    /// </summary>
    Task NavigateEntryAsync(NavigationEntry entry) => NavigateEntryAsync(entry, null, null);

    // Another version's quick switcher (server navigation search, ranked results); the built one
    // is the NavigationCatalog switcher in MainWindow.QuickSwitcher.cs.
    /// <summary>
    /// Shows the switcher and waits for a choice, then navigates. A custom query replaces the
    /// server navigation request and relaxes the staleness checks to server and drawer only.
    /// scopedNavigate or navigate, in that order, replace NavigateEntryAsync.
    /// </summary>
    async Task ShowQuickSwitcherAsync(bool unreadOnly = false, Func<string, Task<JsonNode>> query = null,
        Func<NavigationEntry, Task> navigate = null,
        Func<NavigationEntry, Func<bool>, Task> scopedNavigate = null)
    {
        // A switcher that is open and still current is only reactivated, with focus on its first
        // TextBox. A stale one is cancelled on the next line before a new one opens.
        if (_navigationOpen) { if (_quickSwitchCurrent?.Invoke() == true && _quickSwitchWindow is { } openWindow) { openWindow.Activate(); VisualDescendants(openWindow).OfType<TextBox>().FirstOrDefault()?.Focus(); return; } }
        _cancelQuickSwitcher?.Invoke();
        // No switcher opens while another navigation is busy, while inspection is active, or when
        // the default query has no live connection.
        if (NavigationBusy || (query == null && _server?.Connected != true) || _inspectionActive) return;
        // owner identifies this call. The finally block clears the shared fields only while this
        // call still owns them, so an older switcher that finishes late cannot wipe a newer one's
        // state.
        var owner = new object(); var context = CaptureSurfaceContext();
        var account = _cloudAccountGeneration;
        var server = _settings.Server;
        var originChannel = _channelId; var originCommunity = _communityId; var modal = _modalOpenVersion;
        var drawer = _messageSearchDrawerOpenVersion; var settings = _settingsFormGeneration;
        var connection = _server; var previousFocus = Keyboard.FocusedElement;
        var canceled = false; var navigating = false; var closing = false; var loaded = false;
        NavigationEntry accepted = null; FixedSurface floating = null; DispatcherTimer watcher = null;
        // Continuations run asynchronously, so TrySetResult from a key or Closed handler does not
        // run the rest of this method inside that handler.
        var completion = new TaskCompletionSource<NavigationEntry>(TaskCreationOptions.RunContinuationsAsynchronously);
        _navigationOpen = true;
        _quickSwitchOwner = owner;
        // Current means topmost, owned by this call, neither closing nor cancelled, and on the
        // same server and drawer version. For the default query the account, channel, community,
        // modal, settings form and connection object must also be unchanged.
        _quickSwitchCurrent = () => ReferenceEquals(TopFixedSurface, _quickSwitchWindow) && _quickSwitchWindow?.OwnerValue == _quickSwitchOwner && !closing
                && !canceled && _settings.Server == server && _messageSearchDrawerOpenVersion == drawer
                && (query != null || (_cloudAccountGeneration == account && _channelId == originChannel && _communityId == originCommunity
                && _modalOpenVersion == modal && _settingsFormGeneration == settings && ReferenceEquals(_server, connection)));
        // The owner check stops a cancel delegate left over from an earlier switcher from closing
        // a newer window.
        Action cancelSwitcher = () => { if (_quickSwitchWindow?.OwnerValue == _quickSwitchOwner) { canceled = true; completion.TrySetResult(null); _quickSwitchWindow?.Close(); } };
        _cancelQuickSwitcher = cancelSwitcher;
        bool stillOpen() => !canceled;
        // Looser than _quickSwitchCurrent, because navigation itself changes the channel and
        // closes surfaces. Only the server and, for the default query, the account and connection
        // object are compared.
        bool stillCurrent() => _settings.Server == server
            && (query != null || (_cloudAccountGeneration == account && ReferenceEquals(_server, connection)));
        void setNavigationBusy(bool busy)
        {
            _navigating = busy;
            _navigationPendingCurrent = busy ? new Func<bool>(stillCurrent) : null;
        }
        try
        {
            var host = new Border { Background = UiKit.Brush("#313338") };
            var content = new StackPanel { Margin = new Thickness(26) }; host.Child = new Border { Background = UiKit.Brush("#313338"), BorderBrush = UiKit.Brush("#484B52"), BorderThickness = new Thickness(1), CornerRadius = new System.Windows.CornerRadius(12), Child = UiKit.Scroll(content) };
            KeyboardNavigation.SetTabNavigation(host.Child, KeyboardNavigationMode.Cycle);
            content.Children.Add(UiKit.Text(unreadOnly ? T("打开未读频道，回到朋友的对话中。") : T("查找服务器、频道与私信。语音房间打开后需主动加入。"), 12, "#A7ABB5", false));
            var input = UiKit.Input(content, T("搜索（# 文字 · ! 语音 · @ 私信 · * 服务器）"), "", 120, false);
            AutomationProperties.SetName(input, T("快速切换搜索"));
            var composingSearch = false;
            TextCompositionManager.AddPreviewTextInputStartHandler(input, (_, __) => { composingSearch = true; });
            TextCompositionManager.AddPreviewTextInputHandler(input, (_, __) => { composingSearch = true; });
            input.LostKeyboardFocus += (_, __) => { composingSearch = false; };
            var clear = new Button { Content = T("清除搜索"), HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Visibility = Visibility.Collapsed };
            AutomationProperties.SetName(clear, T("清除搜索"));
            clear.Click += (_, __) => { input.Clear(); input.Focus(); };
            content.Children.Add(clear);
            var status = UiKit.Text(T("正在加载频道与私信…"), 13, "#F2F3F5", false); content.Children.Add(status);
            // The list takes the window height minus 390, clamped between 100 and
            // MinimumDiscussionWidth. Example: a 450-high window gives 60, which is raised to 100.
            var results = new ListBox { Height = Math.Clamp(ActualHeight - 390, 100, MinimumDiscussionWidth), Margin = new Thickness(0, 12, 0, 10),
                ItemTemplate = (DataTemplate)FindResource("NavigationResultTemplate"), IsEnabled = false };
            AutomationProperties.SetName(results, T("快速切换结果")); content.Children.Add(results);
            var empty = UiKit.Text(unreadOnly ? T("当前没有未读消息") : T("没有匹配的频道或私信"),14, "#A7ABB5", false); empty.Visibility = Visibility.Collapsed; content.Children.Add(empty);
            content.Children.Add(UiKit.Text(T("↑ ↓ 选择     Enter 打开     Esc 返回"), 11, "#9298A5", false));
            // loading blocks navigateAsync until a load finishes or the modifier lock below is
            // released.
            var entries = Array.Empty<NavigationEntry>(); var loading = false; var incomplete = false;
            var retry = new Button { Content = T("重试"), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Visibility = Visibility.Collapsed };
            AutomationProperties.SetName(retry, T("重新加载频道与私信"));
            content.Children.Insert(content.Children.IndexOf(status) + 1, retry);
            var modifierShortcutPresses = new HashSet<Key>();
            retry.Click += async (_, __) => await loadAsync();
            input.TextChanged += async (_, __) => await loadAsync();
            var modifierShortcutTarget = (IInputElement)null;
            // Each call takes a new NavigationRequestVersion. After the await, and in the catch
            // and finally blocks, the UI is touched only when this call is still the latest and
            // the window is not closing, so slow older responses are discarded. Input and list are
            // disabled during the load.
            async Task loadAsync()
            {
                var version = ++NavigationRequestVersion;
                var text = TextMatch.Normalize(input.Text); var selectedIndex = results.SelectedIndex;
                loading = true; input.IsEnabled = false; results.IsEnabled = false; retry.Visibility = Visibility.Collapsed;
                clear.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
                status.Visibility = Visibility.Visible; empty.Visibility = Visibility.Collapsed;
                status.Text = T("正在获取完整结果…"); results.ItemsSource = null;
                FrameworkElement milestoneTarget = null; string milestoneText = null; var milestone = false;
                // If the status line was visible when the load started, its text is remembered and
                // announced afterwards together with the outcome.
                if (IsShown(status)) { milestone = true; milestoneTarget = status; milestoneText = status.Text; }
                try
                {
                    var exactChannel = TryParseChannelIdSearch(text, out _);
                    JsonNode response;
                    if (query != null) response = await query(text);
                    else
                    {
                        const int resultLimit = 200;
                        var navigationQuery = $"limit={resultLimit}";
                        // When the text parses as a channel-id search, q is left out and only the
                        // limit is sent.
                        if (!string.IsNullOrEmpty(text) && !exactChannel) navigationQuery += "&q=" + Uri.EscapeDataString(text);
                        response = await API.GetOpenAsync("/api/navigation?" + navigationQuery,
                            _token, connection, () => closing || NavigationRequestVersion != version,
                            "space=app-navigation", $"limit={resultLimit}", "query=open", $"canceled={(closing || NavigationRequestVersion != version)}");
                    }
                    if (closing || NavigationRequestVersion != version) return;
                    List<NavigationEntry> local;
                    if (query != null) local = ParseServerMessages(response);
                    else
                    {
                        // Message matches are added only when the server reports messageMatch as
                        // exact. They are parsed without the unread filter and appended once per
                        // MessageId.
                        var exactMessageEntries = !string.IsNullOrEmpty(text)
                            && response?["messageMatch"]?.GetValue<string>() == "exact"
                                ? ParseNavigationEntries(response, originChannelId: originChannel, originCommunityId: originCommunity) : new List<NavigationEntry>();
                        local = ParseNavigationEntries(response, unreadOnly: unreadOnly, originChannelId: originChannel, originCommunityId: originCommunity);
                        var seenMessages = new HashSet<int>();
                        foreach (var exact in exactMessageEntries) if (exact.MessageId > 0 && seenMessages.Add(exact.MessageId)) local.Add(exact);
                        var sourceArray = response?["results"] as JsonArray;
                        // Throws unless a response exists and its results is an array whose count
                        // equals the parsed list without the appended message matches. The catch
                        // below turns this into the retry state.
                        if (response == null || (sourceArray == null && response["results"] != null) || sourceArray?.Count != local.Count - seenMessages.Count) throw new NavigationResultException(T("快速切换结果无效，请重试。"));
                        // Closed text channels are hidden from the normal switcher but stay in the
                        // unread view.
                        if (!unreadOnly) local.RemoveAll(result => string.Equals(result.Kind, "text", StringComparison.Ordinal) && result.Closed);
                        // Looks up the previously selected entry in the new list. Not found gives
                        // -1, which falls back to selecting the first entry below.
                        if (selectedIndex >= 0) { var current = results.SelectedItem as NavigationEntry; selectedIndex = local.IndexOf(current); }
                        local.Sort(RankNavigationResult);
                    }
                    // Entries that cannot navigate are skipped. For a duplicate Id the
                    // better-ranked entry is kept, where a negative RankNavigationResult means the
                    // first argument ranks higher.
                    var merged = new Dictionary<string, NavigationEntry>();
                    foreach (var source in new[] { local })
                        foreach (var item in source.Where(item => item.CanNavigate())) if (!merged.TryGetValue(item.Id, out var existing) || RankNavigationResult(item, existing) < 0) merged[item.Id] = item;
                    entries = merged.Values.ToArray(); Array.Sort(entries, RankNavigationResult);
                    // The default query trusts the server's incomplete flag; the cast throws if
                    // that flag is missing, which shows the error state. A custom query counts 200
                    // or more results as truncated.
                    incomplete = query == null ? (bool)response["incomplete"] : entries.Length >= 200;
                    results.ItemsSource = entries; empty.Visibility = entries.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
                    if (selectedIndex >= 0 && selectedIndex < entries.Length) results.SelectedIndex = selectedIndex;
                    else if (entries.Length > 0) { results.SelectedIndex = 0; results.Dispatcher.BeginInvoke((Action)(() => { if (results.SelectedItem != null) results.ScrollIntoView(results.SelectedItem); }), DispatcherPriority.Background); }
                    status.Visibility = incomplete ? Visibility.Visible : Visibility.Collapsed;
                    status.Text = incomplete ? T("结果较多，请输入更多内容；显示前 200 个。") : "";
                }
                catch (Exception ex) { if (!closing && NavigationRequestVersion == version) { results.ItemsSource = null; retry.Visibility = Visibility.Visible; status.Visibility = Visibility.Visible; status.Text = UserError.Format(ex); empty.Visibility = Visibility.Collapsed; } }
                finally { if (!closing && NavigationRequestVersion == version) { loading = false; input.IsEnabled = true; results.IsEnabled = true; if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && modifierShortcutPresses.Contains(Key.F)) { Dispatcher.Invoke(() => FocusSearchField(input)); input.IsEnabled = false; results.IsEnabled = false; loading = true; } if (milestone && IsShown(results)) AnnounceNavigationMilestone(milestoneTarget, milestoneText + "；" + (TextOf(status) ?? (entries.Length == 0 ? T("无结果") : string.Format(CultureInfo.CurrentCulture, T("{0} 个结果"), entries.Length)))); } }
            }
            // While loading, it restarts the watcher and ignores the request. Otherwise it records
            // the choice and resolves completion; navigating is set before Close so the Closed
            // handler does not treat the close as a cancel.
            async Task navigateAsync()
            {
                if (loading) { watcher?.Start(); return; }
                if (results.SelectedItem is not NavigationEntry selected) return;
                accepted = selected; navigating = true; floating?.Close(); completion.TrySetResult(accepted);
            }
            // Keys held with a modifier are remembered in modifierShortcutPresses. Auto-repeat of
            // Ctrl+F or Ctrl+Enter therefore fires once per hold, and Ctrl+F keeps the controls
            // locked until the watcher sees all modifiers released.
            host.PreviewKeyDown += async (_, e) => {
                // Alt or Windows system-key presses are swallowed here so they do not reach the
                // surface's own handling.
                if (Keyboard.Modifiers is ModifierKeys.Alt or ModifierKeys.Windows
                    && FrameIsAltSystemKey(e)) { e.Handled = true; return; }
                var shortcutFocus = FocusedSurfaceControlKey.Create(
                    Keyboard.Modifiers, input.IsKeyboardFocusWithin, clear.IsKeyboardFocusWithin, retry.IsKeyboardFocusWithin,
                    results.IsKeyboardFocusWithin, input.IsEnabled, clear.IsEnabled, retry.IsEnabled, results.IsEnabled);
                var repeatedModifierShortcut = shortcutFocus.HasModifier && modifierShortcutPresses.Contains(e.Key);
                if (shortcutFocus.Control && e.Key == Key.F && !repeatedModifierShortcut)
                {
                    FocusSearchField(input);
                    input.IsEnabled = false; results.IsEnabled = false; retry.IsEnabled = false; clear.IsEnabled = false; loading = true;
                    modifierShortcutPresses.Add(e.Key); modifierShortcutTarget = input; e.Handled = true; return;
                }
                if (shortcutFocus.Control && e.Key == Key.Enter && !repeatedModifierShortcut)
                {
                    await navigateAsync(); modifierShortcutPresses.Add(e.Key); modifierShortcutTarget = results; e.Handled = true; return;
                }
                var focusNavigation = KeyboardFocusNavigation.Create(input.IsKeyboardFocusWithin, clear.IsKeyboardFocusWithin, retry.IsKeyboardFocusWithin,
                    results.IsKeyboardFocusWithin, retry.Visibility == Visibility.Visible,
                    Keyboard.Modifiers.HasFlag(ModifierKeys.Shift), e.Key);
                if (focusNavigation.Target == KeyboardFocusTarget.Input)
                {
                    input.Focus(); input.CaretIndex = focusNavigation.HorizontalNavigation == KeyboardHorizontalFocusNavigation.First ? 0
                        : focusNavigation.HorizontalNavigation == KeyboardHorizontalFocusNavigation.Last ? input.Text.Length : input.CaretIndex;
                    e.Handled = true; return;
                }
                if (focusNavigation.Target == KeyboardFocusTarget.Clear) { clear.Focus(); e.Handled = true; return; }
                if (focusNavigation.Target == KeyboardFocusTarget.Retry) { retry.Focus(); e.Handled = true; return; }
                if (focusNavigation.Target == KeyboardFocusTarget.Results)
                {
                    results.Focus(); results.SelectedIndex = focusNavigation.ResultSelectionIndex;
                    if (focusNavigation.ResultSelectionIndex >= 0)
                        results.Dispatcher.BeginInvoke((Action)(() => results.ScrollIntoView(results.SelectedItem)), DispatcherPriority.Background);
                    e.Handled = true; return;
                }
                // In the list, Up and Down move one step within bounds. From the input, Down jumps
                // to the first entry and Up to the last. Example: with 5 entries and focus in the
                // input, Up selects index 4.
                if (e.Key == Key.Up && results.SelectedIndex > 0) results.SelectedIndex--;
                if (e.Key == Key.Down && results.SelectedIndex < entries.Length - 1) results.SelectedIndex++;
                if (input.IsKeyboardFocusWithin && (e.Key is Key.Up or Key.Down)) results.SelectedIndex = e.Key == Key.Down ? 0 : entries.Length - 1;
                if ((e.Key is Key.Up or Key.Down) && results.SelectedIndex >= 0) results.ScrollIntoView(results.SelectedItem);
                // Page Up and Page Down bring the selected item plus four more item heights into
                // view.
                if (results.SelectedIndex >= 0 && (e.Key == Key.Prior || e.Key == Key.Next) && results.ItemContainerGenerator.ContainerFromIndex(results.SelectedIndex) is ListBoxItem item)
                    item.BringIntoView(new System.Windows.Rect(0, 0, item.ActualWidth, item.ActualHeight * 5));
                // Enter navigates unless it repeats a held modifier shortcut; every other key is
                // recorded as pressed.
                if (e.Key == Key.Enter && !repeatedModifierShortcut) await navigateAsync(); else if (e.Key != Key.Enter) modifierShortcutPresses.Add(e.Key);
                if (e.Key == Key.Enter) modifierShortcutTarget = results;
                // Esc resolves with no choice, so the await below returns without navigating.
                if (e.Key == Key.Escape) { e.Handled = true; completion.TrySetResult(null); floating?.Close(); }
            };
            // Only a release over an entry opens it (not one on the scrollbar). Yields briefly
            // before reading the selection, so the click's own handling finishes first.
            results.PreviewMouseLeftButtonUp += async (_, e) => { if (ItemsControl.ContainerFromElement(results, e.OriginalSource as DependencyObject) is not ListBoxItem) return; await Task.Delay(1); await navigateAsync(); };
            // Clicks on empty areas return focus to the search box; clicks on controls keep their
            // focus.
            host.MouseLeftButtonDown += (_, e) => { if (e.OriginalSource is not System.Windows.Controls.Control && !input.IsKeyboardFocusWithin) input.Focus(); };
            floating = CreateFloatingSurface(unreadOnly ? T("未读消息") : T("快速切换"), host, 650, 680, cancelSwitcher, 360);
            _quickSwitchWindow = floating;
            // Closing sets closing, so any load still running stops updating the UI. Unless a
            // choice was already accepted, closing counts as a cancel and resolves with no choice.
            floating.Closed += (_, __) => { closing = true; floating = null; if (_quickSwitchWindow == floating) { _quickSwitchWindow = null; _quickSwitchOwner = null; _quickSwitchCurrent = null; _cancelQuickSwitcher = null; } if (!navigating) { canceled = true; completion.TrySetResult(null); } };
            host.Loaded += (_, __) => { if (floating != null && ReferenceEquals(TopFixedSurface, floating)) input.Focus(); };
            // Focus is queued at Input priority after Show and applied only if this surface is
            // still topmost.
            floating.Show(); Dispatcher.BeginInvoke((Action)(() => { if (floating != null && ReferenceEquals(TopFixedSurface, floating)) FocusSearchField(input); }), DispatcherPriority.Input);
            // Every 100 ms the watcher pulls focus back to the search box if the surface is
            // inactive and focus has left its controls. While a modifier lock holds loading, it
            // waits until no modifiers are pressed, then unlocks the controls, forgets the pressed
            // keys and stops itself.
            watcher = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            watcher.Tick += (_, __) => {
                if (!ReferenceEquals(TopFixedSurface, floating)) return;
                if (floating != null && !floating.IsActive && !ReferenceEquals(Keyboard.FocusedElement, input) && !ReferenceEquals(Keyboard.FocusedElement, clear) && !ReferenceEquals(Keyboard.FocusedElement, retry) && !ReferenceEquals(Keyboard.FocusedElement, results))
                    FocusSearchField(input);
                if (!loading) return;
                if (Keyboard.Modifiers == ModifierKeys.None)
                {
                    input.IsEnabled = true; results.IsEnabled = true; loading = false; modifierShortcutTarget = null; modifierShortcutPresses.Clear(); watcher.Stop();
                }
            };
            watcher.Start();
            // Errors from loading or navigating are shown as a notice only while the switcher is
            // still open, or once navigating, still current. Every error type is logged under
            // quick-switch.
            await loadAsync();
            if (!stillOpen()) return;
            var selected = await completion.Task;
            if (selected == null || !stillOpen()) return;
            accepted = selected;
            navigating = true;
            // The busy flag stays set for the whole navigation with stillCurrent as its predicate,
            // so NavigationBusy blocks opening another switcher meanwhile.
            setNavigationBusy(true);
            if (!stillCurrent()) return;
            // Only scopedNavigate and the default NavigateEntryAsync receive stillCurrent; a plain
            // navigate delegate does not get it.
            if (scopedNavigate != null) await scopedNavigate(selected, stillCurrent);
            else if (navigate != null) await navigate(selected);
            else await NavigateEntryAsync(selected, stillCurrent, null);
        }
        catch (Exception exception) { if (navigating ? stillCurrent() : stillOpen()) Notice(UserError.Format(exception), NoticeKind.Error); AppLog.Write("quick-switch", exception.GetType().Name); }
        finally { watcher?.Stop(); setNavigationBusy(false); if (_quickSwitchOwner == owner) { _navigationOpen = false; _navigationPendingCurrent = null; _quickSwitchOwner = null;
                // The busy flag is always reset. The remaining shared switcher fields are reset
                // only while owner is still this call's object.
                _quickSwitchCurrent = null; _cancelQuickSwitcher = null; _quickSwitchWindow = null; } }
    }
}
