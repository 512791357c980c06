using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Input;
using Cydario.Core;
using Cydario.Core.Media;
using Cydario.RemoteControl;
using Cydario.RemoteControl.Integration;
using WpfButton = System.Windows.Controls.Button;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfMouseWheelEventArgs = System.Windows.Input.MouseWheelEventArgs;
using WinMouse = System.Windows.Input.Mouse;
using WinPoint = System.Windows.Point;

namespace Cydario.Desktop;

public partial class MainWindow : Window
{
    private async Task ShowGroupMembersAsync(int channelId)
    {
        if (_server is not { } connection) return;
        JsonNode? state = await connection.QueryAsync("dms.groupState", new { channelId });
        // A reply that arrives after a reconnect is dropped, and a null state means there is
        // nothing to show.
        if (!ReferenceEquals(_server, connection) || state is null) return;
        var panel = OpenModal(Localization.T("群组成员"), 540);
        // Every mutation sends this revision back, so the request is tied to the group state this
        // dialog was built from.
        int revision = Json.Int(state["revision"]);
        bool owner = Json.Int(state["ownerId"]) == _ownId;
        int[] members = Json.Arr(state["memberIds"]).Select(item => Json.Int(item)).ToArray();
        TextBox name = UiKit.Input(panel, Localization.T("群组名称"), Json.Str(state["name"]), 100);
        // Only the owner can edit the name; others see it read-only and get no save button.
        name.IsReadOnly = !owner;
        if (owner) UiKit.Button(panel, Localization.T("保存群组名称"), async () =>
        {
            await connection.QueryAsync("dms.renameGroup", new { channelId, revision, name = name.Text.Trim() });
            // The dialog is closed and rebuilt so the new revision and name are shown.
            _dialog?.Close(); await RefreshAsync(); await ShowGroupMembersAsync(channelId);
        }, true);
        foreach (int id in members)
        {
            var row = new StackPanel(); panel.Children.Add(UiKit.Card(row));
            UiKit.Button(row, UserName(id) + (id == Json.Int(state["ownerId"]) ? " · " + Localization.T("群主") : ""), () => Task.CompletedTask, false);
            // The owner gets transfer and remove actions for every member except themselves.
            if (owner && id != _ownId)
            {
                UiKit.Button(row, Localization.T("转交群主"), async () =>
                {
                    await connection.QueryAsync("dms.transferGroupOwner", new { channelId, revision, toUserId = id }); _dialog?.Close(); await RefreshAsync();
                });
                UiKit.Button(row, Localization.T("移除成员"), async () =>
                {
                    await connection.QueryAsync("dms.removeGroupMember", new { channelId, revision, userId = id }); _dialog?.Close(); await RefreshAsync();
                });
            }
        }
        // A group of ten is full, so the invite list is only offered below that size.
        if (members.Length < 10)
        {
            // Candidates are friends not already in the group.
            var candidates = _relationships.Where(pair => pair.Value == "friend" && !members.Contains(pair.Key)).Select(pair => new SocialPerson(pair.Key, RelationshipText(pair.Value))).ToArray();
            var list = new ListBox { MaxHeight = 150, DisplayMemberPath = nameof(SocialPerson.Name), ItemsSource = candidates };
            panel.Children.Add(list);
            UiKit.Button(panel, Localization.T("邀请好友"), async () =>
            {
                if (list.SelectedItem is not SocialPerson selected) return;
                await connection.QueryAsync("dms.addGroupMember", new { channelId, revision, userId = selected.Id });
                _dialog?.Close(); await RefreshAsync(); await ShowGroupMembersAsync(channelId);
            });
        }
        UiKit.Button(panel, Localization.T("离开群组"), async () =>
        {
            // Navigation away from the channel happens before the refresh, so the view is not left
            // on a group the user just left.
            await connection.QueryAsync("dms.leaveGroup", new { channelId, revision }); await NavigateHomeAsync(); _dialog?.Close(); await RefreshAsync();
        });
    }
}
