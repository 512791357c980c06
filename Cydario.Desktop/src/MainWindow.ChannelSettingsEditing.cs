/*
 * Holds the state of the channel settings drawer and its forum tag editor. SaveAsync checks the
 * slow-mode text, sends one channels.update built from the form controls, and, when a different
 * category is picked, sends a channels.reorder that puts this channel last in that category. It
 * then refreshes the structure and closes the drawer. ForumTagEditing rebuilds one card per entry
 * of the shared forumTags array and edits those entries in place, so tag changes reach the server
 * only through the next SaveAsync.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Cydario.Core;

namespace Cydario.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Every field except requireTag is declared with null!, so each must be assigned before any
    /// member here runs.
    /// </summary>
    private sealed class ChannelSettingsEditing
    {
        public ChannelItem channel = null!;
        /// <summary>
        /// This is the live array the tag cards edit in place; SaveAsync sends a copy of it.
        /// </summary>
        public JsonArray forumTags = null!;
        public TextBox slow = null!;
        public TextBox name = null!;
        public TextBox topic = null!;
        public CheckBox privacy = null!;
        /// <summary>
        /// Nullable because a tag requirement toggle may not exist; SaveAsync then sends false.
        /// </summary>
        public CheckBox? requireTag;
        public MainWindow owner = null!;
        public ComboBox category = null!;

        internal bool IsCurrentCategory(Choice choice) => choice.Id == channel.CategoryId;

        internal bool IsChannel(JsonNode item) => Json.Int(item["id"], 0) == channel.Id;

        internal async Task SaveAsync()
        {
            var target = new CategoryMatch();
            // Validation comes before any request, so bad input sends nothing. The range 0 to
            // 21600 seconds is six hours: "30" passes, while "-1", "21601" or "abc" throw
            // ArgumentException.
            if (!int.TryParse(slow.Text, out var seconds) || seconds < 0 || seconds > 21600)
                throw new ArgumentException(Localization.T("慢速模式须为 0 至 21600 秒。"));
            var input = new JsonObject
            {
                ["channelId"] = channel.Id,
                ["name"] = name.Text.Trim(),
                ["topic"] = topic.Text,
                ["private"] = privacy.IsChecked.GetValueOrDefault(),
                ["slowModeSeconds"] = seconds
            };
            // Forum-only keys are added only for forum channels, so other channel updates leave
            // them out.
            if (channel.IsForum)
            {
                // A JsonNode can have only one parent, so a clone is attached and forumTags itself
                // stays unattached and editable.
                input["forumTags"] = forumTags.DeepClone();
                input["forumRequireTag"] = requireTag?.IsChecked.GetValueOrDefault() ?? false;
            }
            // If this update throws, the category move, refresh and drawer close below are all
            // skipped.
            await owner._server!.MutateAsync("channels.update", input);
            target.selected = category.SelectedItem as Choice;
            // With no selection, or the channel's current category selected, no reorder is sent.
            if (target.selected != null && target.selected.Id != channel.CategoryId)
            {
                // Builds the target category's channel ids ordered by position, then adds this
                // channel at the end. Example: the target holds channel 7 at position 0 and
                // channel 4 at position 1, and channel 9 moves in, giving [7, 4, 9].
                var channelIds = owner._allChannels
                    .Where(target.IsInCategory)
                    .OrderBy(item => Json.Int(item["position"], 0))
                    .Select(item => Json.Int(item["id"], 0))
                    .Append(channel.Id)
                    .ToArray();
                await owner._server!.MutateAsync("channels.reorder", new { categoryId = target.selected.Id, channelIds });
            }
            await owner.RefreshStructureAsync();
            owner.Notice(Localization.T("频道设置已保存。"));
            owner.CloseDrawer();
        }

        internal Task ShowPermissionsAsync() => owner.ShowChannelPermissionsAsync(channel);

        internal Task MoveUpAsync() => owner.ReorderChannelAsync(channel, -1);

        internal Task MoveDownAsync() => owner.ReorderChannelAsync(channel, 1);

        internal Task ConfirmDelete()
        {
            // Only shows the confirmation; DeleteAsync is passed as the callback that runs if the
            // user confirms.
            owner.ConfirmAction(Localization.T("删除频道"), "「" + channel.Name + Localization.T("」中的消息也会被删除。"), DeleteAsync);
            return Task.CompletedTask;
        }

        internal async Task DeleteAsync()
        {
            // The structure refresh and drawer close happen only after the delete request returns
            // without throwing.
            await owner._server!.MutateAsync("channels.delete", new { channelId = channel.Id });
            await owner.RefreshStructureAsync();
            owner.CloseDrawer();
        }
    }

    private sealed class ForumTagEditing
    {
        public StackPanel tagsPanel = null!;
        public ChannelSettingsEditing settings = null!;

        internal void RenderTags()
        {
            // Every card is rebuilt from the array, so calling this after an add or remove keeps
            // the cards and the data in step.
            tagsPanel.Children.Clear();
            // Loops over a snapshot taken with ToArray instead of the JsonArray itself.
            foreach (var item in settings.forumTags.ToArray())
            {
                var scope = new ForumTagScope { editor = this, tag = item };
                var row = new ForumTagNameScope { tagScope = scope };
                // Null entries in the array get no card.
                if (row.tagScope.tag == null) continue;
                var card = new StackPanel();
                tagsPanel.Children.Add(UiKit.Card(card));
                row.tagName = UiKit.Input(card, Localization.T("标签名称"), Json.Str(row.tagScope.tag["name"], ""), 30, false);
                // Each card's handlers are attached to its own scope objects, so a card edits only
                // its own tag node.
                row.tagName.TextChanged += row.OnNameChanged;
                var moderated = UiKit.Toggle(card, Localization.T("仅管理者可选"), Json.Bool(row.tagScope.tag["moderated"], false));
                moderated.Checked += row.tagScope.ModeratedChecked;
                moderated.Unchecked += row.tagScope.OnModeratedCleared;
                UiKit.Button(card, Localization.T("删除标签"), row.tagScope.RemoveTagAsync, false);
            }
        }

        internal Task AddTagAsync()
        {
            // Caps the list at 20 tags; when it is already full, the click silently does nothing.
            if (settings.forumTags.Count < 20)
            {
                settings.forumTags.Add(new JsonObject
                {
                    ["id"] = Guid.NewGuid().ToString("N"),
                    ["name"] = Localization.T("新标签"),
                    ["moderated"] = false
                });
                RenderTags();
            }
            return Task.CompletedTask;
        }
    }

    private sealed partial class ForumTagScope
    {
        public JsonNode? tag;
        public ForumTagEditing editor = null!;

        internal void ModeratedChecked(object sender, RoutedEventArgs e)
        {
            // Writes straight into the tag node, which is an element of forumTags, so the change
            // goes out with the next SaveAsync. The ! is safe here only because RenderTags
            // attaches handlers just for non-null tags.
            tag!["moderated"] = true;
        }
    }
}
