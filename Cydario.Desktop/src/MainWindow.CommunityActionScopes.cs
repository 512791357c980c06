/*
 * Small helper classes back the main window's community, reaction, profile, channel-pick and
 * thread dialogs, each holding a reference to the owning MainWindow plus the controls or ids one
 * action needs. Most actions send a named mutation through the owner's server connection, then
 * refresh the owner's data and close or update the dialog. Community creation and joining share
 * one pattern: store the new community id on the owner, refresh the structure, and only then
 * select the matching list item, since that item exists only after the refresh. Thread controls
 * are rebuilt from a JSON state object whose flags decide which buttons appear.
 */
using Cydario.Core;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using WinInput = System.Windows.Input;
using SysDrawing = System.Drawing;
using WinForms = System.Windows.Forms;
#nullable enable
namespace Cydario.Desktop;

public partial class MainWindow : Window
{
    private sealed partial class RoleAssignAction
    {
        /// <summary>
        /// Sends the assign flag with the selected member's id, so one method serves both granting
        /// and revoking a role; refreshing afterwards makes the role lists show the change before
        /// the notice appears.
        /// </summary>
        internal async Task AssignRoleAsync()
        {
            // With no member selected, or a selection that is not a Choice, nothing is sent.
            if (((Selector) this.scope.member).SelectedItem is not Choice choice)
                return;
            await this.scope.owner._server.MutateAsync("communities.roles.assign", (object) new { this.scope.communityId, this.scope.roleId, userId = choice.Id, this.assign });
            await this.scope.owner.RefreshStructureAsync();
            this.scope.owner.Notice(Localization.T("成员身份组已更新。"));
        }
    }
    private sealed class ActionListScope
    {
        public System.Windows.Controls.StackPanel panel;
        public MainWindow owner;

        /// <summary>
        /// Builds one full-width row button: a 24-pixel icon docked beside the label text, with the
        /// label also set as the automation name because the button's content is a panel rather
        /// than plain text.
        /// </summary>
        internal void AddAction(string icon, string label, System.Action action)
        {
        DockPanel content = new DockPanel();
        content.Children.Add((UIElement)new VoiceIcon()
           {
               Kind = icon,
               Width = 24.0,
               Height = 24.0,
               Margin = new Thickness(0.0, 0.0, 16.0, 0.0)
           });
           content.Children.Add((UIElement)UiKit.Text(label, 15.0, "#F2F3F5", true));
           Button control = new Button()
           {
               Content = (object) content,
               HorizontalContentAlignment = HorizontalAlignment.Stretch,
               Padding = new Thickness(16.0),
               Margin = new Thickness(0.0, 8.0, 0.0, 0.0)
           };
           AutomationProperties.SetName((DependencyObject) control, label);
           control.Click += (RoutedEventHandler) ((_, _) => action());
           this.panel.Children.Add((UIElement) control);
        }

        /// <summary>
        /// The modal is closed first so the invite view is not stacked on top of the open action
        /// list.
        /// </summary>
        internal void OpenInvite()
        {
            this.owner.CloseModal();
            this.owner.ShowInvite(true);
        }
    }
    private sealed class CreateCommunityScope
    {
        public MainWindow owner;
        public System.Windows.Controls.TextBox name;
        public System.Windows.Controls.TextBox description;
        public Func<CommunityItem, bool>? matchCommunity;

        /// <summary>
        /// The description is sent as typed while the name is trimmed, and the colour is fixed to
        /// rose.
        /// </summary>
        internal async Task CreateAsync()
        {
            JsonNode? created = await this.owner._server.MutateAsync("communities.create", (object) new { name = this.name.Text.Trim(), description = this.description.Text, color = "rose" });
            // A null response leaves the owner's community id at 0, which then matches no list
            // item, so nothing is selected.
            this.owner._communityId = created != null ? Json.Int(created["id"], 0) : 0;
            await this.owner.RefreshStructureAsync();
            // The predicate is cached on first use; it reads the owner's current id at call time,
            // so it always compares against the id stored just above.
            this.owner.CommunityList.SelectedItem = this.owner._vm.Communities.FirstOrDefault(this.matchCommunity ??= this.IsCurrent);
            this.owner.CloseModal();
            this.owner.RenderHome();
        }

        internal bool IsCurrent(CommunityItem c) => c.Id == this.owner._communityId;
    }
    private sealed class JoinCommunityScope
    {
        public MainWindow owner;
        public System.Windows.Controls.TextBox invite;
        public Func<CommunityItem, bool>? matchCommunity;

