// Left out of the build (see the README): copies of MainWindow members from MainWindow.3.xaml.cs
// that another file builds. Kept here unchanged so that no line of the first commit is lost.
using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Cydario.Core;
using Cydario.Core.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using SIPSorceryMedia.Abstractions;

namespace Cydario.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Publisher read by the status modal; it is used only while its Published flag is true, and
    /// otherwise the modal shows viewer statistics.
    /// </summary>
    AdvancedMedia? _advancedPublisher;
    /// <summary>
    /// Gives each AttachmentItem that has no positive upload id its own identity object for
    /// DownloadKey; the entry lives only as long as the item.
    /// </summary>
    readonly System.Runtime.CompilerServices.ConditionalWeakTable<AttachmentItem, object>
        _downloadFallbackIds = [];
    /// <summary>
    /// Unsent-message error text per channel id, read by ShowCurrentSendError for the channel now
    /// open.
    /// </summary>
    readonly Dictionary<int, string> _sendErrors = new();
    StackPanel? _audioSessionPanel;
    /// <summary>
    /// Snapshot string of the last rendered audio-session state; the drawer is redrawn only when a
    /// new snapshot differs.
    /// </summary>
    string? _audioSessionSignature;
    bool _audioListenersLoading;
    /// <summary>
    /// Tick count of the last listener refresh; with the loading flag above it limits refreshes to
    /// one every 5 seconds.
    /// </summary>
    long _audioListenersAt;
}
