/*
 * Recognises and builds invite links whose intent is carried in the query string. Every check
 * reads the query through Fields. HasIntent and HasFriendIntent only test whether a key is
 * present, TryParseFriend applies the strict friend contract, and TryParse accepts a server
 * invite. Create writes the single-key query that these parsers read back.
 */
using System.Linq;

namespace Cydario.Core;

public static class InviteLink
{
    /// <summary>
    /// Order and duplicate keys are kept. '+' becomes a space before percent decoding, and a pair
    /// without '=' gets an empty value, so "?invite=a+b" yields ("invite", "a b").
    /// </summary>
    private static (string Name, string Value)[] Fields(Uri uri) =>
        uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('=', 2)).Select(p => (Uri.UnescapeDataString(p[0].Replace('+', ' ')), p.Length == 2 ? Uri.UnescapeDataString(p[1].Replace('+', ' ')) : "")).ToArray();
    public static bool HasIntent(Uri uri) => uri.IsAbsoluteUri && Fields(uri).Any(p => p.Name == "invite");
    public static bool HasFriendIntent(Uri uri) => uri.IsAbsoluteUri && Fields(uri).Any(p => p.Name == "friendInvite");
    /// <summary>原生客户端扫码触发系统打开时使用的大小写敏感契约。</summary>
    public static bool TryParseFriend(Uri uri, out string code)
    {
        code = "";
        // Only a bare https root link passes, with no user info and no fragment; after that it
        // needs exactly one friendInvite field.
        if (!uri.IsAbsoluteUri || uri.Scheme != "https" || uri.UserInfo.Length > 0 || uri.AbsolutePath != "/" || uri.Fragment.Length > 0) return false;
        var fields = Fields(uri);
        if (fields.Length != 1 || fields[0].Name != "friendInvite") return false;
        var value = fields[0].Value;
        // The code must be 4 to 64 characters, each an ASCII letter, digit, '-' or '_'.
        if (value.Length is < 4 or > 64 || !value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')) return false;
        code = value;
        return true;
    }
    public static bool TryParse(Uri uri, out string code)
    {
        code = "";
        if (!uri.IsAbsoluteUri || uri.Scheme is not ("https" or "http") || uri.UserInfo.Length > 0) return false;
        var fields = Fields(uri);
        // Any other intent key causes a rejection, so a link carrying both invite and voice
        // returns false.
        if (fields.Any(p => p.Name is "voice" or "friendInvite" or "event" or "channel" or "message")) return false;
        var invite = fields.Where(p => p.Name == "invite").ToArray();
        if (invite.Length != 1 || string.IsNullOrWhiteSpace(invite[0].Value)) return false;
        code = invite[0].Value;
        return true;
    }
    public static string Create(string server, string code, bool friend = false)
    {
        if (string.IsNullOrWhiteSpace(code)) throw new ArgumentException(Localization.T("未能生成邀请链接。"));
        var builder = PublicLinkOrigin.Create(server);
        builder.Query = (friend ? "friendInvite=" : "invite=") + Uri.EscapeDataString(code);
        return builder.Uri.AbsoluteUri;
    }
}
