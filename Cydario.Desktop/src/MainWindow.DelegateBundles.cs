/*
 * Private nested record types of MainWindow that bundle delegates or captured values passed
 * between the window's helpers. The delegate bundles give each helper only the operations it
 * needs, without a reference to the whole window. The other records carry fixed values, such as a
 * pending direct-conversation close or a chosen screen share. Being records, they all compare by
 * value.
 */
using Cydario.Core;
using Cydario.Core.Media;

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
    private sealed record GroupApi(
        Func<int, Task<JsonNode>> State,
        Func<string, object?, Task<JsonNode>> Mutate,
        Func<Func<bool>?, Task> Refresh,
        Func<int, Func<bool>?, Task> Open,
        Func<Task> Friends);
    private sealed record InboxUnreadApi(Func<NavigationEntry, Func<bool>?, Action?, Task> Navigate);
    private record LanguageOption(string Id, string Name)
    {
        /// <summary>
        /// WPF item controls with no template display ToString, so a list shows Name instead of the
        /// record's generated text.
        /// </summary>
        public override string ToString() => Name;
    }
    /// <summary>
    /// PreviewInvite defaults to null, so callers can leave it out, and code using it must check
    /// for null first.
    /// </summary>
    private sealed record LoginFormApi(
        Func<string, string, string, string, Task<string>> Login,
        Func<string, Task> Connect,
        Func<string, Task> ContinueInvite,
        Action Save,
        Func<string, string, Task<JsonNode>>? PreviewInvite = null);
    private sealed record RemoteViewSelection(VoiceSession Voice, int Presenter, string ProducerId);
    private sealed record SharedControlRegion(CaptureSource Source, int X, int Y, int Width, int Height);
    private sealed partial record MemberVoiceApi(
        Func<Task<JsonNode>> Sync,
        Func<ChannelItem, Func<bool>?, Task> Join);
}
