using Cydario.Core;
using System.Text.Json.Nodes;

namespace Cydario.Desktop;

/// <summary>Friends/requests page person row.</summary>
public sealed record SocialPerson(int UserId, int ChannelId, string Name, string Relation, string Status, bool Online, JsonNode Avatar, int Unread = 0,
    bool ManualUnread = false)
{
    public string Initial => MainModel.Initial(Name);
    public string Color => MainModel.UserColor(UserId);
    public string StatusColor => Online ? "#23A55A" : "#80848E";
    public bool Incoming => Relation == "incoming";
    public bool Pending => Relation is "incoming" or "outgoing";
    public bool Friend => Relation == "friend";
    public bool Blocked => Relation == "blocked";
    public bool HasUnread => Unread > 0;
    public string UnreadLabel => Unread > 99 ? "99+" : Unread.ToString();
    public string ProfileHint => Friend ? Localization.T("发送消息") : Localization.T("个人资料");
    public string CancelHint => Incoming ? Localization.T("忽略申请") : Localization.T("取消申请");
}
