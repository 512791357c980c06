// Left out of the build (see the README): copies of MainWindow members from MainWindow.27.xaml.cs
// that another file builds. Kept here unchanged so that no line of the first commit is lost.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;   
using System.IO.Pipes;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Cydario.Core;
using Forms = System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using IoPath = System.IO.Path;
using WpfImage = System.Windows.Controls.Image;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfButton = System.Windows.Controls.Button;
using DrawingSize = System.Drawing.Size;
using Cydario.Core.Media;
using SIPSorceryMedia.Abstractions;
using XamlAnimatedGif;

namespace Cydario.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// CurrentAdvanced holds only while _watchKind equals this value, so with the default "screen"
    /// it is false.
    /// </summary>
    private const string AdvancedScreenKind = "advanced-screen";
    private AdvancedMedia? _advancedViewer;
    /// <summary>
    /// Every authentication check compares its stored generation with this value, so any change
    /// here makes all earlier async results stale.
    /// </summary>
    long _cloudAccountGeneration;
    readonly Settings _settings;
    ServerConnection? _server;
    VoiceSession? _voice;
    int _channelId;
    int _watchUser;
    string _watchKind = "screen";
    readonly DispatcherVideoPresenter _videoFrames;
    /// <summary>
    /// MatchingMergedMessageUpdate requires this and the permission revision to equal the values
    /// stored in the echo.
    /// </summary>
    long _messageChannelAccessRevision;
    long _messageChannelPermissionRevision;
}
