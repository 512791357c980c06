// Left out of the build (see the README): MainWindow members from MainWindow.StaticSelectors.cs that nothing calls and that
// need more than small mends (names no file holds). Kept here unchanged so that no line of the first commit is lost.

namespace Cydario.Desktop;

public partial class MainWindow
{
    sealed partial class PagedSearch
    {
        public MainWindow Owner = null!;
        public Border Host = null!;
        public ServerConnection Connection = null!;
        public StackPanel Results = null!;
        public bool Busy;
        public bool PendingSearch;
        public int QueryRevision;
        public int? Cursor;
        public TextBox Query = null!;
        public Button More = null!;
        public DispatcherTimer Debounce = null!;

        public Task SearchFirstPageAsync() => SearchAsync(false);

        public Task SearchNextPageAsync() => SearchAsync(true);

        public async void Query_KeyDown(object sender, KeyEventArgs args)
        {
            if (args.Key != Key.Enter) return;
            // Marked handled so Enter does not also reach other handlers; it searches at once
            // instead of waiting for the debounce.
            args.Handled = true;
            await Owner.Safe(() => SearchAsync(false), false);
        }

        public async void Debounce_Tick(object? sender, EventArgs e)
        {
            // The timer is stopped first so it fires once per pause rather than repeating every
            // interval.
            Debounce.Stop();
            await Owner.Safe(() => SearchAsync(false), false);
        }

        public void Host_Unloaded(object sender, RoutedEventArgs e)
        {
            // Stopping on unload keeps a pending tick from searching for a view that is no longer
            // shown.
            Debounce.Stop();
            PendingSearch = false;
        }

        /// <summary>
        /// Each edit bumps the revision, drops the paging cursor and clears results, so pages from
        /// an older query are not mixed with the new one.
        /// </summary>
        public void Query_TextChanged(object sender, TextChangedEventArgs e)
        {
            QueryRevision++;
            Cursor = null;
            More.IsEnabled = false;
            Results.Children.Clear();
            // Stop then Start restarts the debounce interval, so a search runs only after typing
            // pauses for the full interval.
            Debounce.Stop();
            Debounce.Start();
        }
    }

    RoutedEventHandler LoadMoreInboxHandler(Button more, Panel panel, ServerConnection connection, int generation,
        int cursor) => async (_, _) =>
    {
        // Disabled during the load so a second click cannot request the same cursor page twice.
        more.IsEnabled = false;
        try
        {
            await AppendInboxPageAsync(panel, connection, generation, cursor);
            // The button is removed only if the page still belongs to this connection and form
            // generation; otherwise the panel may already be discarded and is left alone.
            if (ReferenceEquals(_server, connection) && generation == _settingsFormGeneration)
                panel.Children.Remove(more);
        }
        catch (Exception error)
        {
            // Errors from a stale connection or generation are swallowed silently, so a late
            // failure cannot re-enable a button or overwrite the status of a newer view.
            if (ReferenceEquals(_server, connection) && generation == _settingsFormGeneration)
            {
                more.IsEnabled = true;
                _cloudStatus = error.Message;
                AppLog.Write("inbox-load", error.Message);
            }
        }
    };
}
