/*
 * Keeps counters and references for the current account, server, connection, voice session,
 * channel and screen viewer, and compares the values held in authentication and echo objects
 * against them, so that async results arriving after any of these change can be dropped. It also
 * formats timestamps and attachment previews and reads values back from settings controls. It
 * declares small records and classes for choice lists, the screen-sharing room and viewer state,
 * and attachment download keys and transfers.
 */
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

public partial class MainWindow : Window
{
    internal static TextBlock AttachmentResult(string caption, JsonObject item)
    {
        // A missing or blank preview falls back to "", so only the caption is shown.
        string preview = Cydario.Core.Json.Str(item["preview"], "");
        // The 100-unit height cap with character ellipsis keeps a long preview from growing the
        // result list.
        return new TextBlock { Text = string.IsNullOrWhiteSpace(preview) ? caption : caption + "\n" + preview, TextWrapping = System.Windows.TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis, MaxHeight = 100 };
    }
    internal static string FormatTimestamp(long timestamp)
    {
        try
        {
            // The "g" format gives the current culture's short date and short time after
            // conversion to local time.
            return DateTimeOffset.FromUnixTimeMilliseconds(timestamp).ToLocalTime().ToString("g");
        }
        catch (ArgumentOutOfRangeException)
        {
            // FromUnixTimeMilliseconds throws for values outside the DateTimeOffset range, so an
            // extreme timestamp shows localized text here instead of failing.
            return Cydario.Core.Localization.T("时间未知");
        }
    }
    private async Task<JsonNode> CommunityEvents(string route, JsonObject input, bool mutation)
    {
        // The connection is copied before awaiting so that the check after the request compares
        // against the connection that actually sent it.
        ServerConnection? connection = _server;
        if (connection?.Connected != true) throw new InvalidOperationException(Cydario.Core.Localization.T("尚未连接服务器。"));
        // The route is prefixed with "communityEvents." and sent as a mutation or a query
        // depending on the flag.
        JsonNode response = mutation ? await connection.MutateAsync("communityEvents." + route, input) : await connection.QueryAsync("communityEvents." + route, input);
        // If _server was replaced during the await, the reply belongs to an old connection and is
        // turned into a cancellation.
        if (!ReferenceEquals(connection, _server)) throw new OperationCanceledException(Cydario.Core.Localization.T("连接已更新，请重试。"));
        return response;
    }
    /// <summary>
    /// A ComboBox holding an AudioDevice yields the device Id, and any other selected item is
    /// returned unchanged. A CheckBox yields a nullable bool, a Slider yields a double, and unknown
    /// controls yield null.
    /// </summary>
    internal static object? SettingValue(DependencyObject control) => control switch
    {
        WpfTextBox text => text.Text,
        System.Windows.Controls.ComboBox combo => combo.SelectedItem is AudioDevice device ? device.Id : combo.SelectedItem,
        System.Windows.Controls.CheckBox check => check.IsChecked,
        System.Windows.Controls.Slider slider => slider.Value,
        _ => null
    };
    /// <summary>
    /// The channel must still be selected and must still be a forum.
    /// </summary>
    bool CurrentForumChannel(ChannelItem channel) =>
        channel.Id == _channelId && channel.IsForum;
    /// <summary>
    /// ToString returns Name so that list controls display the name while code reads Id.
    /// </summary>
    private record Choice(int Id, string Name) { public override string ToString() => Name; }
    private record AudioColor(string Id, string Name) { public override string ToString() => Name; }
    private sealed record SettingsOrderDrag(int CategoryId, int Id, int[] Order);
    private sealed record AdvancedStream(string Id, int PublisherId, long PublisherUid);
    /// <summary>
    /// Scope and Session build a new payload on each call, reading the voice session's current
    /// ChannelId.
    /// </summary>
    private sealed class AdvancedRoom(ServerConnection connection, VoiceSession voice)
    {
        public ServerConnection Connection { get; } = connection; public VoiceSession Voice { get; } = voice;
        public CancellationTokenSource Stop { get; } = new(); public Dictionary<int, AdvancedStream> Streams { get; } = [];
        public int? Subscription; public int Revision; public int PublisherOperations;
        public object Scope => new { channelId = Voice.ChannelId };
        public object Session(string id) => new { channelId = Voice.ChannelId, sessionId = id };
    }
    private sealed class AdvancedMedia(AdvancedScreenRenderer renderer)
    {
        public AdvancedScreenRenderer Renderer { get; } = renderer;
        public CancellationTokenSource Stop { get; } = new();
        public AdvancedScreenCapture? Capture;
        public AdvancedStream? Stream;
        public bool Published, Ready, Polling, Reconnecting, Connected;
        public int StatsRevision;
        public string Preference = "balanced";
        public bool ChangingPreference;
    }
    private sealed record AdminFormApi(Func<string, object, Task<JsonNode>> Mutate, Func<Task> Refresh);
    /// <summary>
    /// As a record struct it compares field by field, so it can serve as a dictionary key for one
    /// attachment on one connection.
    /// </summary>
    private readonly record struct AttachmentDownloadKey(object? Connection, int UserId, int ChannelId, int MessageId, int FileId, object? Fallback);
    private sealed partial class AttachmentDownloadTransfer(CancellationTokenSource cancellation)
    {
        /// <summary>
        /// Starts true.
        /// </summary>
        public bool Picking { get; set; } = true;
        public bool SourceUnavailable { get; private set; }
        private readonly List<Control> controls = [];
        private readonly string cancelName = Cydario.Core.Localization.T("取消下载");
        private string label = "…"; private string tooltip = Cydario.Core.Localization.T("取消下载");
        public void Cancel() => cancellation.Cancel();
        /// <summary>
        /// The flag is set before Cancel, so callbacks registered on the token, which run during
        /// Cancel, already see SourceUnavailable as true.
        /// </summary>
        public void CancelUnavailable() { SourceUnavailable = true; Cancel(); }
    }
}
