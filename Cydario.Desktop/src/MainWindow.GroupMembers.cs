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
    /// <summary>
    /// The members modal of a group DM. Every change goes through a GroupEditing built from the
    /// group state this modal shows, so each mutation sends that revision back and the modal is
    /// rebuilt after it.
    /// </summary>
    private async Task ShowGroupMembersAsync(int channelId)
    {
        if (_server is not { } connection) return;
        JsonNode? state = await connection.QueryAsync("dms.groupState", new { channelId });
        // A reply that arrives after a reconnect is dropped, and a null state means there is
        // nothing to show.
        if (!ReferenceEquals(_server, connection) || state is null) return;
        var panel = OpenModal(Localization.T("群组成员"), 540);
        bool owner = Json.Int(state["ownerId"]) == _ownId;
        int[] members = Json.Arr(state["memberIds"]).Select(item => Json.Int(item)).ToArray();
        TextBox name = UiKit.Input(panel, Localization.T("群组名称"), Json.Str(state["name"]), 100);
        // Only the owner can edit the name; others see it read-only and get no save button.
        name.IsReadOnly = !owner;
        var editor = new GroupEditing
        {
            connection = connection, owner = this, channelId = channelId, revision = Json.Int(state["revision"]),
            name = name, memberIds = members
        };
        if (owner) UiKit.Button(panel, Localization.T("保存群组名称"), editor.RenameAsync, true);
        foreach (int id in members)
        {
            var row = new StackPanel(); panel.Children.Add(UiKit.Card(row));
            var member = new GroupMemberEditing { id = id, editor = editor };
            UiKit.Button(row, UserName(id) + (id == Json.Int(state["ownerId"]) ? " · " + Localization.T("群主") : ""), member.ShowProfileAsync, false);
            // The owner gets transfer and remove actions for every member except themselves.
            if (owner && id != _ownId)
            {
                UiKit.Button(row, Localization.T("转交群主"), member.TransferAsync);
                UiKit.Button(row, Localization.T("移除成员"), member.RemoveAsync);
            }
        }
        // A group of ten is full, so the invite list is only offered below that size.
        if (members.Length < 10)
        {
            // Candidates are friends not already in the group.
            var candidates = _relationships.Where(editor.IsAddableFriend).Select(editor.ToPerson).ToArray();
            var list = new ListBox { MaxHeight = 150, DisplayMemberPath = nameof(SocialPerson.Name), ItemsSource = candidates };
            panel.Children.Add(list);
            UiKit.Button(panel, Localization.T("邀请好友"), new GroupMemberAdding { list = list, editor = editor }.AddSelectedAsync);
        }
        UiKit.Button(panel, Localization.T("离开群组"), editor.ConfirmLeave);
        // A social refresh that finds the group gone, or this account no longer in it, closes this
        // modal (if still open), so no action goes out for a group the account has left.
        long modal = _modalOpenVersion;
        _invalidateGroupManagement = () =>
        {
            if (_modalOpenVersion == modal && _modalHost is not null && !GroupEntryTarget(channelId)) CloseModal();
        };
    }
}
