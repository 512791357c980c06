/*
 * Binds thread and message queries to the current `ServerConnection` and runs the short on-screen
 * notices and the tray balloon alerts. The `Capture*` query helpers freeze the connection when
 * they are created. `OpenExactMessageAsync` freezes connection, session and request number, and
 * passes that check down to `NavigateToMessageAsync` as its guard, so a reconnect, sign-out or
 * newer jump ends the navigation. Notices are timed with `Environment.TickCount64`, and only one
 * is drawn at a time. A tray balloon records the destination when it is shown and opens it only if
 * the same account context still applies when clicked.
 */
using Cydario.Core;
using Microsoft.Win32;
using System.IO.Packaging;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;

namespace Cydario.Desktop;

public partial class MainWindow
{
    private bool HasThreadReader => _server is not null;
    private Task<JsonNode?> QueryThreadAsync(string route, JsonNode input)
        => _server!.QueryAsync(route, input);
    /// <summary>
    /// The returned delegate keeps the connection that was current when it was created. Later
    /// reconnects therefore do not redirect its queries. It throws only when no connection existed
    /// at that moment.
    /// </summary>
    private Func<string, JsonNode?, Task<JsonNode?>> CaptureThreadQuery()
    {
        var connection = _server;
        return (route, input) => connection?.QueryAsync(route, input)
            ?? throw new InvalidOperationException(Localization.T("尚未连接服务器。"));
    }
    private Func<JsonObject, Task<JsonNode?>> CaptureMessagePageQuery()
    {
        var connection = _server;
        return input => connection?.QueryAsync("messages.get", input)
            ?? throw new InvalidOperationException(Localization.T("尚未连接服务器。"));
    }
    private bool HasMessagePageReader => _server is not null;
    private Task<JsonNode?> QueryMessagePageAsync(JsonObject input)
        => _server!.QueryAsync("messages.get", input);
    private void Notice(string message, NoticeKind kind = NoticeKind.Info)
    {
        // Error notices stay for 8000 ms and all others for 5000 ms, measured from the current
        // tick count.
        _notices.Add(message, Environment.TickCount64, kind,
            kind == NoticeKind.Error ? 8000 : 5000);
        RenderNotices();
    }
    /// <summary>
    /// A short warning notice for a failed action; awaitable so handlers can use it in a catch.
    /// </summary>
    private Task Toast(string message)
    {
        Notice(message, NoticeKind.Warning);
        return Task.CompletedTask;
    }
    private void ShowSubscriptionError(ServerConnection connection, string message)
    {
        // Errors from a replaced connection, or errors raised while exiting, are not shown.
        if (!ReferenceEquals(_server, connection) || _exit) return;
        Notice(UserError.Format(new RpcException(message, "")), NoticeKind.Error);
    }
    private void TickNotices() { if (_notices.Expire(Environment.TickCount64)) RenderNotices(); }
    private void RenderNotices()
    {
        NoticeItems.Children.Clear();
        // Shows a single notice. Errors come first, and among notices of the same kind the one
        // with the highest id (the newest) wins. The panel stays visible while any notice is held.
        foreach (var item in _notices.Items.OrderByDescending(item => item.Kind == NoticeKind.Error)
            .ThenByDescending(item => item.Id).Take(1))
        {
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            var color = item.Kind switch { NoticeKind.Success => "#65C99D", NoticeKind.Error => "#F2A6A6", _ => "#B5BAC1" };
            var icon = new TextBlock { Text = item.Kind switch { NoticeKind.Success => "✓", NoticeKind.Error => "!", _ => "i" },
                FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 9, 0), Foreground = UiKit.Brush(color) };
            DockPanel.SetDock(icon, Dock.Left); row.Children.Add(icon);
            var close = new Button { Content = "×", Style = (Style)FindResource("QuietButton"),
                Padding = new Thickness(6, 0, 6, 0), ToolTip = Localization.T("关闭") };
            close.Click += (_, _) => { _notices.Dismiss(item.Id); RenderNotices(); };
            DockPanel.SetDock(close, Dock.Right); row.Children.Add(close);
            // Repeats of a message are merged into one item and shown with a count, for example
            // "(×3)".
            row.Children.Add(new TextBlock { Text = item.Message + (item.Count > 1 ? $" (×{item.Count})" : ""),
                TextWrapping = TextWrapping.Wrap, FontSize = 12 });
            // Screen readers announce errors at once and other notices when idle.
            System.Windows.Automation.AutomationProperties.SetLiveSetting(row,
                item.Kind == NoticeKind.Error ? System.Windows.Automation.AutomationLiveSetting.Assertive
                : System.Windows.Automation.AutomationLiveSetting.Polite);
            NoticeItems.Children.Add(row);
        }
        NoticePanel.Visibility = _notices.Items.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ShowTrayNotification(int duration, string title, string message, Func<Func<bool>, Task> open)
    {
        if (_tray is null) return;
        // Only one balloon destination is held, and a newer balloon replaces the older one's
        // target.
        _trayNotification = new(CaptureSurfaceContext(), _cloudAccountGeneration,
            _settings.Server, open);
        _tray.ShowBalloonTip(duration, title, message, System.Windows.Forms.ToolTipIcon.None);
    }
    /// <summary>
    /// A balloon's destination opens only in the session, cloud account and server it was shown
    /// for.
    /// </summary>
    private bool CloudNotificationCurrent(TrayNotification destination) =>
        destination.Session.SameSession(this) && destination.Account == _cloudAccountGeneration
        && destination.Server == _settings.Server;
    private void ActivateTrayNotification()
    {
        var destination = _trayNotification;
        // The destination is cleared before opening, so one click opens it only once.
        _trayNotification = null;
        // Each click raises `_trayActivation`. An earlier open that is still running stops being
        // current once a later click happens.
        var activation = ++_trayActivation;
        RestoreWindow();
        if (destination is null) return;
        if (CloudNotificationCurrent(destination))
            Safe(() => destination.Open(() => CloudNotificationCurrent(destination) && _trayActivation == activation), false);
    }
    private Task OpenExactMessageAsync(int channelId, int messageId, Func<bool>? beforeNavigation = null,
        bool recoverableLink = false)
    {
        // Raising the counter supersedes any earlier exact-message jump still in progress.
        var request = ++_exactMessageNavigation;
        var connection = _server;
        var session = CaptureSurfaceContext();
        var committing = false;
        // A revoked channel fails with FORBIDDEN only when `beforeNavigation` returns true. A null
        // callback, or one that returns false, lets navigation go on.
        if (MessageChannelRevoked(channelId) && (beforeNavigation?.Invoke() ?? false))
            throw new RpcException("", "FORBIDDEN");
        // Navigation stays valid only while the window is open, the same connection and session
        // remain, and no newer jump has started.
        bool Current() => !_exit && _server is { } current && ReferenceEquals(current, connection)
            && session.SameSession(this) && _exactMessageNavigation == request;
        if (!Current()) return Task.CompletedTask;
        return NavigateBookmarkedMessageAsync(
            messageId,
            async value => await _server!.QueryAsync("messages.getOne", new JsonObject { ["messageId"] = value }),
            (channel, target) => NavigateToMessageAsync(channel, target, Current),
            null,
            Current,
            null);
    }
}
