/*
 * Hosts a local HTML board inside a WPF grid through WebView2 and bridges the page's JSON web
 * messages to a caller-supplied RPC delegate. InitializeAsync must run first: it checks the
 * bundled folder, creates the browser environment, restricts browser features and navigation to
 * one index page, then navigates. MessageReceived answers "ready" with theme and init data,
 * handles PNG export in board mode, and forwards channel-scoped "read"/"write" calls to the RPC
 * delegate, replying with the message id. In activity mode, seat ids in RPC results drive an
 * avatar cache filled through the optional avatar delegate, and Dispose cancels the shared
 * lifetime token that pending work observes.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using Cydario.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Cydario.Desktop;

public sealed class TacticsBoardView : Grid, IDisposable
{
    /// <summary>
    /// Null selects the tactics board mode; otherwise it holds one of the three activity names
    /// accepted by the constructor, and it also picks the origin and resource folder.
    /// </summary>
    private readonly string? _game;
    private readonly Func<string, JsonNode, CancellationToken, Task<JsonNode>> _rpc;
    private readonly Func<int, CancellationToken, Task<string>>? _avatar;
    private readonly int _channel;
    private readonly string _account;
    private bool _disposed;
    /// <summary>
    /// Number of page requests being processed; MessageReceived drops new messages once four are
    /// pending.
    /// </summary>
    private int _inflight;
    /// <summary>
    /// Serialized last theme message, so SendTheme can skip identical resends; cleared on "ready"
    /// so a reloaded page receives the theme again.
    /// </summary>
    private string? _lastTheme;

    private string Origin => _game is null ? "https://cydario-tactics.local" : "https://cydario-activities.local";
    private string ResourceFolder => _game is null ? "tactics-board" : "channel-activities";

    private readonly WebView2CompositionControl _web = new();
    /// <summary>
    /// Avatar source per user with an expiry: successful fetches stay valid 30 seconds, failed ones
    /// are retried after 10.
    /// </summary>
    private readonly Dictionary<int, (string Source, DateTimeOffset ExpiresAt)> _avatars = new();
    /// <summary>
    /// Users with a fetch running, so at most one fetch per user is started at a time.
    /// </summary>
    private readonly HashSet<int> _avatarPending = new();
    /// <summary>
    /// Seated user ids from the latest RPC result; replaced wholesale, and checked after each fetch
    /// to drop results for users who left.
    /// </summary>
    private HashSet<int> _avatarSeats = new();
    /// <summary>
    /// Cancellation shared by file I/O, RPC and avatar calls, cancelled in Dispose.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();

    public TacticsBoardView(int channel, string account, Func<string, JsonNode, CancellationToken, Task<JsonNode>> rpc, string? game = null,
        Func<int, CancellationToken, Task<string>>? avatar = null)
    {
        // Anything other than null or the three names throws before any field is set.
        if (game is not (null or "xiangqi" or "doudizhu" or "holdem")) throw new ArgumentException("Unknown activity", nameof(game));
        _game = game;
        _avatar = avatar;
        _channel = channel;
        _account = account;
        _rpc = rpc;
        Children.Add(_web);
    }

    public async Task InitializeAsync()
    {
        var folder = Path.Combine(AppContext.BaseDirectory, ResourceFolder);
        if (!File.Exists(Path.Combine(folder, "index.html")))
            throw new IOException(Localization.T(_game is null ? "战术板资源不完整，请重新安装客户端。" : "活动资源不完整，请重新安装客户端。"));

        // One browser user-data folder under local app data, shared by both modes.
        var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cydario", "TacticsWebView");
        CoreWebView2Environment environment;
        try { environment = await CoreWebView2Environment.CreateAsync(null, data); }
        catch (WebView2RuntimeNotFoundException) { throw new InvalidOperationException(Localization.T(_game is null ? "请先安装 Microsoft Edge WebView2 Runtime，再打开战术板。" : "请先安装 Microsoft Edge WebView2 Runtime，再打开频道活动。")); }
        // Dispose can run while the environment or control is being created, so each await is
        // followed by a disposed check before touching the control.
        if (_disposed) return;
        await _web.EnsureCoreWebView2Async(environment);
        if (_disposed) return;

        var core = _web.CoreWebView2;
        var host = new Uri(Origin).Host;
        // Serves the local folder under the origin's host name, so the page loads over https;
        // DenyCors blocks cross-origin requests into it.
        core.SetVirtualHostNameToFolderMapping(host, folder, CoreWebView2HostResourceAccessKind.DenyCors);
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.AreBrowserAcceleratorKeysEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsPasswordAutosaveEnabled = false;
        core.Settings.IsGeneralAutofillEnabled = false;
        core.Settings.AreHostObjectsAllowed = false;
        // Only the index page under the origin may load, and the query string is ignored so
        // "?lang=" works; every frame navigation, popup, permission and download is refused.
        core.NavigationStarting += (_, e) => { if (!Trusted(e.Uri)) e.Cancel = true; };
        core.FrameNavigationStarting += (_, e) => e.Cancel = true;
        core.NewWindowRequested += (_, e) => e.Handled = true;
        core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
        core.DownloadStarting += (_, e) => e.Cancel = true;
        core.WebMessageReceived += MessageReceived;
        core.Navigate($"{Origin}/index.html?lang={Localization.Language}");
    }

    /// <summary>
    /// Matches scheme, host and port against Origin and requires path "/index.html"; used both for
    /// navigation and for message sources.
    /// </summary>
    private bool Trusted(string source) => Uri.TryCreate(source, UriKind.Absolute, out var uri) &&
        uri.GetLeftPart(UriPartial.Authority) == Origin && uri.AbsolutePath == "/index.html";
    private void Send(object message)
    {
        // Does nothing after dispose or before the core exists, so callers need no state checks.
        if (!_disposed) _web.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(message));
    }

    private void SendTheme()
    {
        // Reads a brush resource as #RRGGBB, dropping alpha, and falls back when the key is
        // missing or not a solid brush.
        string Color(string key, string fallback) => Application.Current.TryFindResource(key) is System.Windows.Media.SolidColorBrush brush
            ? $"#{brush.Color.R:X2}{brush.Color.G:X2}{brush.Color.B:X2}" : fallback;
        var panel = Color("PanelBrush", "#1E1B25");
        // Rec. 709 luma above 150 of 255 counts as light. Fallback #1E1B25 gives
        // 30*0.2126+27*0.7152+37*0.0722 ≈ 28.4, so dark.
        var light = System.Windows.Media.ColorConverter.ConvertFromString(panel) is System.Windows.Media.Color panelColor
            && panelColor.R * 0.2126 + panelColor.G * 0.7152 + panelColor.B * 0.0722 > 150;
        var accent = Color("AccentBrush", "#755C99");
        // On dark panels each accent channel becomes 0.6*c+102 to brighten it; fallback #755C99
        // turns into #AC9DC1.
        if (!light && System.Windows.Media.ColorConverter.ConvertFromString(accent) is System.Windows.Media.Color raw)
            accent = $"#{(int)(raw.R * .6 + 102):X2}{(int)(raw.G * .6 + 102):X2}{(int)(raw.B * .6 + 102):X2}";
        object message = new
        {
            type = "theme", light,
            values = new
            {
                panel, surface = Color("SurfaceBrush", "#2D2835"),
                rail = Color("RailBrush", "#16141C"),
                text = Color("TextBrush", "#ECE9F1"),
                muted = Color("MutedBrush", "#B6B0C1"),
                line = Color("LineBrush", "#494151"),
                accent
            }
        };
        var json = JsonSerializer.Serialize(message);
        // Comparing serialized text lets Refresh and every page message call this without
        // resending unchanged themes.
        if (json == _lastTheme) return;
        _lastTheme = json;
        Send(message);
    }

    private async void MessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Messages that are stale, from another source, over 12 million characters, or beyond four
        // pending requests get no reply at all.
        if (_disposed || !Trusted(e.Source) || e.WebMessageAsJson.Length > 12_000_000 || _inflight >= 4) return;
        // Starts at 0 so the error reply can still be sent if parsing fails before the id is read.
        var id = 0;
        _inflight++;
        try
        {
            var message = JsonNode.Parse(e.WebMessageAsJson)!;
            id = message["id"]!.GetValue<int>();
            var method = Json.Str(message["method"]);
            if (method == "ready")
            {
                _lastTheme = null;
                _avatars.Clear();
            }
            // Sent before handling every request; the dedup keeps it to actual changes.
            SendTheme();
            if (method == "ready" && _game is not null)
            {
                Send(new { type = "init", channelId = _channel, account = _account, game = _game });
            }
            else if (method == "ready")
            {
                // Board mode reads the bundled maps.json and sends it parsed with init; init
                // messages carry no id.
                var json = await File.ReadAllTextAsync(
                    Path.Combine(AppContext.BaseDirectory, "tactics-board", "maps.json"), _lifetime.Token);
                var maps = JsonNode.Parse(json)!;
                Send(new { type = "init", channelId = _channel, account = _account, maps });
            }
            else if (method == "export" && _game is null)
            {
                var encoded = Json.Str(message["input"]?["png"]) ?? "";
                // The checked prefix is exactly 22 characters, which are stripped before base64
                // decoding; closing the dialog without saving still replies true.
                if (!encoded.StartsWith("data:image/png;base64,", StringComparison.Ordinal) || encoded.Length > 10_000_000) throw new IOException("Invalid image");
                var save = new SaveFileDialog { Filter = "PNG|*.png", FileName = "Cydario-Tactics.png" };
                if (save.ShowDialog(Window.GetWindow(this)) == true)
                    await File.WriteAllBytesAsync(save.FileName, Convert.FromBase64String(encoded[22..]), _lifetime.Token);
                Send(new { id, result = true });
            }
            else
            {
                if (method is not ("read" or "write")) throw new IOException("Unknown board operation");
                var input = message["input"] as JsonObject ?? throw new IOException("Missing board input");
                // Reads and writes must target this view's channel, and in activity mode its game;
                // these messages also have a tighter 1,000,000-character limit.
                if (Json.Int(input["channelId"]) != _channel || e.WebMessageAsJson.Length > 1_000_000) throw new IOException("Invalid board scope");
                if (_game is not null && Json.Str(input["game"]) != _game) throw new IOException("Invalid activity scope");
                var result = await _rpc(method, input, _lifetime.Token);
                Send(new { id, result });
                // Runs after the reply, using the seats listed in the RPC result.
                RefreshAvatars(result);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception error)
        {
            // Errors that are not RpcException report code "TIMEOUT"; NOT_FOUND gets a localized
            // mode-specific text, and cancellation sends nothing.
            var code = error is RpcException rpc ? rpc.Code : "TIMEOUT";
            var missing = _game is null ? "服务器尚未启用战术板，此功能暂不可用。" : "服务器尚未启用棋牌活动，请等待服务端更新。";
            var textMessage = code == "NOT_FOUND" ? Localization.T(missing) : error.Message;
            Send(new { id, message = textMessage, code = code });
        }
        finally
        {
            _inflight--;
        }
    }

    private void RefreshAvatars(JsonNode? result)
    {
        if (_disposed || _game is null || _avatar is null) return;
        // Null seats and ids of zero or less are skipped, and only the first six ids are kept.
        _avatarSeats = Json.Arr(result?["seats"]).Where(s => s is not null).Select(s => Json.Int(s?["id"])).Where(id => id > 0).Take(6).ToHashSet();
        foreach (var id in _avatars.Keys.Where(id => !_avatarSeats.Contains(id)).ToArray()) _avatars.Remove(id);
        foreach (var userId in _avatarSeats)
        {
            if (_avatarPending.Contains(userId)) continue;
            // Users with a running fetch or an unexpired entry are skipped; the rest are fetched
            // without awaiting.
            if (_avatars.TryGetValue(userId, out var entry) && entry.ExpiresAt > DateTimeOffset.UtcNow) continue;
            _ = RefreshAvatarAsync(userId);
        }
    }

    private async Task RefreshAvatarAsync(int userId)
    {
        _avatarPending.Add(userId);
        try
        {
            var source = await _avatar!(userId, _lifetime.Token);
            if (_disposed || !_avatarSeats.Contains(userId)) return;
            var changed = !_avatars.TryGetValue(userId, out var old) || old.Source != source;
            _avatars[userId] = (source, DateTimeOffset.UtcNow.AddSeconds(30));
            // The page is told only when the source changed, while the expiry is renewed either
            // way.
            if (changed) Send(new { type = "avatar", userId, src = source });
        }
        catch (OperationCanceledException) { }
        catch
        {
            if (!_disposed && _avatarSeats.Contains(userId))
                _avatars[userId] = (_avatars.GetValueOrDefault(userId).Source, DateTimeOffset.UtcNow.AddSeconds(10));
        }
        finally
        {
            _avatarPending.Remove(userId);
        }
    }

    public void Refresh()
    {
        SendTheme();
        Send(new { type = "refresh" });
    }
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // _disposed is set first so Send stops, then cancellation ends pending awaits with
        // OperationCanceledException, which the handlers swallow.
        _lifetime.Cancel();
        _web.Dispose();
        Children.Clear();
        _lifetime.Dispose();
    }
}
