/*
 * Swaps the legacy root address for the API root, and maps the API root back for account use. Only
 * a bare https root of the named host matches; any other value is kept.
 */
namespace Cydario.Core;

public static class ServiceEndpoints
{
    public const string Api = "https://api.voice.example";
    public const string Downloads = "https://download.voice.example";
    public const string Legacy = "https://voice.example";

    /// <summary>
    /// Any path, query, fragment, user info or non-default port prevents a match; a trailing slash
    /// does not, since AbsolutePath is "/" either way.
    /// </summary>
    private static bool IsOfficialRoot(string value, string host) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
        uri.Scheme == "https" && uri.IsDefaultPort &&
        uri.Host.Equals(host, StringComparison.OrdinalIgnoreCase) &&
        uri.AbsolutePath == "/" && uri.Query.Length == 0 && uri.Fragment.Length == 0 && uri.UserInfo.Length == 0;

    public static string MigrateServer(string value) =>
        IsOfficialRoot(value, "voice.example") ? Api : value;

    /// <summary>
    /// Values that do not match lose trailing slashes, unlike in MigrateServer.
    /// </summary>
    public static string AccountOrigin(string value) =>
        IsOfficialRoot(value, "api.voice.example") ? Legacy : value.TrimEnd('/');
}
