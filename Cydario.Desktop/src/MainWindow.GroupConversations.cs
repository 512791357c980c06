/*
 * Handles group direct messages: matching group rows, creating a group, and editing one by
 * renaming it, adding or removing members, transferring ownership or leaving. The creation and
 * editing helpers keep the ServerConnection they started on and, after awaiting a request, compare
 * it with owner._server, so results that arrive after a server switch change nothing on screen.
 * Every edit goes through GroupEditing.RunAsync, which sends a "dms."-prefixed mutation carrying
 * the stored revision, refreshes social data, and then either closes the modal after leaving or
 * updates the title and shows the member list again.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Controls;
using Cydario.Core;

namespace Cydario.Desktop;

public partial class MainWindow
{
    private sealed class GroupRowMatch
    {
        public int channelId;

        /// <summary>
        /// Both the channel id and the "group" kind must match; a null row never matches.
        /// </summary>
        internal bool Matches(JsonNode? row)
            => row != null && Json.Int(row["channelId"], 0) == channelId && Json.Str(row["kind"], "") == "group";
    }

    private sealed class GroupCreation
    {
        public MainWindow owner = null!;
        public ListBox list = null!;
        public TextBox name = null!;
        public ServerConnection connection = null!;

        /// <summary>
        /// The pair's Value is ignored, and each person is built as a "friend".
        /// </summary>
        internal SocialPerson ToPerson(KeyValuePair<int, string> pair) => owner.SocialUser(pair.Key, "friend", 0, 0);

        internal async Task CreateAsync()
        {
            var userIds = list.SelectedItems.Cast<SocialPerson>().Select(person => person.UserId).ToArray();
            // Nothing is sent unless 2 to 9 friends are selected and the name is not blank.
            // Selecting 1 or 10 friends, or leaving the name empty, only shows the notice.
            if (userIds.Length < 2 || userIds.Length > 9 || string.IsNullOrWhiteSpace(name.Text))
            {
                owner.Notice(Localization.T("请填写群组名称并选择 2 至 9 位好友。"));
                return;
            }
            var result = await connection.MutateAsync("dms.createGroup", new { userIds, name = name.Text.Trim() });
            // Stops if the user switched servers while the request was running, leaving the other
            // server's modal alone.
            if (owner._server != connection) return;
            owner.CloseModal();
            // Passes the new group's channel id when the server returns a result, and null
            // otherwise.
            await owner.LoadDirectMessagesAsync(result == null ? null : Json.Int(result["channelId"], 0));
        }
    }

    private sealed class GroupEditing
    {
        public ServerConnection connection = null!;
        public MainWindow owner = null!;
        public int channelId;
        public int revision;
        public TextBox name = null!;
        public int[] memberIds = null!;

        /// <summary>
        /// Central path for every group edit; leave picks between closing the modal and redrawing
        /// the member list.
        /// </summary>
        internal async Task RunAsync(string route, object input, bool leave = false)
        {
            await connection.MutateAsync("dms." + route, input);
            if (connection != owner._server) return;
            await owner.RefreshSocialAsync();
            // Checked again because the user can switch servers during the refresh as well as
            // during the mutation.
            if (connection != owner._server) return;
            if (leave)
            {
                owner.CloseModal();
                // Moves to the friends view only if the group being left is the one on screen.
                if (owner._channelId == channelId)
                    await owner.ShowFriendsAsync();
            }
            else
            {
                // Updates the header name only when this group is open, then shows the member list
                // again so the edit is visible.
                if (owner._channelId == channelId)
                    owner._vm.ChannelName = owner.ConversationName(owner.GroupConversation(channelId));
                await owner.ShowGroupMembersAsync(channelId);
            }
        }

        internal Task RenameAsync() => RunAsync("renameGroup", new { channelId, revision, name = name.Text.Trim() });

        /// <summary>
        /// Offers only friends who are not already in the group.
        /// </summary>
        internal bool IsAddableFriend(KeyValuePair<int, string> pair)
            => pair.Value == "friend" && !memberIds.Contains(pair.Key);

        internal SocialPerson ToPerson(KeyValuePair<int, string> pair) => owner.SocialUser(pair.Key, "friend", 0, 0);

        internal Task ConfirmLeave()
        {
            owner.ConfirmAction(Localization.T("离开群组"), Localization.T("离开后将无法访问群组消息，当前群主离开会自动转交。"), LeaveAsync);
            return Task.CompletedTask;
        }

        internal Task LeaveAsync() => RunAsync("leaveGroup", new { channelId, revision }, true);
    }

    private sealed class GroupMemberEditing
    {
        public int id;
        public GroupEditing editor = null!;

        internal Task ShowProfileAsync()
        {
            editor.owner.ShowProfile(id);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Transfer and remove reuse the editor's channel id and revision, naming this member as
        /// the target.
        /// </summary>
        internal Task TransferAsync() => editor.RunAsync("transferGroup", new { editor.channelId, editor.revision, userId = id });

        internal Task RemoveAsync() => editor.RunAsync("removeGroupMember", new { editor.channelId, editor.revision, userId = id });
    }

    private sealed class GroupMemberAdding
    {
        public ListBox list = null!;
        public GroupEditing editor = null!;

        internal async Task AddSelectedAsync()
        {
            // Adds only the single selected person; with nothing selected, no request is sent.
            if (list.SelectedItem is SocialPerson person)
                await editor.RunAsync("addGroupMembers", new { editor.channelId, editor.revision, userIds = new[] { person.UserId } });
        }
    }
}
