/*
 * The account's session checks: renewing a remembered sign-in when the server rejects its access
 * token, the order in which connection failures are handled, and the tests that a cloud or social
 * reply still belongs to the account, connection and server it was requested for.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Cydario.Core;

namespace Cydario.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Disconnect and subscription-error handling of every connection runs through this queue, one
    /// at a time and in arrival order.
    /// </summary>
    private readonly ConnectionOperations _connectionOps = new();

    private sealed class ConnectionOperations
    {
        private readonly object _gate = new();
        private Task _tail = Task.CompletedTask;

        /// <summary>
        /// Starts the operation after every earlier one has finished; a failure is logged and does
        /// not stop the ones queued after it.
        /// </summary>
        internal Task EnqueueAsync(Func<Task> operation)
        {
            lock (_gate)
                return _tail = _tail.ContinueWith(async _ =>
                {
                    try { await operation(); }
                    catch (Exception error) { AppLog.Write("connection", error.Message); }
                }, TaskScheduler.Default).Unwrap();
        }
    }

    /// <summary>
    /// The server access being opened; its invalidator holds what has to be dropped when the
    /// access token it was opened with is replaced.
    /// </summary>
    private sealed class ServerAccessScope
    {
        internal static ServerAccessScope? Current { get; set; }
        internal List<Action> Invalidator { get; } = [];
    }

    /// <summary>
    /// The server's auth guard rejected the access token itself, which a renewed token can fix.
    /// </summary>
    private static bool IsScopeAuthRenewal(RpcException error) => error.InvalidAuthenticationToken;

    /// <summary>
    /// A renewal credential is stored apart from the access token, so the token can be renewed
    /// without the password.
    /// </summary>
    private bool SupportsIndependentRenewal() => _settings.GetRenewalCredential(_settings.GetToken()) is not null;

    /// <summary>
    /// Exchanges the remembered credential of the stored token for a new access token through
    /// /login/renew. The plain login route keeps no credential of its own, so it gets null. A
    /// credential the server no longer accepts forgets the rejected token and also gives null.
    /// </summary>
    private async Task<string?> RenewRememberedSessionAsync(string route, Func<string> token)
    {
        var rejected = token();
        if (route != "rememberedLogin" || _settings.GetRenewalCredential(rejected) is not { } credential) return null;
        try { return await ServerConnection.RenewRememberedCredentialAsync(_settings.Server, credential); }
        catch (RpcException error) when (error.InvalidAuthenticationToken)
        {
            ForgetRejectedToken(rejected);
            return null;
        }
    }

    /// <summary>
    /// Stops the startup bar once the server access needs the user or has finished.
    /// </summary>
    private void StopServerAccessMove() => StartupProgress.IsIndeterminate = false;

    /// <summary>
    /// A fault belongs to the account only while its connection is still the window's and the
    /// cloud account has not changed since the request; a replaced session is shown as such.
    /// </summary>
    private bool HandleAccountFault(Exception error, ServerConnection connection, long generation)
    {
        if (!ReferenceEquals(_server, connection) || _cloudAccountGeneration != generation) return false;
        if (error is SessionReplacedException)
        {
            _ = Safe(() => SessionReplacedAsync(connection, error.Message), false);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Work that needs the server fails at once when no connection is open.
    /// </summary>
    private Task EnsureCurrentSessionAsync() => _server?.Connected == true
        ? Task.CompletedTask
        : Task.FromException(new InvalidOperationException(Localization.T("尚未连接服务器。")));

    /// <summary>
    /// Opens the community selected in the server list, also when it already was the selection.
    /// </summary>
    private void OpenSelectedServer() => Community_Changed(null, null);

    /// <summary>
    /// The reply of a cloud or social request still belongs to the connection, account generation
    /// and configured server it was requested under.
    /// </summary>
    private bool CurrentCloudOperation(ServerConnection connection, long generation, string server)
        => ReferenceEquals(_server, connection) && CloudAccountCurrent(generation, server);

    private bool CloudAccountCurrent(long generation, string server)
        => _cloudAccountGeneration == generation && _settings.Server == server;

    /// <summary>
    /// Takes the mention read states of a bootstrap or sync reply, { channelId: { id: count } },
    /// and the channel's mention count as their sum. A reply without them changes nothing.
    /// </summary>
    private void RestoreMentionReadStates(JsonNode? states)
    {
        if (states is not JsonObject channels) return;
        foreach (var (key, value) in channels)
        {
            if (!int.TryParse(key, out var channel)) continue;
            var counts = new Dictionary<int, int>();
            foreach (var (id, count) in Json.Obj(value))
                if (int.TryParse(id, out var entry)) counts[entry] = Json.Int(count);
            _mentionReadStates[channel] = counts;
            _mentions[channel] = counts.Values.Sum();
        }
    }

    /// <summary>
    /// After the unread counts changed, the inbox's unread tab (when it is the one shown) and the
    /// tray follow them.
    /// </summary>
    private Task RefreshNotificationsAsync()
    {
        RenderInboxUnread();
        RefreshTrayStatus();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Reloads the cloud user data (notification modes and mutes) from the connection; a reply for
    /// a connection that has since been replaced is dropped.
    /// </summary>
    private async Task RefreshNotificationSettingsAsync(ServerConnection connection)
    {
        var data = await connection.QueryAsync("userData.get");
        if (ReferenceEquals(_server, connection) && data is not null) ApplyCloudUserData(data);
    }

    /// <summary>
    /// Marks the channel unread on this device from the chosen message on: it counts at least one
    /// unread and joins the manually unread channels until it is read again. The server keeps no
    /// such mark, so the next sync's list of manually unread channels replaces it.
    /// </summary>
    private void MarkChannelUnread(int channelId, int messageId)
    {
        if (channelId <= 0 || messageId <= 0) return;
        _readState.Restore(_readState.ManualChannels.Append(channelId).ToArray());
        _unread[channelId] = Math.Max(1, _unread.GetValueOrDefault(channelId));
        RefreshNavigationBadges();
        RefreshTrayStatus();
    }

    /// <summary>
    /// A colour typed as six hex digits, with or without a leading #, normalized to "#RRGGBB".
    /// </summary>
    private static class ColorHex
    {
        internal static bool TryParse(string? text, out string hex)
        {
            var digits = (text ?? "").Trim().TrimStart('#');
            var valid = digits.Length == 6 && digits.All(Uri.IsHexDigit);
            hex = valid ? "#" + digits.ToUpperInvariant() : "";
            return valid;
        }
    }
}
