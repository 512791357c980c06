/*
 * Declares immutable records that bundle delegates and values, so the window can pass server
 * management, notification inbox and mute operations, own-status setters and queued presence
 * updates around as single objects.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.IO.Packaging;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Cydario.Core;
using WV2 = Microsoft.Web.WebView2.Core;
using Forms = System.Windows.Forms;

namespace Cydario.Desktop
{
    public partial class MainWindow
    {
    /// <summary>
    /// Positional record whose values are fixed at construction, so a queued request keeps the
    /// token, connection and status it was created with.
    /// </summary>
    private sealed record PresenceRequest(
        int Account,
        string Token,
        ServerConnection Connection,
        long Generation,
        string Server,
        string Status,
        long Intent);
    private sealed partial record ManagementApi(
        Func<string, JsonNode, Task<JsonNode>> Query,
        Func<string, JsonNode, Task<JsonNode>> Mutate,
        Func<Task> Refresh);
    /// <summary>
    /// ReadMany defaults to null, so a bundle may omit batch marking, and callers must check it
    /// before invoking.
    /// </summary>
    private sealed record NotificationInboxApi(
        Func<JsonObject, Task<JsonNode>> Get,
        Func<int, Task<JsonNode>> Read,
        Func<int, Task<JsonNode>> GetOne,
        Func<JsonNode, Func<bool>, Task> Navigate,
        Func<int[], Task<JsonNode>> ReadMany = null);
    private sealed record NotificationMuteApi(
        Func<JsonObject, Task<JsonNode>> Save,
        Func<Task<JsonNode>> Get);
    /// <summary>
    /// An immutable snapshot of filter, search text and page count; a with-expression yields a
    /// changed copy.
    /// </summary>
    private sealed record NotificationInboxView(int Filter, string Search, int Pages);
    /// <summary>
    /// Both delegates default to null, so either setter may be absent and must be checked before
    /// use.
    /// </summary>
    private sealed record OwnStatusApi(
        Func<string, Task<JsonNode>> Presence = null,
        Func<JsonObject, Task<JsonNode>> Custom = null);
    }
}