        internal async Task JoinAsync()
        {
            JsonNode? joined = await this.owner._server.MutateAsync("communities.join", (object) new { code = MainWindow.ExtractInvite(this.invite.Text) });
            // The join response is read either as a bare number holding the id or as an object
            // with a communityId field; anything else yields 0.
            this.owner._communityId = joined is JsonValue ? Json.Int(joined, 0) : joined != null ? Json.Int(joined["communityId"], 0) : 0;
            await this.owner.RefreshStructureAsync();
            this.owner.CommunityList.SelectedItem = this.owner._vm.Communities.FirstOrDefault(this.matchCommunity ??= this.IsCurrent);
            this.owner.CloseModal();
            this.owner.RenderHome();
        }

        internal bool IsCurrent(CommunityItem c) => c.Id == this.owner._communityId;
    }
    private sealed class ReactionScope
    {
        public int? message;
        public MainWindow owner;
        public EmojiOption option;

        /// <summary>
        /// With a message id the emoji toggles a reaction on that message; without one it is typed
        /// into the composer only when the emoji picker was opened for the current channel, custom
        /// emojis wrapped as :name:.
        /// </summary>
        internal async Task ApplyAsync()
        {
            if (this.message.HasValue)
                await this.owner._server.MutateAsync("messages.toggleReaction", (object) new { id = this.message.Value, emoji = this.option.Value });
            else if (this.owner._channelId == this.owner._emojiChannel)
                this.owner.InsertComposer(this.option.Custom ? ":" + this.option.Value + ":" : this.option.Value);
            // The custom: prefix keeps a custom emoji distinct from a standard emoji with the same
            // text in the recent list.
            string key = this.option.Custom ? "custom:" + this.option.Value : this.option.Value;
            // Remove then insert at index 0 moves an existing entry to the front instead of
            // duplicating it; for example a full list of 24 plus a new key grows to 25 and
            // Take(24) drops the oldest.
            this.owner._settings.RecentEmojis.Remove(key);
            this.owner._settings.RecentEmojis.Insert(0, key);
            this.owner._settings.RecentEmojis = this.owner._settings.RecentEmojis.Take(24).ToList();
            this.owner._settings.Save();
            if (this.owner._emojiPopup != null)
                this.owner._emojiPopup.IsOpen = false;
        }
    }
    private sealed class ProfileLinkScope
    {
        public int id;
        public MainWindow owner;

        /// <summary>
        /// Captures the user id so the click handler opens that user's profile.
        /// </summary>
        internal void OnProfileClick(object a, RoutedEventArgs b) => this.owner.ShowProfile(this.id);
    }
    private sealed class ChannelBoxScope
    {
        public System.Windows.Controls.CheckBox box;
        public string id;
        public MainWindow.ChannelPickScope scope;

        internal void OnChecked(object a, RoutedEventArgs b)
        {
        // Caps the selection at five channels: a sixth check is undone at once and its id is never
        // added.
        if (this.scope.selected.Count >= 5)
        {
          this.box.IsChecked = new bool?(false);
        }
        else
        {
          this.scope.selected.Add(this.id);
        }
        }

        /// <summary>
        /// Unchecking removes the id so a freed slot can be reused.
        /// </summary>
        internal void OnUnchecked(object a, RoutedEventArgs b) => this.scope.selected.Remove(this.id);
    }
    private sealed partial class ThreadStateDrawer
    {
        public StackPanel controls;
        public JsonNode state;
        public ServerConnection connection;
        public int messageId;
        public MainWindow owner;
        public int channelId;
        public int generation;

