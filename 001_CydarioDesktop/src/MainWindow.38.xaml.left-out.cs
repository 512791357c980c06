// Left out of the build (see the README): copies of MainWindow members from MainWindow.38.xaml.cs
// that another file builds. Kept here unchanged so that no line of the first commit is lost.
using System.Buffers.Binary;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.IO.Compression;
using System.Text.Json.Nodes;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Automation;
using System.Windows.Ink;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Cydario.Core;
using Microsoft.Win32;
using SIPSorceryMedia.Abstractions;
using Forms = System.Windows.Forms;
using Notifications = Cydario.Control.Windows.Notifications;
using MessageBox = System.Windows.MessageBox;

namespace Cydario.Desktop;

public partial class MainWindow
{

    private bool IsCurrentCommunity(JsonNode? community)
    {
        return community is not null && Json.Int(community["id"], 0) == _communityId;
    }
}
