/*
 * Handles clicks on channel list entries, reading the clicked channel from the element's
 * DataContext. A double-click on a voice channel selects it and joins voice. A click while the
 * home panel is visible opens the clicked channel.
 */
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

public partial class MainWindow : Window
{


    private async void OpenVoiceChannel(object? sender, MouseButtonEventArgs e)
    {
        // Only double-clicks on an element bound to a voice ChannelItem go on; single clicks,
        // non-voice channels and unbound elements return without marking the event handled.
        if (e.ClickCount != 2 || (sender as FrameworkElement)?.DataContext is not ChannelItem { IsVoice: true } channel)
        {
            return;
        }
        // Marking the event handled stops it from routing further.
        e.Handled = true;
        // The list selection is set to the voice channel before joining.
        ChannelList.SelectedItem = channel;
        // Resuming on the captured context keeps the code after the await on the UI thread.
        await JoinVoiceAsync(channel, false).ConfigureAwait(true);
    }

    private async void OpenSelectedChannel(object? sender, MouseButtonEventArgs e)
    {
        // Clicks are ignored unless the home panel is showing and the element is bound to a
        // ChannelItem.
        if (HomePanel.Visibility == Visibility.Visible && (sender as FrameworkElement)?.DataContext is ChannelItem channel)
        {
            await Safe(() => SelectChannelAsync(channel)).ConfigureAwait(true);
        }
    }
}
