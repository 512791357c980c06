// Left out of the build (see the README): copies of MainWindow members from MainWindow.CommunityActionScopes.cs
// that another file builds. Kept here unchanged so that no line of the first commit is lost.

namespace Cydario.Desktop;

public partial class MainWindow
{
    private sealed class EmojiPickerScope
    {
        public System.Windows.Controls.TextBox search;
        public System.Windows.Controls.ComboBox category;
        public EmojiOption[] custom;
        public MainWindow owner;
        public ListBox rows;
        public TextBlock status;
        public Popup popup;

        internal void Refresh()
        {
        string query = this.search.Text.Trim();
        string? group = ((Selector) this.category).SelectedItem as string;
        IEnumerable<EmojiOption> source;
        // Search text takes priority over the chosen category and matches both native and custom
        // emoji, ignoring case.
        if (query.Length > 0)
          source = NativeEmoji.All.Where<EmojiEntry>((Func<EmojiEntry, bool>) (e => e.SearchText.Contains(query, StringComparison.OrdinalIgnoreCase))).Select<EmojiEntry, EmojiOption>((Func<EmojiEntry, EmojiOption>) (e => new EmojiOption(e.Glyph, e.Description, false))).Concat<EmojiOption>(((IEnumerable<EmojiOption>) this.custom).Where<EmojiOption>((Func<EmojiOption, bool>) (e => e.Label.Contains(query, StringComparison.OrdinalIgnoreCase))));
        else if (group == Localization.T("最近使用"))
          source = this.owner._settings.RecentEmojis.Select<string, EmojiOption?>((Func<string, EmojiOption?>) (value => !value.StartsWith("custom:", StringComparison.Ordinal) ? (NativeEmoji.Find(value) is EmojiEntry emojiEntry ? new EmojiOption(emojiEntry.Glyph, emojiEntry.Description, false) : (EmojiOption?) null) : ((IEnumerable<EmojiOption>) this.custom).FirstOrDefault<EmojiOption>((Func<EmojiOption, bool>) (e => e.Value == value.Substring(7))))).OfType<EmojiOption>();
        else if (group == Localization.T("服务器表情"))
          source = (IEnumerable<EmojiOption>) this.custom;
        else
          source = NativeEmoji.All.Where<EmojiEntry>((Func<EmojiEntry, bool>) (e => e.DisplayGroup == group)).Select<EmojiEntry, EmojiOption>((Func<EmojiEntry, EmojiOption>) (e => new EmojiOption(e.Glyph, e.Description, false)));
        EmojiOption[] array = source.ToArray<EmojiOption>();
        ((ItemsControl) this.rows).ItemsSource = (IEnumerable) ((IEnumerable<EmojiOption>) array).Chunk<EmojiOption>(8).ToArray<EmojiOption[]>();
        // Scrolls back to the top after a new filter; an empty result has no first item to scroll
        // to.
        if (this.rows.Items.Count > 0)
           this.rows.ScrollIntoView(((ItemsControl) this.rows).Items[0]);
        this.status.Text = array.Length == 0 ? Localization.T("没有找到表情，试试其他关键词或分类。") : Localization.F("{0} 个表情 · 支持中文、英文搜索", (object) array.Length);
        }

        internal void OnSearchChanged(object a, TextChangedEventArgs b) => this.Refresh();

        internal void OnCategoryChanged(object a, SelectionChangedEventArgs b) => this.Refresh();

        internal void OnSearchKeyDown(object a, KeyEventArgs e)
        {
        // Only Escape is handled; other keys go on to the search box.
        if (e.Key != Key.Escape)
          return;
        this.popup.IsOpen = false;
        this.owner.Composer.Focus();
        e.Handled = true;
        }

        internal void OnOpened(object a, EventArgs b) => this.search.Focus();
    }
    private sealed class ChannelPickScope
    {
        public MainWindow owner;
        public HashSet<string> selected;

        internal bool IsCurrentChannel(JsonNode c)
        {
        return Json.Int(c["id"], 0) == this.owner._channelId;
        }
    }
}
