// Left out of the build (see the README): MainWindow members from MainWindow.Notifications.cs that nothing calls and that
// need more than small mends (names no file holds). Kept here unchanged so that no line of the first commit is lost.

namespace Cydario.Desktop;

public partial class MainWindow
{
    sealed partial class EventNotificationEntry
    {
        /// <summary>
        /// The work goes through Owner.Safe because an async void handler cannot be awaited by its
        /// caller; the false and null arguments are passed as they stand.
        /// </summary>
        async void OpenFromClick()
        {
            await List.Dialog.Owner.Safe(OpenDetailAsync, false, null);
        }

        async Task OpenDetailAsync()
        {
            EventNotificationDialog dialog = List.Dialog;
            // A row that was removed or rebuilt while the click was pending no longer has its Card
            // in Rows, so the open is skipped.
            if (!dialog.IsCurrent() || !dialog.Rows.Children.Contains(Card)) return;
            await dialog.Owner.ShowEventDetailAsync(EventId, dialog.Api, List.Notifications, dialog.Community);
        }
    }
    /// <summary>
    /// One per notification row. Saving blocks a second request while one is in flight.
    /// </summary>
    sealed class EventNotificationReadButton
    {
        public bool Saving;
        public Button MarkRead;
        public EventNotificationEntry Entry;

        internal async Task MarkReadAsync()
        {
            EventNotificationDialog dialog = Entry.List.Dialog;
            if ((!dialog.IsCurrent() || !dialog.Rows.Children.Contains(Entry.Card)) | Saving) return;
            Saving = true;
            MarkRead.IsEnabled = false;
            try
            {
                // The server must echo the same event id. A null or mismatched reply throws, and
                // the exception leaves this method after the finally block has run.
                JsonNode result = await dialog.Api.Mutate("readNotification", new JsonObject { ["eventId"] = Entry.EventId });
                if (!dialog.IsCurrent() || !dialog.Rows.Children.Contains(Entry.Card)) return;
                if (result == null || Cydario.Core.Json.Int(result["eventId"], 0) != Entry.EventId) throw new InvalidOperationException(Localization.T("服务器返回的活动列表无效。"));
                Entry.ReadState.Text = Localization.T("已读");
                MarkRead.Visibility = Visibility.Collapsed;
                // Clamped so the count never goes below zero: Unread 1 becomes 0, and a later mark
                // leaves 0 as 0.
                dialog.Unread = Math.Max(0, dialog.Unread - 1);
                dialog.Status.Text = Localization.F("已显示 {0} 条通知，未读 {1} 条", dialog.Seen.Count, dialog.Unread);
                await dialog.Owner.RefreshScheduledEventBadgeAsync(dialog.Api);
            }
            finally
            {
                Saving = false;
                // The button is re-enabled only while its row is still shown. After a success it
                // is already collapsed, so enabling it has no visible effect.
                if (dialog.IsCurrent() && dialog.Rows.Children.Contains(Entry.Card)) MarkRead.IsEnabled = true;
            }
        }
    }
}
