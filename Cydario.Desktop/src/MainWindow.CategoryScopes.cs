/*
 * Small scope classes hold the state that MainWindow's UI callbacks need for forum tags, audio
 * device menus, community categories and channel permission overrides. The category scopes form a
 * chain (channel or move scope to rename scope to entry scope to settings scope to window), and
 * each handler reaches MainWindow through that chain. Every category change follows the same
 * order: send a MutateAsync call through window._server, await RefreshStructureAsync, then
 * re-render or close the affected view. ChannelPermissionEditor rebuilds its target list and
 * permission selectors from the JSON in data whenever the kind or target combo box changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Cydario.Core;
using Cydario.Core.Media;
using WInput = System.Windows.Input;
using MBox = System.Windows.MessageBox;
using MButton = System.Windows.MessageBoxButton;
using MResult = System.Windows.MessageBoxResult;
using XamlAnimatedGif;
using Microsoft.Web.WebView2.Wpf;

namespace Cydario.Desktop;

public partial class MainWindow : Window
{
    private sealed partial class ForumTagScope
    {
        internal void OnModeratedCleared(object sender, RoutedEventArgs e)
        {
            // Edits the tag's JSON node in place and triggers no re-render, so nothing else on
            // screen changes.
            tag["moderated"] = false;
        }

        internal Task RemoveTagAsync()
        {
            // Removes the node by reference from forumTags, then RenderTags redraws the list
            // without it; the completed task lets this fit an async callback signature.
            editor.settings.forumTags.Remove(tag);
            editor.RenderTags();
            return Task.CompletedTask;
        }
    }

    private sealed class ForumTagNameScope
    {
        public System.Windows.Controls.TextBox tagName;

        public MainWindow.ForumTagScope tagScope;

        /// <summary>
        /// Runs on every text change, so the tag's "name" always holds the box's current untrimmed
        /// text.
        /// </summary>
        internal void OnNameChanged(object sender, TextChangedEventArgs e)
        {
            tagScope.tag["name"] = tagName.Text;
        }
    }

    private sealed class CategoryMatch
    {
        public MainWindow.Choice selected;

        internal bool IsInCategory(JsonNode c)
        {
            // A node without categoryId reads as 0, so it matches only when the selected choice
            // has Id 0.
            return Cydario.Core.Json.Int(c["categoryId"], 0) == selected.Id;
        }
    }

    private sealed class AudioDeviceMenu
    {
        /// <summary>
        /// Chooses whether a picked device is stored as the input or the output device.
        /// </summary>
        public bool input;

        public MainWindow window;

        internal void OpenVoiceSettings()
        {
            window.ShowSettings(Cydario.Core.Localization.T("语音与视频"));
        }
    }

    private sealed class AudioDeviceOption
    {
        public Cydario.Core.Media.AudioDevice device;

        public MainWindow.AudioDeviceMenu menu;

        internal void OnSelected(object sender, RoutedEventArgs e)
        {
            // Stores the device Id in the setting chosen by menu.input, then persists the settings
            // with Save.
            if (menu.input)
            {
                menu.window._settings.InputDevice = device.Id;
            }
            else
            {
                menu.window._settings.OutputDevice = device.Id;
            }

            menu.window._settings.Save();
            // A notice is shown only when a voice session object exists; the saved choice is not
            // applied to that session here.
            if (menu.window._voice != null)
            {
                menu.window.Notice(Cydario.Core.Localization.T("设备已保存，将在下次加入语音时使用。"));
            }
        }
    }

    private sealed class CategorySettingsScope
    {
        public MainWindow window;

        public int communityId;

        public System.Windows.Controls.TextBox name;

        internal Task NewChannelAsync()
        {
            window.ShowNewChannel(null);
            return Task.CompletedTask;
        }

        internal async Task AddCategoryAsync()
        {
            // The name is trimmed before sending, so "  Lobby " is sent as "Lobby". The settings
            // page is re-rendered only after the refresh, so it shows the new category.
            await window._server.MutateAsync("categories.add", new ad<int, string>(communityId, name.Text.Trim()));
            await window.RefreshStructureAsync();
            await window.RenderCommunitySettingsAsync(Cydario.Core.Localization.T("频道与分类"));
        }
    }

    private sealed class CategoryEntryScope
    {
        public MainWindow.Choice category;

        public MainWindow.CategorySettingsScope settings;

        internal Task EditPermissionsAsync()
        {
            return settings.window.ShowCategoryPermissionsAsync(category.Id, category.Name);
        }

        internal bool IsInCategory(ChannelItem c)
        {
            return c.CategoryId == category.Id;
        }

        internal Task ConfirmDeleteAsync()
        {
            // The settings overlay is hidden first so the confirmation prompt is not covered;
            // deletion runs only if ConfirmAction invokes DeleteAsync.
            settings.window.SettingsOverlay.Visibility = Visibility.Collapsed;
            settings.window.ConfirmAction(Cydario.Core.Localization.T("删除分类"), string.Concat(Cydario.Core.Localization.T("分类「"), category.Name, Cydario.Core.Localization.T("」及其中的频道会被删除。")), DeleteAsync);
            return Task.CompletedTask;
        }

        internal async Task DeleteAsync()
        {
            // After the server delete, the structure is refreshed and the drawer closed; unlike
            // adding, the settings page is not re-rendered.
            await settings.window._server.MutateAsync("categories.delete", new ag<int>(category.Id));
            await settings.window.RefreshStructureAsync();
            settings.window.CloseDrawer();
        }
    }

    private sealed class CategoryRenameScope
    {
        public System.Windows.Controls.TextBox input;

        public MainWindow.CategoryEntryScope entry;

        internal async Task RenameAsync()
        {
            // Sends the trimmed text with the category Id and refreshes the structure; the
            // settings page is not re-rendered here.
            await entry.settings.window._server.MutateAsync("categories.update", new ae<int, string>(entry.category.Id, input.Text.Trim()));
            await entry.settings.window.RefreshStructureAsync();
        }
    }

    private sealed class CategoryChannelScope
    {
        public ChannelItem c;

        public MainWindow.CategoryRenameScope rename;

        internal Task EditAsync()
        {
            // Opens the channel editor for the captured channel and completes synchronously.
            rename.entry.settings.window.EditChannel(c);
            return Task.CompletedTask;
        }
    }

    private sealed class CategoryMoveScope
    {
        public int direction;

        public MainWindow.CategoryRenameScope rename;

        internal async Task MoveAsync()
        {
            MainWindow window = rename.entry.settings.window;
            // Trace: ids [4, 7, 9], category 7, direction -1 gives index 1 and target 0; the swap
            // yields [7, 4, 9]. Moving 9 by +1 gives target 3, which is out of range, so nothing
            // is sent.
            List<int> ids = window.Categories().Select(c => c.Id).ToList();
            int index = ids.IndexOf(rename.entry.category.Id);
            int target = index + direction;
            // Also covers the category not being found, where IndexOf gives -1.
            if (index < 0 || target < 0 || target >= ids.Count)
            {
                return;
            }

            (ids[index], ids[target]) = (ids[target], ids[index]);
            // The whole reordered id list is sent for the community, not just the two swapped
            // entries.
            await window._server.MutateAsync("categories.reorder", new af<int, List<int>>(rename.entry.settings.communityId, ids));
            await window.RefreshStructureAsync();
            await window.RenderCommunitySettingsAsync(Cydario.Core.Localization.T("频道与分类"));
        }
    }

    private sealed partial class ChannelPermissionEditor
    {
        public System.Windows.Controls.StackPanel syncPanel;

        /// <summary>
        /// Permission JSON for the channel; it may be null, in which case no existing overrides or
        /// community roles are read.
        /// </summary>
        public System.Text.Json.Nodes.JsonNode data;

        public MainWindow window;

        public ChannelItem channel;

        public System.Windows.Controls.ComboBox kind;

        public System.Windows.Controls.StackPanel checks;

        /// <summary>
        /// Maps each permission key from options to the combo box showing its inherit, allow or
        /// deny state; RenderChecks rebuilds it.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, System.Windows.Controls.ComboBox> selectedChecks;

        public System.Windows.Controls.ComboBox targets;

        /// <summary>
        /// Pairs of permission key and display label, one selector per pair.
        /// </summary>
        public System.ValueTuple<string, string>[] options;

        internal void RenderSync()
        {
            MainWindow.ChannelSyncToggle toggle = new MainWindow.ChannelSyncToggle();
            toggle.editor = this;
            // Cleared before the categoryId check, so a channel without a category ends up with an
            // empty sync panel.
            syncPanel.Children.Clear();
            if (data?["categoryId"] == null)
            {
                return;
            }

            // A missing permissionsSynced value counts as not synced.
            toggle.synced = Cydario.Core.Json.Bool(data["permissionsSynced"], false);
            UiKit.Label(syncPanel, toggle.synced ? Cydario.Core.Localization.T("与分类同步") : Cydario.Core.Localization.T("独立权限"));
            UiKit.Button(syncPanel, toggle.synced ? Cydario.Core.Localization.T("使用独立权限") : Cydario.Core.Localization.T("同步分类权限（替换当前覆盖）"), toggle.ConfirmAsync, false);
        }

        /// <summary>
        /// Compares against the localized labels, so these must match the strings used to fill
        /// kind; any other selection falls through to "roleId".
        /// </summary>
        internal string TargetProperty()
        {
            if ((string)kind.SelectedItem == "@everyone")
            {
                return "everyone";
            }

            if ((string)kind.SelectedItem == Cydario.Core.Localization.T("成员"))
            {
                return "userId";
            }

            if ((string)kind.SelectedItem == Cydario.Core.Localization.T("社区身份组"))
            {
                return "communityRoleId";
            }

            return "roleId";
        }

        internal void RenderChecks()
        {
            // Both the panel and the dictionary are cleared, so keys from a previous target do not
            // remain.
            checks.Children.Clear();
            selectedChecks.Clear();
            MainWindow.Choice target = targets.SelectedItem as MainWindow.Choice;
            if (target == null)
            {
                return;
            }

            string property = TargetProperty();
            string collection;
            // Picks the JSON array that holds overrides for this kind of target.
            switch (property)
            {
                case "everyone":
                    collection = "everyonePermissions";
                    break;
                case "userId":
                    collection = "userPermissions";
                    break;
                case "communityRoleId":
                    collection = "communityRolePermissions";
                    break;
                default:
                    collection = "rolePermissions";
                    break;
            }

            foreach ((string key, string label) in options)
            {
                // For "everyone" any entry with the matching permission key counts; otherwise the
                // entry's target property must equal the target Id. Example: {userId: 5,
                // permission: key, allow: false} with target 5 selects deny; no entry selects
                // inherit.
                JsonNode existing = data == null
                    ? null
                    : Cydario.Core.Json.Arr(data[collection]).FirstOrDefault(p =>
                        (property == "everyone" || (p != null && Cydario.Core.Json.Int(p[property], 0) == target.Id))
                        && (p != null ? Cydario.Core.Json.Str(p["permission"], "") : null) == key);

                selectedChecks[key] = UiKit.Select<string>(checks, label, new string[]
                         {
                                      Cydario.Core.Localization.T("继承"),
                                      Cydario.Core.Localization.T("允许"),
                                      Cydario.Core.Localization.T("拒绝")
                         }, existing == null ? Cydario.Core.Localization.T("继承") : Cydario.Core.Json.Bool(existing["allow"], false) ? Cydario.Core.Localization.T("允许") : Cydario.Core.Localization.T("拒绝"));
            }
        }

        internal void RenderTargets()
        {
            // "@everyone" gets a single choice with Id 0; members come from the view model's list.
            if (TargetProperty() == "everyone")
            {
                targets.ItemsSource = new Choice[]{
                                      new Choice(0, "@everyone")
                             };
            }
            else if (TargetProperty() == "userId")
            {
                targets.ItemsSource = window._vm.Members.Select(m => new MainWindow.Choice(m.Id, m.Name)).ToList();
            }
            else
            {
                // Community role choices come from data; other roles come from the bootstrap JSON.
                // A missing id or name becomes 0 or "".
                JsonNode roles = TargetProperty() == "communityRoleId" ? data?["communityRoles"] : window._bootstrap?["roles"];
                targets.ItemsSource = Cydario.Core.Json.Arr(roles).Select(r => new MainWindow.Choice(Cydario.Core.Json.Int(r["id"], 0), Cydario.Core.Json.Str(r["name"], ""))).ToList();
            }

            // If OnTargetChanged is attached to targets, this selection change also rebuilds the
            // checks.
            targets.SelectedIndex = 0;
        }

        internal void OnKindChanged(object sender, SelectionChangedEventArgs e)
        {
            RenderTargets();
        }

        internal void OnTargetChanged(object sender, SelectionChangedEventArgs e)
        {
            RenderChecks();
        }

        /// <summary>
        /// Throws ArgumentException with a localized message when no target is selected. Example:
        /// member kind, target Id 12, channel 3 gives {"channelId": 3, "userId": 12}; for everyone
        /// the property is set to true instead of an Id.
        /// </summary>
        internal JsonObject BuildOverride()
        {
            MainWindow.Choice target = targets.SelectedItem as MainWindow.Choice;
            if (target == null)
            {
                throw new ArgumentException(Cydario.Core.Localization.T("请选择成员或身份组。"));
            }

            JsonObject result = new JsonObject { ["channelId"] = channel.Id };
            string property = TargetProperty();
            result[property] = TargetProperty() == "everyone" ? JsonValue.Create(true) : JsonValue.Create(target.Id);
            return result;
        }
    }
}
