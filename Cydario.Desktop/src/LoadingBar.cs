/*
 * The thin running bar shown while the window starts up and loads the first data.
 */
using System.Windows;
using System.Windows.Controls;

namespace Cydario.Desktop;

internal sealed class LoadingBar : ProgressBar
{
    public LoadingBar()
    {
        IsIndeterminate = true;
        Height = 3;
        BorderThickness = new Thickness(0);
        Foreground = UiKit.Brush("#5865F2");
        Background = System.Windows.Media.Brushes.Transparent;
    }
}
