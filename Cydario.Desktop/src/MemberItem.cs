/*
 * Member-list records: a member carries display fields and falls back to an online or offline
 * group when no group is set.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using static Cydario.Core.Json;
using static Cydario.Core.Localization;

namespace Cydario.Desktop;

public record MemberItem(int Id, string Name, string StatusText, string StatusColor, bool Online)
{
    public string NameColor { get; init; } = "#DADAE0";
    public MemberDisplayGroup? DisplayGroup { get; init; }
    /// <summary>
    /// The fallback group id is 0 when online and -1 when offline.
    /// </summary>
    public MemberDisplayGroup Group => DisplayGroup ?? new(Online ? 0 : -1, Online ? T("在线") : T("离线"));
    public int GroupPosition { get; init; }
    public JsonNode? Avatar { get; init; }
    public string Roles { get; init; } = "";
    public string Activity { get; init; } = "";
    /// <summary>
    /// Blank parts are dropped, so with no activity only Roles shows, without a separator.
    /// </summary>
    public string SecondaryText => string.Join(" · ", new[] { Activity, Roles }.Where(value => !string.IsNullOrWhiteSpace(value)));
    public string Initial => MainModel.Initial(Name);
    public string Color => MainModel.UserColor(Id);
}

public record StreamItem(int UserId, string Kind, string Label);

public record MemberDisplayGroup(int Id, string Name);
