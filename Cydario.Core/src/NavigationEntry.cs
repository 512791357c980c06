using static Cydario.Core.Localization;

namespace Cydario.Core;

public record NavigationEntry(int Id, int CommunityId, string Kind, string Name, string Context, int Unread)
{
    /// <summary>
    /// Any kind not listed shows as a text channel.
    /// </summary>
    public string Symbol => Kind switch { "server" => "✦", "voice" => "◉", "dm" => "@", _ => "#" };
    public string KindLabel => Kind switch { "server" => T("服务器"), "voice" => T("语音频道 · 打开后加入"),
        "dm" => T("私信"), _ => T("文字频道") };
    /// <summary>
    /// For example, 150 unread shows "99+" and 0 shows nothing.
    /// </summary>
    public string Badge => Unread > 99 ? "99+" : Unread > 0 ? Unread.ToString() : "";
}
