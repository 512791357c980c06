/*
 * These nested objects hold the state that the window's emoji, stream-card, channel-pick and
 * thread event handlers work on, and each one checks back against the owning MainWindow before it
 * acts. The emoji management objects compare a captured generation and a page check after every
 * await, so results that arrive after the page has changed are dropped. The picker and insert
 * objects rebuild the grid of results and record recent picks in the saved settings. The stream,
 * channel and thread objects compare items with the window's current watch, channel and revision
 * state.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Win32;
using Cydario.Core;

namespace Cydario.Desktop;

public partial class MainWindow
{



    private sealed class EmojiPickerScope
    {
        public TextBox search;
        public ComboBox category;
        public EmojiOption[] custom;
        public MainWindow owner;
        public ListBox rows;
        public TextBlock status;
        public Popup popup;

        internal void Refresh()
        {
            // group is null when the selected item is not a string, and it then matches no native
            // DisplayGroup.
            string query = search.Text.Trim(), group = category.SelectedItem as string;
            IEnumerable<EmojiOption> matches;
            if (query.Length > 0)
            {
                // A non-empty search ignores the category. Native emojis match on SearchText and
                // custom ones on Label, with native results listed first.
                matches = NativeEmoji.All.Where(e => e.SearchText.Contains(query, StringComparison.OrdinalIgnoreCase)).Select(e => new EmojiOption(e.Glyph, e.Description, false))
                    .Concat(custom.Where(e => e.Label.Contains(query, StringComparison.OrdinalIgnoreCase)));
            }
            else if (group == Cydario.Core.Localization.T("最近使用"))
            {
                // Entries prefixed with "custom:" are looked up by the text after that 7-character
                // prefix, so "custom:party" finds the custom Value "party". Other entries go
                // through NativeEmoji.Find. Entries that cannot be resolved become null and are
                // dropped by OfType, without changing the saved list.
                matches = owner._settings.RecentEmojis.Select(value => value.StartsWith("custom:", StringComparison.Ordinal) ? custom.FirstOrDefault(e => e.Value == value[7..]) : NativeEmoji.Find(value) is { } native ? new EmojiOption(native.Glyph, native.Description, false) : null)
                    .OfType<EmojiOption>();
            }
            else if (group == Cydario.Core.Localization.T("服务器表情")) { matches = custom; }
            else { matches = NativeEmoji.All.Where(e => e.DisplayGroup == group).Select(e => new EmojiOption(e.Glyph, e.Description, false)); }

            var values = matches.ToArray();
            // Results are laid out in rows of 8; for example, 20 matches give rows of 8, 8 and 4.
            rows.ItemsSource = values.Chunk(8).ToArray();
            if (rows.Items.Count > 0) rows.ScrollIntoView(rows.Items[0]);
            status.Text = values.Length == 0 ? Cydario.Core.Localization.T("没有找到表情，试试其他关键词或分类。") : Cydario.Core.Localization.F("{0} 个表情 · 支持中文、英文搜索", values.Length);
        }
        internal void SearchChanged(object sender, TextChangedEventArgs e) { Refresh(); }
        internal void CategoryChanged(object sender, SelectionChangedEventArgs e) { Refresh(); }
        internal void SearchKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) { owner.DismissEmojiPicker(); e.Handled = true; }
        }
        internal void PopupClosed(object? sender, EventArgs e)
        {
            // Only the popup that is currently active clears the owner's editor target. An older
            // popup closing late must not clear the target of a newer one.
            if (owner._emojiPopup != popup) { return; }
            owner._emojiEditor = null;
            owner._emojiCanInsert = null;
        }
        internal void PopupOpened(object? sender, EventArgs e) { search.Focus(); }
    }

    private sealed class EmojiInsertScope
    {
        public Popup popup;
        public MainWindow owner;
        public int account;
        public ServerConnection connection;
        public int channel;
        public Func<bool> canInsert;
        public int? message;
        public Func<int, string, Task> react;
        public EmojiOption option;
        public TextBox editor;

        internal bool IsCurrent()
        {
            // Every captured identity must still match the window. A null canInsert counts as
            // allowed.
            return popup == owner._emojiPopup && popup?.IsOpen == true && account == owner._ownId && connection == owner._server && channel == owner._channelId &&
                   ((canInsert?.Invoke() ?? true));
        }
        internal async Task CommitAsync()
        {
            // When a message id is set, the pick toggles a reaction, using the react callback when
            // one exists and the connection otherwise. When no id is set, the pick is inserted
            // into the editor, with custom emojis wrapped as ":name:".
            if (message is { } id)
            {
                if (react is not null) await react(id, option.Value);
                else if (connection?.Connected == true) await connection.MutateAsync("messages.toggleReaction", new { messageId = id, emoji = option.Value });
                else throw new InvalidOperationException(Cydario.Core.Localization.T("尚未连接服务器。"));
            }
            else if (editor is not null) MainWindow.InsertComposerText(editor, option.Custom ? ":" + option.Value + ":" : option.Value);
            // 消息反应是即时生效的写操作；原生输入是本机草稿。写操作可能变得
            // 无关或不确定，但不得回过头清除用户的草稿选择。
            if (!IsCurrent()) return;
            // This uses the same "custom:" prefix format that Refresh reads back.
            string recentValue = option.Custom ? "custom:" + option.Value : option.Value;
            // Removing before inserting moves a repeated pick to the front instead of duplicating
            // it. The list is then cut to the 24 newest entries.
            owner._settings.RecentEmojis.Remove(recentValue);
            owner._settings.RecentEmojis.Insert(0, recentValue);
            owner._settings.RecentEmojis = owner._settings.RecentEmojis.Take(24).ToList();
            owner._settings.Save();
            // The popup closes only on this current path; a stale commit leaves it as it is.
            popup.IsOpen = false;
        }
    }

    private sealed class StreamCardScope
    {
        public JsonObject users;
        public MainWindow owner;
        public Button focusedCard;

        internal string UserFingerprint(int id)
        {
            // The fingerprint joins the id, the users JSON entry and the owner's cached user. A
            // change in either source gives a different string, and missing entries render as
            // empty text.
            return $"{id}:{users[id.ToString()]}:{owner._users.GetValueOrDefault(id)}";
        }

        internal bool IsWatched(StreamItem stream)
        {
            return stream.UserId == owner._watchUser && stream.Kind == owner._watchKind;
        }

        internal bool IsNotWatched(StreamItem stream)
        {
            return stream.UserId != owner._watchUser || stream.Kind != owner._watchKind;
        }

        internal bool IsFocusedCard(Button card)
        {
            // The cards are compared by Tag through object.Equals, so two boxed ids with equal
            // values count as the same card.
            return Equals(card.Tag, focusedCard.Tag);
        }
    }

    private sealed class StreamProfileLink
    {
        public int id;
        public StreamCardScope cards;

        internal void OpenProfile(object sender, RoutedEventArgs e)
        {
            cards.owner.ShowProfile(id);
        }
    }

    private sealed class ChannelPickScope
    {
        public MainWindow owner;
        /// <summary>
        /// Because this is a set, checking the same id twice does not count against the limit
        /// twice.
        /// </summary>
        public HashSet<string> selected;

        internal bool IsCurrentChannel(JsonNode channel)
        {
            return Cydario.Core.Json.Int(channel["id"], 0) == owner._channelId;
        }
    }

    private sealed class ChannelPickOption
    {
        public CheckBox box;
        public string id;
        public ChannelPickScope picks;

        internal void Checked(object sender, RoutedEventArgs e)
        {
            // Once five ids are selected, a sixth check is undone. Setting IsChecked to false
            // fires Unchecked, and its Remove does nothing because the id was never added.
            if (picks.selected.Count >= 5)
            {
                box.IsChecked = false;
                return;
            }
            picks.selected.Add(id);
        }

        internal void Unchecked(object sender, RoutedEventArgs e)
        {
            picks.selected.Remove(id);
        }
    }

}
