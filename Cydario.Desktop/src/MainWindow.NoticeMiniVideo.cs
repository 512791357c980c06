/*
 * Records timestamped notices and redraws them, and lets the user drag the mini video, storing its
 * new canvas position before re-applying the layout.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using Cydario.Core;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using static Cydario.Core.Localization;

namespace Cydario.Desktop;

public partial class MainWindow
{

    void Notice(string message)
    {
        _notices.Add(message, Environment.TickCount64);
        RenderNotices();
    }

    /// <summary>Where the mini video was dragged to; null keeps the corner position.</summary>
    private Point? _miniPosition;

    void MiniVideo_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        // Drags in any other presentation mode store no position.
        if (_videoPresentation != "mini") return;
        // The drag change is added to the panel's current position, e.g. left 100 plus 15 gives
        // 115.
        _miniPosition = new Point(Canvas.GetLeft(VideoPanel) + e.HorizontalChange, Canvas.GetTop(VideoPanel) + e.VerticalChange);
        UpdateVideoPresentation();
    }
}
