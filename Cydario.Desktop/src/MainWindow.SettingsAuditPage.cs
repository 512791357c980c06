/*
 * Renders a settings page of community audit entries fetched from the server one page at a time,
 * and routes a click on a social person to a direct conversation for friends or to their profile
 * otherwise.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using Cydario.Core;
using static Cydario.Core.Localization;

namespace Cydario.Desktop;

public partial class MainWindow
{
    private async Task RenderAuditAsync(JsonNode? cursor = null)
    {
        // The cursor is deep-cloned because a JsonNode can have only one parent, and the previous
        // response still owns it.
        var result = await _server!.QueryAsync("communities.audit", new JsonObject { ["cursor"] = cursor?.DeepClone() });
        SettingsBody.Children.Clear();
        var body = SettingsBody;
        UiKit.Heading(body, T("巡查与管理记录"), T("服务器访问与管理操作的审计记录。"));
        foreach (var row in Json.Arr(result?["entries"]).Where(r => r is not null))
        {
            var action = Json.Str(row!["action"], "");
            // Unknown action codes fall back to the raw code as the label.
            var label = action switch { "inspected_text" => T("查看文字频道"), "inspected_server" => T("巡查服务器"), "joined_as_admin" => T("管理员加入服务器"), "created" => T("创建服务器"), "updated" => T("更新服务器"), "deleted" => T("删除服务器"), _ => action };
            body.Children.Add(UiKit.Card(UiKit.Text(Json.Str(row["actorName"], "") + " · " + label + " · " + Json.Str(row["communityName"], "") + "\n" + DateTimeOffset.FromUnixTimeMilliseconds(Json.Long(row["createdAt"], 0)).LocalDateTime.ToString("yyyy-MM-dd HH:mm"), 13, "#F2F3F5")));
        }
        var next = result?["nextCursor"];
        // Shown only when the server returns a next cursor; clicking clears and re-renders the
        // page from that cursor.
        if (next is not null) UiKit.Button(body, T("更早的记录"), () => RenderAuditAsync(next), false);
    }



    private async void SocialPerson_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not SocialPerson person) return;
        if (person.Friend) await Safe(() => OpenDirectConversationAsync(person.UserId), false);
        else ShowProfile(person.UserId);
    }
}