        /// <summary>
        /// Clears and rebuilds every control from the current state, so calling it again after the
        /// state changes redraws without leaving duplicates.
        /// </summary>
        internal void RenderControls()
        {
        this.controls.Children.Clear();
        // The label is chosen from the following flag at render time, while the lambda rereads the
        // flag when clicked and sends its negation.
        UiKit.Button((Panel) this.controls, Json.Bool(this.state["following"], false) ? Localization.T("取消关注讨论") : Localization.T("关注讨论"), (Func<Task>) (async () =>
        {
          await this.connection.MutateAsync("threads.follow", (object) new{ id = this.messageId, enabled = !Json.Bool(this.state["following"], false) });
          await this.ReloadAsync();
        }));
        if (Json.Bool(this.state["locked"], false))
          UiKit.Label((Panel) this.controls, Localization.T("讨论已锁定"));
        if (Json.Bool(this.state["archived"], false))
          UiKit.Label((Panel) this.controls, Localization.T("讨论已归档，未锁定的讨论可回复恢复。"));
        // Archive, lock and tag controls appear only for users who can manage or edit; the lock
        // button further needs canManage.
        if (Json.Bool(this.state["canManage"], false) || Json.Bool(this.state["canEdit"], false))
        {
          UiKit.Button((Panel) this.controls, Json.Bool(this.state["archived"], false) ? Localization.T("恢复讨论") : Localization.T("归档讨论"), (Func<Task>) (() => this.UpdateAsync(new JsonObject()
          {
            ["archived"] = (JsonNode) !Json.Bool(this.state["archived"], false)
          })));
          if (Json.Bool(this.state["canManage"], false))
            UiKit.Button((Panel) this.controls, Json.Bool(this.state["locked"], false) ? Localization.T("解除锁定") : Localization.T("锁定讨论"), (Func<Task>) (() => this.UpdateAsync(new JsonObject()
            {
              ["locked"] = (JsonNode) !Json.Bool(this.state["locked"], false)
            })));
          // Tag ids already on the thread, used to pre-check the matching toggles.
          System.Collections.Generic.HashSet<string> existing = Json.Arr(this.state["tags"]).Select<JsonNode?, string>((Func<JsonNode?, string>) (t => Json.Str(t, ""))).ToHashSet<string>();
          // Available tags come from the forum channel's definition; if the channel is not in the
          // owner's channel list, the tag list is treated as empty.
          JsonNode? forumChannel = this.owner._allChannels.FirstOrDefault<JsonNode>((Func<JsonNode, bool>) (c => Json.Int(c["id"], 0) == this.channelId));
          JsonArray? forumTags;
          if (forumChannel == null)
            forumTags = (JsonArray?) null;
          else
            forumTags = Json.Arr(forumChannel["forumTags"]);
          List<(string Id, System.Windows.Controls.CheckBox Box)> boxes = new List<(string, System.Windows.Controls.CheckBox)>();
          JsonArray source;
          if (forumTags == null)
          {
            source = new JsonArray();
          }
          else
          {
            source = forumTags;
          }
          foreach (JsonNode? tag in source)
          {
            if (tag != null)
            {
              string tagId = Json.Str(tag["id"], "");
              System.Windows.Controls.CheckBox checkBox = UiKit.Toggle((Panel) this.controls, Json.Str(tag["name"], ""), existing.Contains(tagId));
              // A moderated tag can be changed only by managers; other tags are open to editors
              // too.
              checkBox.IsEnabled = Json.Bool(this.state["canManage"], false) || !Json.Bool(tag["moderated"], false);
              boxes.Add((tagId, checkBox));
            }
          }
          // With no tag toggles there is nothing to save, so no save button is added.
          if (boxes.Count <= 0)
            return;
          // Sends the full set of currently checked tag ids, replacing the thread's tags rather
          // than adding to them.
          UiKit.Button((Panel) this.controls, Localization.T("保存帖子标签"), (Func<Task>) (() => this.UpdateAsync(new JsonObject()
          {
            ["tags"] = (JsonNode) new JsonArray(boxes.Where(b => b.Box.IsChecked.GetValueOrDefault()).Select(b => (JsonNode?) JsonValue.Create(b.Id)).ToArray())
          })));
        }
        }

        /// <summary>
        /// Sends the same follow toggle as the button built in RenderControls, then reloads.
        /// </summary>
        internal async Task ToggleFollowAsync()
        {
        await this.connection.MutateAsync("threads.follow", (object) new
        {
          id = this.messageId,
          enabled = !Json.Bool(this.state["following"], false)
        });
        await this.ReloadAsync();
        }

        /// <summary>
        /// Sends only the negated archived flag taken from the last loaded state.
        /// </summary>
        internal Task ToggleArchivedAsync() => this.UpdateAsync(new JsonObject()
        {
          ["archived"] = (JsonNode) !Json.Bool(this.state["archived"], false)
        });

        /// <summary>
        /// Sends only the negated locked flag, the same way as the archive toggle.
        /// </summary>
        internal Task ToggleLockedAsync() => this.UpdateAsync(new JsonObject()
        {
          ["locked"] = (JsonNode) !Json.Bool(this.state["locked"], false)
        });
    }
}
