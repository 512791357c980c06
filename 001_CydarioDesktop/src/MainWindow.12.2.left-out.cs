// Left out of the build (see the README): copies of MainWindow members from MainWindow.12.2.cs
// that another file builds. Kept here unchanged so that no line of the first commit is lost.
using System.Buffers;
using System.Diagnostics.Metrics;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using WF = System.Windows.Forms;
using System.Windows.Media.Effects;
using System.Windows.Shell;
using HtmlAgilityPack;
using Microsoft.Win32;
using Cydario.Control;
using Cydario.Control.Windows;
using Cydario.Core;
using Cydario.Core.Update;
using Cydario.Core.Threading;
using Localization = Cydario.Core.Localization;

namespace Cydario.Desktop;

public partial class MainWindow
{

    private async void Reaction_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not ReactionItem r) return;
        await Safe(async () => await _server!.MutateAsync("messages.toggleReaction", new { messageId = r.MessageId, emoji = r.Emoji })!);
    }
}
