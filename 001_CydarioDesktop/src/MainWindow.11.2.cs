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


    private async void SaveAttachment(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: AttachmentItem attachment })
        {
            return;
        }
        var file = attachment.Data;
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = Path.GetFileName(Json.Str(file["originalName"], Json.Str(file["name"], "")))
        };
        dialog.Title = T("保存附件");
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        await Safe(async () =>
        {
            var bytes = await _server!.FileAsync(FileUrl(file)).ConfigureAwait(true);
            await File.WriteAllBytesAsync(dialog.FileName, bytes).ConfigureAwait(true);
        }).ConfigureAwait(true);
    }

    private async void OpenVoiceChannel(object? sender, MouseButtonEventArgs e)
    {
        // Only a double-click on a voice channel joins; anything else falls through to the normal
        // handlers.
        if (e.ClickCount != 2 || (sender as FrameworkElement)?.DataContext is not ChannelItem { IsVoice: true } channel)
        {
            return;
        }
        // Marked handled so the same double-click does not also open the channel through another
        // handler.
        e.Handled = true;
        ChannelList.SelectedItem = channel;
        await JoinVoiceAsync(channel, false).ConfigureAwait(true);
    }

    private async void OpenSelectedChannel(object? sender, MouseButtonEventArgs e)
    {
        if (HomePanel.Visibility == Visibility.Visible && (sender as FrameworkElement)?.DataContext is ChannelItem channel)
        {
            await Safe(() => SelectChannelAsync(channel)).ConfigureAwait(true);
        }
    }

    private async void SelectEmoji(object? sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not EmojiOption option)
        {
            return;
        }
        // The target message is captured before the await, so a later change of target does not
        // redirect this reaction.
        var message = _emojiTargetMessage;
        await Safe(async () =>
        {
            await ToggleReactionAsync(message, option.Value).ConfigureAwait(true);
            // Recorded only after the toggle completes without throwing.
            _lastUsedEmoji = option.Value;
        }).ConfigureAwait(true);
    }
}
