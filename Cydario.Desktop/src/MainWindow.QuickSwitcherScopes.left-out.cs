// Left out of the build (see the README): MainWindow members from MainWindow.QuickSwitcherScopes.cs that nothing calls and that
// need more than small mends (names no file holds). Kept here unchanged so that no line of the first commit is lost.

namespace Cydario.Desktop;

public partial class MainWindow
{
    private sealed partial class QuickSwitcherView
    {
        /// <summary>
        /// Set while an IME composition is in progress and cleared on completion or focus loss, so
        /// composition keystrokes are not taken as navigation keys.
        /// </summary>
        public bool composingSearch;
        public TextBox input;
        public IReadOnlyList<NavigationEntry> entries;
        public TextBlock empty;
        public bool incomplete;
        public ListBox results;
        public bool loading;
        public Button retry;
        public TextBlock status;
        public Button clearSearch;
        public Border host;
        public QuickSwitcherScope switcher;

        internal void OnCompositionStarted(object sender, TextCompositionEventArgs e)
        {
            composingSearch = true;
        }

        internal void OnCompositionCompleted(object sender, TextCompositionEventArgs e)
        {
            composingSearch = false;
        }

        internal void OnInputLostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            composingSearch = false;
        }

        internal void OnClearSearchClick(object sender, RoutedEventArgs e)
        {
            if (switcher.IsOpen())
            {
                input.Clear();
                input.Focus();
            }
        }

        /// <summary>
        /// Rows stay empty until entries are loaded.
        /// </summary>
        internal void RefreshResults()
        {
            if (!switcher.IsOpen())
            {
                return;
            }
            IReadOnlyList<NavigationEntry> rows = switcher.loaded
                ? NavigationCatalog.Filter(entries, input.Text, switcher.unreadOnly)
                : Array.Empty<NavigationEntry>();
            // With a blank query and no unread filter, recent channels come first in history
            // order, leaving out the current channel, and then the rest, with duplicates removed
            // by Id and Kind and the list capped at 120. Example: recent [7, 4, 9] with channel 9
            // open gives 7, 4, then the remaining entries. Recent ids with no matching non-server
            // entry become null and are dropped by OfType.
            if (switcher.loaded && string.IsNullOrWhiteSpace(input.Text) && !switcher.unreadOnly)
            {
                List<int> recentIds = switcher.window._channelHistory.Recent
                    .Where(id => id != switcher.window._channelId)
                    .ToList();
                List<NavigationEntry> recentRows = recentIds
                    .Select(id => entries.FirstOrDefault(e => e.Kind != "server" && e.Id == id))
                    .OfType<NavigationEntry>()
                    .ToList();
                rows = recentRows
                    .Concat(rows.Where(e => !recentRows.Any(r => r.Id == e.Id && r.Kind == e.Kind)))
                    .Take(120)
                    .ToList();
            }
            // The unread-only message applies only to a blank query on a complete list; every
            // other empty result shows the no-match message.
            empty.Text = switcher.unreadOnly && string.IsNullOrWhiteSpace(input.Text) && !incomplete
                ? Localization.T("当前没有未读消息")
                : Localization.T("没有匹配的频道或私信");
            results.ItemsSource = rows;
            results.SelectedIndex = rows.Count > 0 ? 0 : -1;
            // The empty label is shown only after loading, so an unfinished load does not look
            // like an empty result.
            empty.Visibility = switcher.loaded && rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        internal async void OnRetryClick(object sender, RoutedEventArgs e)
        {
            if (switcher.IsOpen())
            {
                await LoadEntriesAsync();
            }
        }

        internal void AcceptSelection()
        {
            // The IsCompleted check keeps a selection from being recorded after Cancel has already
            // resolved the completion with null.
            if (switcher.loaded && switcher.IsOpen() && !switcher.completion.Task.IsCompleted
                && results.SelectedItem is NavigationEntry selected)
            {
                switcher.completion.TrySetResult(selected);
            }
        }

        internal void OnInputTextChanged(object sender, TextChangedEventArgs e)
        {
            clearSearch.Visibility = input.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            RefreshResults();
        }

        internal void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Keys produced during IME composition are left to the text box.
            if (composingSearch || e.Key == Key.ImeProcessed)
            {
                return;
            }
            // Escape cancels whatever has focus inside the switcher.
            if (e.Key == Key.Escape)
            {
                switcher.Cancel();
                e.Handled = true;
                return;
            }
            if (!input.IsKeyboardFocusWithin && !results.IsKeyboardFocusWithin)
            {
                return;
            }
            if (e.Key is Key.Up or Key.Down)
            {
                if (switcher.IsOpen() && results.Items.Count > 0)
                {
                    int count = results.Items.Count;
                    // Wraps around. With 5 items, Down from index 4 gives (4+1+5)%5 = 0, and Up
                    // from 0 gives (0-1+5)%5 = 4. Adding count keeps the value non-negative.
                    results.SelectedIndex = (results.SelectedIndex + (e.Key == Key.Down ? 1 : -1) + count) % count;
                    results.ScrollIntoView(results.SelectedItem);
                }
                // Marked handled even when nothing moved, so the keys never reach the text box
                // caret.
                e.Handled = true;
            }
            if (e.Key is Key.PageUp or Key.PageDown)
            {
                if (switcher.IsOpen() && results.Items.Count > 0)
                {
                    // Moves by 10 and clamps instead of wrapping. Index 3 with PageUp gives -7,
                    // which is clamped to 0.
                    results.SelectedIndex = Math.Clamp(
                        results.SelectedIndex + (e.Key == Key.PageDown ? 10 : -10),
                        0,
                        results.Items.Count - 1);
                    results.ScrollIntoView(results.SelectedItem);
                }
                e.Handled = true;
            }
            if (e.Key == Key.Enter)
            {
                AcceptSelection();
                e.Handled = true;
            }
        }

        internal void OnResultsMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Only a release inside a list item accepts; clicks on the scrollbar or on blank list
            // space do nothing.
            if (ItemsControl.ContainerFromElement(results, e.OriginalSource as DependencyObject) is ListBoxItem)
            {
                AcceptSelection();
            }
        }

        internal void OnHostMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Clicking the backdrop outside the switcher panel cancels it.
            if (e.OriginalSource == host)
            {
                switcher.Cancel();
            }
        }

        internal void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (switcher.IsOpen())
            {
                input.Focus();
            }
        }

        /// <summary>
        /// Brings the floating surface to the front and focuses the search box, but only while the
        /// switcher is still open.
        /// </summary>
        internal void Activate()
        {
            if (switcher.IsOpen())
            {
                switcher.floating.Activate();
                input.Focus();
            }
        }
    }
}
