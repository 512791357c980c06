/*
 * The remote-control lab profile: a build that finds cydario-control-lab.json beside the program
 * runs as the isolated remote-control test edition. The file names the server, which must be an
 * HTTPS address on this machine or a private network, and the instance slot:
 *   { "server": "https://192.168.1.20:8443", "instanceSlot": 1 }
 * A missing, unreadable or out-of-bounds value throws InvalidDataException when read; there is no
 * fallback to a public server. Updates are off under the profile.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Cydario.Core;

public static class ControlLabProfile
{
    public const string FileName = "cydario-control-lab.json";
    static readonly Lazy<JsonNode?> Document = new(Read);

    static string Path => System.IO.Path.Combine(AppContext.BaseDirectory, FileName);

    public static bool Enabled { get; } = File.Exists(Path);
    public static string DisplayName => Localization.T("Cydario 远程控制隔离测试版");
    public static string Description => Localization.T("此版本仅连接隔离测试服务器，用于验证远程控制。");
    public static string UpdatesDisabledMessage => Localization.T("隔离测试版不检查也不安装更新。");

    /// <summary>
    /// The server root, reduced to scheme, host and port.
    /// </summary>
    public static string Server
    {
        get
        {
            var value = Json.Str(Document.Value?["server"]);
            if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != "https" || uri.UserInfo.Length != 0 || !IsLocalOrPrivate(uri))
                throw new InvalidDataException(FileName + ": server must be an HTTPS address on this machine or a private network.");
            return uri.GetLeftPart(UriPartial.Authority);
        }
    }

    /// <summary>
    /// Tells apart several lab instances on one machine; 0 to 9, 0 when the file names none.
    /// </summary>
    public static int InstanceSlot
    {
        get
        {
            var slot = Json.Int(Document.Value?["instanceSlot"], 0);
            if (Document.Value is null || slot is < 0 or > 9)
                throw new InvalidDataException(FileName + ": instanceSlot must be a number from 0 to 9.");
            return slot;
        }
    }

    static JsonNode? Read()
    {
        try { return JsonNode.Parse(File.ReadAllText(Path)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    /// <summary>
    /// localhost, loopback, and the private ranges: 10/8, 172.16/12, 192.168/16, IPv6 unique local
    /// fc00::/7 and link-local addresses.
    /// </summary>
    static bool IsLocalOrPrivate(Uri uri)
    {
        if (uri.IsLoopback || uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)) return true;
        if (!IPAddress.TryParse(uri.DnsSafeHost, out var address)) return false;
        if (address.AddressFamily == AddressFamily.InterNetworkV6)
            return address.IsIPv6LinkLocal || address.IsIPv6UniqueLocal || address.IsIPv4MappedToIPv6 && IsPrivate(address.MapToIPv4());
        return IsPrivate(address);
    }

    static bool IsPrivate(IPAddress address)
    {
        var b = address.GetAddressBytes();
        return b[0] == 10 || b[0] == 172 && b[1] >= 16 && b[1] <= 31 || b[0] == 192 && b[1] == 168;
    }
}
