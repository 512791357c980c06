// Left out of the build (see the README): MainWindow members from MainWindow.11.2.cs that nothing calls and that
// need more than small mends (names no file holds). Kept here unchanged so that no line of the first commit is lost.
using System.Text.Json.Nodes;
using System.Windows;
using Cydario.Core;
using static Cydario.Core.Localization;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using DataFormats = System.Windows.DataFormats;
using Grid = System.Windows.Controls.Grid;
using ItemsControl = System.Windows.Controls.ItemsControl;
using Keyboard = System.Windows.Input.Keyboard;
using Label = System.Windows.Controls.Label;
using ListView = System.Windows.Controls.ListView;
using MessageBoxImage = System.Windows.MessageBoxImage;
using Mouse = System.Windows.Input.Mouse;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using Path = System.IO.Path;
using RoutedEventArgs = System.Windows.RoutedEventArgs;
using ScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility;
using ScrollViewer = System.Windows.Controls.ScrollViewer;
using SelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;
using Size = System.Windows.Size;
using StackPanel = System.Windows.Controls.StackPanel;
using Stretch = System.Windows.Media.Stretch;
using Window = System.Windows.Window;
using WrapPanel = System.Windows.Controls.WrapPanel;

namespace Cydario.Desktop;

public partial class MainWindow
{
    private async Task LoadMoreInboxAsync(ServerConnection connection, Panel panel, int generation, int? beforeId)
    {
        var result = await connection.QueryAsync("notifications.get", InboxPageInput(beforeId)).ConfigureAwait(true);
        // A reply that arrives after a server switch or a rebuilt settings form is dropped, so an
        // old page is never added to the new panel.
        if (_server != connection || generation != _settingsFormGeneration)
        {
            return;
        }
        // A null result or a missing array is treated as an empty page.
        var notes = (result is null ? null : Json.Arr(result["notifications"])) ?? new JsonArray();
        foreach (var note in notes)
        {
            if (note == null)
            {
                continue;
            }
            // Each notification is cloned so the click handler keeps its own copy of the note.
            var item = note.DeepClone();
            var r = item;
            UiKit.Button(panel, T("消息通知：") + UserName(Json.Int(r["authorId"], 0)) + " · " + DateTimeOffset.FromUnixTimeMilliseconds(Json.Long(r["createdAt"], 0)).ToLocalTime().ToString("g"), async () => await OpenInboxAsync(new MessagePayload { type = "inbox", messageId = Json.Int(r["messageId"], 0), context = Json.Int(r["contextId"], 0) }, new Message { id = Json.Int(r["messageId"], 0) }).ConfigureAwait(true), false);
        }
        // A cursor of 0 or less means there are no more pages.
        var next = result is null ? 0 : Json.Int(result["nextCursor"], 0);
        if (next > 0)
        {
            var more = new Button { Content = T("加载更多"), Margin = new Thickness(0, 8, 0, 0) };
            // The button removes itself before loading, so each page adds at most one "load more"
            // button at the bottom.
            more.Click += async (_, _) => { if (generation != _settingsFormGeneration) return; more.IsEnabled = false; panel.Children.Remove(more); await LoadMoreInboxAsync(connection, panel, generation, next).ConfigureAwait(true); };
            panel.Children.Add(more);
        }
    }
}
