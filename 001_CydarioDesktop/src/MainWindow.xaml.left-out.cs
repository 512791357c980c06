// Left out of the build (see the README): copies of MainWindow members from MainWindow.xaml.cs
// that another file builds. Kept here unchanged so that no line of the first commit is lost.
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Threading;
using Cydario.Core;
using Cydario.Control;
using Cydario.Core.Media;
using Cydario.RemoteControl;
using Cydario.RemoteControl.Integration;
using Cydario.RemoteControl.Windows;
using Microsoft.Web.WebView2.Core;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using Cydario.Control.Integration;
using System.Runtime.InteropServices;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using ListBox = System.Windows.Controls.ListBox;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;
using Window = System.Windows.Window;
using Path = System.IO.Path;
using HtmlAgilityPack;
using Key = System.Windows.Input.Key;

namespace Cydario.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// One upload state per account, channel and digest text, so the same digest under another
    /// channel or account is a separate entry. Digest strings compare ordinally and
    /// case-sensitively, so renderings of one digest in different letter case would not match.
    /// </summary>
    private readonly Dictionary<(int Account, int Channel, string Digest), AttachmentUploadState> _attachmentUploads = [];
}
