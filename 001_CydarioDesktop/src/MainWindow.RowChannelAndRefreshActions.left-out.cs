// Left out of the build (see the README): copies of MainWindow members from MainWindow.RowChannelAndRefreshActions.cs
// that another file builds. Kept here unchanged so that no line of the first commit is lost.
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using Cydario.Core;

namespace Cydario.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Pre-increments the generation, so each capture makes every older one stale: if one capture
    /// takes 7 and a later one takes 8, a check made with 7 fails.
    /// </summary>
    private SurfaceContext CaptureSurfaceContext()
    {
        return new(
            ++_surfaceGeneration,
            _settings.Server,
            _token,
            _channelId,
            _threadRootMessageId);
    }
}
