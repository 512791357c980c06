/*
 * Rewrites server addresses between the legacy root host and the API host. A stored legacy root is
 * upgraded to the API address, and the API root maps back to the legacy origin for account use.
 * Every other address passes through.
 */
namespace Cydario.Core;

public static class ServiceEndpoints
{
    public const string Api = "https://api.voicechat.example";
    public const string Downloads = "https://download.voicechat.example";
    public const string Legacy = "https://voicechat.example";

    /// <summary>
    /// Only an exact https root matches: default port, host equal ignoring case, path "/", and no
    /// query, fragment or user info; any extra path segment or explicit non-default port fails.
    /// </summary>
    static bool IsOfficialRoot(string value, string host) => Uri.TryCreate(value, UriKind.Absolute, out var url) && url.Scheme == "https"
        && url.IsDefaultPort && url.Host.Equals(host, StringComparison.OrdinalIgnoreCase)
        && url.AbsolutePath == "/" && url.Query.Length == 0 && url.Fragment.Length == 0 && url.UserInfo.Length == 0;

    public static string MigrateServer(string value) => IsOfficialRoot(value, "voicechat.example") ? Api : value;
    /// <summary>
    /// Non-matching addresses lose trailing slashes here, while MigrateServer returns them
    /// unchanged.
    /// </summary>
    public static string AccountOrigin(string value) => IsOfficialRoot(value, "api.voicechat.example") ? Legacy : value.TrimEnd('/');
}
