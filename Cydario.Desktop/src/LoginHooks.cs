/*
 * The steps of MainWindow.LoginAsync that talk to the server or write settings, for a caller that
 * supplies its own. Without hooks LoginAsync previews the invite, logs in and connects through
 * ServerConnection, saves the settings and opens the invite itself.
 */
using System.Text.Json.Nodes;

namespace Cydario.Desktop;

internal sealed class LoginHooks
{
    /// <summary>Previews an invite code on a server before sign-in (server, code).</summary>
    public Func<string, string, Task<JsonNode?>>? PreviewInvite { get; init; }
    /// <summary>Signs in and returns the access token (server, account, password, invite).</summary>
    public required Func<string, string, string, string, Task<string>> Login { get; init; }
    /// <summary>Opens the workspace with the token; ConnectAsync when null.</summary>
    public Func<string, Task>? Connect { get; init; }
    /// <summary>Persists the settings; Settings.Save when null.</summary>
    public Action? Save { get; init; }
    /// <summary>Opens the invite entered at sign-in once connected.</summary>
    public required Func<string, Task> ContinueInvite { get; init; }
}
