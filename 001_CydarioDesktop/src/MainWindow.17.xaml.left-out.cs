// Left out of the build (see the README): copies of MainWindow members from MainWindow.17.xaml.cs
// that another file builds. Kept here unchanged so that no line of the first commit is lost.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Cydario.Core;
using Cydario.Control;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using HtmlAgilityPack;
using XamlAnimatedGif;
using static Cydario.Core.Localization;

namespace Cydario.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Navigates with neither a staleness predicate nor the third argument, so the move is never
    /// cut short as stale.
    /// </summary>
    Task NavigateEntryAsync(NavigationEntry entry) => NavigateEntryAsync(entry, null, null);
}
