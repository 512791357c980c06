// Left out of the build (see the README): copies of MainWindow members from MainWindow.30.xaml.cs
// that another file builds. Kept here unchanged so that no line of the first commit is lost.
using Cydario.Core;
using Cydario.Core.Media;
using Cydario.Desktop.Panels;
using MediaCapturePoint = System.Drawing.Point;
using MediaCaptureSize = System.Drawing.Size;
using Cydario.Desktop.UI;
using Cydario.WpfControl.Common;
using Cydario.WpfControl.Controls;
using Cydario.WpfControl.Controls.Message;
using Cydario.WpfControl.WebView;
using Cydario.WpfControl.Window;

using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.Security;
using System.Net.WebSockets;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using XamlAnimatedGif;
using Microsoft.Web.WebView2.Wpf;
using HtmlAgilityPack;

namespace Cydario.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// A close request fixes all of these values when it is created, and two requests with
    /// identical fields compare equal.
    /// </summary>
    private sealed record DmCloseRequest(int Account, string Token,
        Cydario.Core.ServerConnection Connection, long Generation, string Server, int Channel,
        int Navigation, int Load);
}
