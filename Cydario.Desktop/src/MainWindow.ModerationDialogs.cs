/*
 * Runs community moderation actions from dialogs: ownership transfer, rules editing and
 * acceptance, member timeouts, and channel deletion, reordering and permission opening. The nested
 * classes hold the controls and values a dialog captured, and their methods act as its button
 * handlers and filter predicates. Each change goes to the server through MutateAsync or the
 * AdminFormApi and then refreshes the affected view. Checks are repeated after each await so that
 * a closed modal or a changed session does not receive stale updates.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Security;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using HtmlAgilityPack;
using Cydario.Core;
using XamlAnimatedGif;

namespace Cydario.Desktop
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Holds the controls and the loaded policy that the community policy dialog's handlers
        /// share.
        /// </summary>
        private sealed class CommunityPolicyForm
        {
            public ServerConnection connection;
            public int communityId;
            public TextBox rules;
            public JsonNode policy;
            public MainWindow owner;
            public ComboBox member;
            public ComboBox duration;

            internal async Task SaveRulesAsync()
            {
                // The revision comes from the loaded policy and falls back to 0. The dialog is
                // then reopened so that it reads the new revision.
                await connection.MutateAsync("communities.updateRules", new { communityId, rules = rules.Text, expectedRevision = Json.Int(policy["rulesRevision"], 0) }, default);
                await owner.ShowCommunityPolicyAsync();
            }

            internal async Task AcceptRulesAsync()
            {
                // Accepts the revision that was displayed. The structure is refreshed before the
                // policy dialog is reopened.
                await connection.MutateAsync("communities.acceptRules", new { communityId, revision = Json.Int(policy["rulesRevision"], 0) }, default);
                await owner.RefreshStructureAsync();
                await owner.ShowCommunityPolicyAsync();
            }

            /// <summary>
            /// Keeps the own account out of the list of members who can be timed out.
            /// </summary>
            internal bool IsOtherMember(MemberItem m)
            {
                return m.Id != owner._ownId;
            }

            internal async Task ApplyTimeoutAsync()
            {
                Choice choice = member.SelectedItem as Choice;
                if (choice == null)
                {
                    return;
                }

                Choice choice2 = duration.SelectedItem as Choice;
                if (choice2 == null)
                {
                    return;
                }

                // A duration Id is a number of minutes. For example, Id 60 gives the current UTC
                // time plus 3,600,000 ms, and Id 0 sends a null until.
                long? value;
                if (choice2.Id != 0)
                {
                    value = DateTimeOffset.UtcNow.AddMinutes(choice2.Id).ToUnixTimeMilliseconds();
                }
                else
                {
                    value = null;
                }

                // Unlike the rules actions, this refreshes no view and only shows a notice.
                await connection.MutateAsync("communities.timeout", new { communityId, userId = choice.Id, until = value }, default);
                owner.Notice(Cydario.Core.Localization.T("成员发言限制已更新。"));
            }
        }

        private sealed class EntryIdMatch
        {
            /// <summary>
            /// Both predicate classes keep the captured entry in a field so that their method can
            /// serve as a search delegate.
            /// </summary>
            public KeyValuePair<string, JsonNode?> entry;

            internal bool Matches(JsonNode? c)
            {
                // The numeric id is turned into a string to compare with the dictionary key. A
                // node without an id becomes "0" and matches only a key of "0".
                return Json.Int(c!["id"], 0).ToString() == this.entry.Key;
            }
        }

        private sealed class PermissionKeyMatch
        {
            public KeyValuePair<string, JsonNode?> permission;

            internal bool Matches((string Value, string InheritedFrom) item)
            {
                // Only the permission value is compared, and InheritedFrom is ignored.
                return item.Value == this.permission.Key;
            }
        }

        private sealed partial class ChannelSettingsDrawer
        {
            public ChannelItem channel;
            public JsonArray forumTags;
            public bool suppliedApi;
            public MainWindow owner;
            public SurfaceContext context;
            public bool reopenRequired;
            public TextBlock status;
            public StackPanel panel;
            public bool detailsSaved;
            public TextBox slow;
            public TextBox name;
            public TextBox topic;
            public CheckBox privacy;
            public CheckBox requireTag;
            public int destinationId;
            public ComboBox category;
            public AdminFormApi api;
            public Button saveButton;
            public bool moveFinished;
            public bool refreshBeforeMove;

            internal bool IsCurrentCategory(Choice c)
            {
                return c.Id == channel.CategoryId;
            }

            internal bool IsChannelNode(JsonNode item)
            {
                return Json.Int(item["id"], 0) == channel.Id;
            }

            /// <summary>
            /// Returns true when the caller supplied an api, when the owner can manage the
            /// community, or when the MANAGE_CHANNELS permission is held.
            /// </summary>
            internal bool CanManageChannels()
            {
                return suppliedApi || owner.ManageCommunity || owner.Can("MANAGE_CHANNELS");
            }

            internal bool IsChannelInCommunity(JsonNode c)
            {
                // Both the channel id and the community id must match. A missing field reads as 0.
                return Json.Int(c["id"], 0) == channel.Id && Json.Int(c["communityId"], 0) == context.CommunityId;
            }

            internal bool IsDestination(Choice c)
            {
                return c.Id == destinationId;
            }

            internal bool IsOtherChannel(int id)
            {
                return id != channel.Id;
            }

            internal Task OpenPermissionsAsync()
            {
                return owner.ShowChannelPermissionsAsync(channel, null, null);
            }

            /// <summary>
            /// An offset of -1 moves the channel up, and MoveDownAsync passes +1.
            /// </summary>
            internal Task MoveUpAsync()
            {
                return owner.ReorderChannelAsync(channel, -1);
            }

            internal Task MoveDownAsync()
            {
                return owner.ReorderChannelAsync(channel, 1);
            }

            internal Task ConfirmDeleteAsync()
            {
                // DeleteChannelAsync is passed to ConfirmAction as the action to run. This method
                // deletes nothing itself and returns at once.
                owner.ConfirmAction(Cydario.Core.Localization.T("删除频道"), "「" + channel.Name + Cydario.Core.Localization.T("」中的消息及关联的私密讨论也会被删除，此操作无法撤销。"), DeleteChannelAsync, false, false, false);
                return Task.CompletedTask;
            }

            internal async Task DeleteChannelAsync()
            {
                // The session is checked before and after the delete, so a session switch during
                // the await skips the refresh and the drawer close.
                if (!context.SameSession(owner))
                {
                    return;
                }

                await api.Mutate("channels.delete", new { channelId = channel.Id });
                if (!context.SameSession(owner))
                {
                    return;
                }

                await api.Refresh();
                // The drawer is closed only if it still shows this channel's context.
                if (context.DrawerCurrent(owner))
                {
                    owner.CloseDrawer();
                }
            }
        }
    }
}
