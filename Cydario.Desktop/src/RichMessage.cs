/*
 * Turns a message's HTML into a read-only WPF flow document. Setting Html, loading, unloading, a
 * data-context change or a spoiler setting change from the owning window all run Render. Render
 * parses the markup and walks it with AddBlock, AddChildrenBlocks and AddInline, which call each
 * other with a depth counter that stops at 24. Interactive pieces (copy buttons, wrap toggles,
 * spoiler buttons, channel and mention links) capture _spoilerRenderVersion and the current
 * message when they are built. Their handlers do nothing once a later render or a different
 * DataContext has replaced that document.
 */
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Windows.Documents;
using HtmlAgilityPack;
using System.Windows.Automation;

namespace Cydario.Desktop;
public sealed class RichMessage : RichTextBox
{
    /// <summary>
    /// Defaults to the empty string; every change goes through Changed, which re-renders with the
    /// new value.
    /// </summary>
    public static readonly DependencyProperty HtmlProperty =
        DependencyProperty.Register(nameof(Html), typeof(string), typeof(RichMessage), new PropertyMetadata("", Changed));
    /// <summary>
    /// The window whose SpoilerDisplayChanged event this control is subscribed to; it is set on
    /// Loaded and cleared on Unloaded, so the handler is removed from the same window it was added
    /// to.
    /// </summary>
    private MainWindow? _spoilerOwner;
    /// <summary>
    /// Decided once per Render; when true, spoiler nodes are inlined directly instead of being
    /// hidden behind a reveal button.
    /// </summary>
    private bool _automaticSpoilers;
    /// <summary>
    /// Incremented at the start of every Render; handlers compare their captured copy against it to
    /// ignore clicks on controls from a replaced document.
    /// </summary>
    private long _spoilerRenderVersion;
    public string Html { get => (string)GetValue(HtmlProperty); set => SetValue(HtmlProperty, value); }
    /// <summary>
    /// A conceal request re-renders with automatic reveal disabled, so every spoiler goes back
    /// behind its button.
    /// </summary>
    private void RefreshSpoilers(bool conceal) => Render(Html, !conceal);
    public RichMessage()
    {
        // Follows the MessageFontSize resource; OnPropertyChanged passes later size changes on to
        // the current document.
        SetResourceReference(FontSizeProperty, "MessageFontSize");
        IsReadOnly = true; IsDocumentEnabled = true; BorderThickness = new(0); Background = Brushes.Transparent;
        Foreground = UiKit.Brush("#F2F3F5"); Padding = new(0);
        VerticalScrollBarVisibility = HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        Focusable = true;
        // The window is looked up only once the control is in the visual tree, then the message is
        // rendered again so the automatic-spoiler decision can use that window.
        Loaded += (_, _) => { _spoilerOwner = MainWindow.FindWorkspaceOwner(this); if (_spoilerOwner is not null) _spoilerOwner.SpoilerDisplayChanged += RefreshSpoilers; Render(Html); };
        // Rendering with automatic reveal off bumps the version, so handlers from the shown
        // document go inert, and any spoilers are concealed again.
        Unloaded += (_, _) => { if (_spoilerOwner is not null) _spoilerOwner.SpoilerDisplayChanged -= RefreshSpoilers; _spoilerOwner = null; Render(Html, false); };
        // The spoiler decision and every captured message depend on the MessageItem, so a new data
        // context needs a fresh render.
        DataContextChanged += (_, _) => Render(Html);
    }
    private static readonly HeadingFontScale HeadingScale = new();
    /// <summary>
    /// One-way converter that multiplies a double font size by a double parameter, e.g. 14 × 1.5 =
    /// 21 for h1 or 14 × 0.8 = 11.2 for small.
    /// </summary>
    private sealed class HeadingFontScale : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => (double)value * (double)parameter;
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => Binding.DoNothing;
    }
    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // The document copies FontSize when it is built rather than binding to it, so a size
        // change is written into it here, keeping the line height at 1.5 × the size.
        if (e.Property == FontSizeProperty && Document is not null)
        {
            Document.FontSize = FontSize;
            Document.LineHeight = FontSize * 1.5;
        }
    }
    private static void Changed(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((RichMessage)d).Render((string?)e.NewValue ?? "");
    private void Render(string html, bool allowAutomatic = true)
    {
        _spoilerRenderVersion++;
        // Automatic reveal needs all of these: the caller allows it, the DataContext is a
        // MessageItem, its SpoilerCurrent delegate is absent or returns true, and the owning
        // window reports automatic reveal for the message's channel.
        _automaticSpoilers = allowAutomatic && DataContext is MessageItem message && (message.SpoilerCurrent?.Invoke() ?? true)
            && (_spoilerOwner ?? MainWindow.FindWorkspaceOwner(this))?.AutomaticallyRevealSpoilers(Json.Int(message.Data["channelId"])) == true;
        var doc = new FlowDocument
        {
            PagePadding = new(0), FontFamily = new("Segoe UI, Microsoft YaHei UI"),
            FontSize = FontSize, LineHeight = FontSize * 1.5, Foreground = Foreground
        };
        // Only the first 100,000 characters are parsed.
        if (html.Length > 100_000) html = html[..100_000];
        try
        {
            // Spoiler markup is normalized before parsing; each top-level node then becomes one or
            // more blocks at depth 0.
            HtmlDocument parsed = new(); parsed.LoadHtml(SpoilerMarkup.Normalize(html));
            foreach (HtmlNode node in parsed.DocumentNode.ChildNodes) AddBlock(doc.Blocks, node, 0);
            // A single-space paragraph is used when nothing renderable was produced.
            if (doc.Blocks.Count == 0) doc.Blocks.Add(new Paragraph(new Run(" ")) { Margin = default });
        }
        catch
        {
            // Any exception while parsing or building throws away the partial blocks and shows the
            // message's plain text instead.
            doc.Blocks.Clear(); doc.Blocks.Add(new Paragraph(new Run(MessageItem.PlainText(html))) { Margin = default });
        }
        Document = doc;
    }
    private void AddBlock(BlockCollection blocks, HtmlNode node, int depth)
    {
        // Whitespace-only text and spans are skipped, unless they hold a line break, an image, an
        // emoji or a channel reference, which render without text.
        if (node.NodeType == HtmlNodeType.Text || node.Name == "span")
        {
            if (string.IsNullOrWhiteSpace(HtmlEntity.DeEntitize(node.InnerText)) &&
                !node.DescendantsAndSelf().Any(n => n.Name == "br" || n.Name == "img" ||
                    n.GetAttributeValue("data-type", "") is "emoji" or "channel-reference")) return;
        }
        if (depth > 24 || node.Name is "script" or "style" or "iframe" or "object") return;
        switch (node.Name)
        {
            case "ul" or "ol":
                var list = new List { MarkerStyle = node.Name == "ol" ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc, Margin = new(18, 4, 0, 4), Padding = new(4, 0, 0, 0) };
                // A start attribute that is not an integer keeps the default start; a number is
                // clamped, so start="0" begins at 1 and a huge value stops at 999,999.
                if (node.Name == "ol" && int.TryParse(node.GetAttributeValue("start", "1"), out int start))
                    list.StartIndex = Math.Clamp(start, 1, 999_999);
                // Only direct li children become items; any other child of the list is dropped.
                foreach (var item in node.ChildNodes.Where(n => n.Name == "li"))
                {
                    ListItem li = new();
                    AddChildrenBlocks(li.Blocks, item, depth + 1);
                    // An item with no content still gets a paragraph, so its marker is still
                    // drawn.
                    if (li.Blocks.Count == 0) li.Blocks.Add(new Paragraph());
                    list.ListItems.Add(li);
                }
                blocks.Add(list); break;
            case "blockquote":
                Section quote = new() { BorderBrush = UiKit.Brush("#5865F2"), BorderThickness = new(3, 0, 0, 0), Padding = new(12, 4, 6, 4), Margin = new(0, 4, 0, 4) };
                AddChildrenBlocks(quote.Blocks, node, depth + 1); blocks.Add(quote); break;
            case "table" or "thead" or "tbody":
                // Tables are flattened: each tr becomes an ordinary paragraph through the default
                // case, and its td or th cells are laid out inline, each followed by four spaces.
                foreach (var child in node.ChildNodes) AddBlock(blocks, child, depth + 1); break;
            case "pre":
                var text = HtmlEntity.DeEntitize(node.InnerText);
                // The language is the first class token that starts with "language-" on the nested
                // code element, or on the pre itself; class="hljs language-python" gives "python".
                var language = (node.SelectSingleNode(".//code") ?? node).GetAttributeValue("class", "").Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(value => value.StartsWith("language-", StringComparison.Ordinal))?["language-".Length..] ?? "";
                if (language.Length > 32) language = language[..32];
                DockPanel header = new() { LastChildFill = true };
                // The copy button is docked right first; the wrap checkbox is later inserted at
                // index 1, so it sits left of the button while the label stays the last child and
                // fills the remaining width.
                Button copyCode = CodeCopyButton(text);
                DockPanel.SetDock(copyCode, Dock.Right);
                header.Children.Add(copyCode);
                TextBlock label = new()
                {
                    Text = language.Length == 0 ? Localization.T("代码") : language,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                label.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
                header.Children.Add(label);

                var editor = new TextBox
                {
                    Text = text, IsReadOnly = true, IsReadOnlyCaretVisible = true, AcceptsReturn = true,
                    TextWrapping = TextWrapping.NoWrap, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 420,
                    FontFamily = new("Cascadia Code, Consolas"), BorderThickness = new(0),
                    Padding = new(0, 6, 0, 6), Background = Brushes.Transparent
                };
                // Bound rather than copied, so code text follows later changes to the message font
                // size.
                editor.SetBinding(FontSizeProperty, new Binding(nameof(FontSize)) { Source = this });
                editor.SetResourceReference(ForegroundProperty, "TextBrush");
                AutomationProperties.SetName(editor, Localization.T("代码"));
                // Captured so that toggling a stale block's checkbox, or toggling while
                // SpoilerCurrent returns false, leaves the editor unchanged.
                long renderVersion = _spoilerRenderVersion;
                var wrap = new CheckBox { Content = Localization.T("自动换行"), VerticalAlignment = VerticalAlignment.Center, Margin = new(8, 0, 8, 0) };
                AutomationProperties.SetName(wrap, Localization.T("自动换行"));
                wrap.Checked += (_, _) => {
                    if (renderVersion != _spoilerRenderVersion || (DataContext as MessageItem)?.SpoilerCurrent?.Invoke() == false) return;
                    // Wrapping turns off the horizontal scrollbar; unchecking brings back no-wrap
                    // and automatic horizontal scrolling.
                    editor.TextWrapping = wrap.IsChecked == true ? TextWrapping.Wrap : TextWrapping.NoWrap;
                    editor.HorizontalScrollBarVisibility = wrap.IsChecked == true ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
                };
                wrap.Unchecked += (_, _) => {
                    if (renderVersion != _spoilerRenderVersion || (DataContext as MessageItem)?.SpoilerCurrent?.Invoke() == false) return;
                    editor.TextWrapping = wrap.IsChecked == true ? TextWrapping.Wrap : TextWrapping.NoWrap;
                    editor.HorizontalScrollBarVisibility = wrap.IsChecked == true ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
                };
                DockPanel.SetDock(wrap, Dock.Right);
                header.Children.Insert(1, wrap);
                StackPanel body = new();
                body.Children.Add(header);
                body.Children.Add(editor);
                Border box = new() { Child = body, Padding = new(12, 6, 12, 6), CornerRadius = new(5) };
                box.SetResourceReference(Border.BackgroundProperty, "RailBrush");
                blocks.Add(new BlockUIContainer(box) { Margin = new(0, 4, 0, 4) });
                break;
            default:
                // Every block except the last sibling gets a 5-unit gap below it.
                Paragraph paragraph = new() { Margin = new(0, 0, 0, node.NextSibling == null ? 0 : 5) };
                if (node.Name == "blockquote") { paragraph.BorderBrush = UiKit.Brush("#5865F2"); paragraph.BorderThickness = new(3, 0, 0, 0); paragraph.Padding = new(12, 6, 6, 6); paragraph.Background = UiKit.Brush("#2B2D31"); }
                // Headings are bold and scaled from the control's font size through a binding: h1
                // × 1.5, h2 × 1.25, h3 × 1.1.
                if (node.Name is "h1" or "h2" or "h3") { paragraph.FontWeight = FontWeights.Bold; paragraph.SetBinding(FontSizeProperty, new Binding(nameof(FontSize)) { Source = this, Converter = HeadingScale, ConverterParameter = node.Name == "h1" ? 1.5 : node.Name == "h2" ? 1.25 : 1.1 }); }
                // The content of p and div is inlined directly; any other element is passed whole
                // to AddInline, so its own formatting (bold, a link and so on) applies.
                if (node.Name is "p" or "div") foreach (var child in node.ChildNodes) AddInline(paragraph.Inlines, child, depth + 1);
                else AddInline(paragraph.Inlines, node, depth + 1);
                // Nodes that produced no inlines leave no empty paragraph behind.
                if (paragraph.Inlines.Count > 0) blocks.Add(paragraph);
                break;
        }
    }
    /// <summary>
    /// Lays out the children of a list item or quote: block-level children become their own blocks,
    /// and each run of other children shares one paragraph.
    /// </summary>
    private void AddChildrenBlocks(BlockCollection output, HtmlNode node, int depth)
    {
        if (depth > 24) return;
        Paragraph? text = null;
        foreach (HtmlNode child in node.ChildNodes)
        {
            if (child.Name is "h1" or "h2" or "h3" or "ul" or "ol" or "p" or "div" or "pre" or "blockquote")
            {
                // Resetting the paragraph makes inline content after a block start a new paragraph
                // instead of joining the one above the block.
                text = null; AddBlock(output, child, depth + 1);
            }
            else if (child.NodeType != HtmlNodeType.Text || !string.IsNullOrWhiteSpace(HtmlEntity.DeEntitize(child.InnerText)))
            {
                // The shared paragraph is added to the output once, when its first inline arrives;
                // whitespace-only text never creates it.
                text ??= new() { Margin = new(0, 1, 0, 1) }; if (!output.Contains(text)) output.Add(text);
                AddInline(text.Inlines, child, depth + 1);
            }
        }
    }

    /// <summary>
    /// Builds the copy button for a code block, tied to the render version and the message current
    /// when it was made.
    /// </summary>
    private Button CodeCopyButton(string text)
    {
        long version = _spoilerRenderVersion;
        MessageItem? message = DataContext as MessageItem;
        Button copy = new()
        {
            Content = Localization.T("复制代码"), Padding = new(8, 3, 8, 3), FontSize = 12,
            Margin = new(4, 0, 0, 0)
        };
        copy.SetResourceReference(BackgroundProperty, "SelectedBrush");
        AutomationProperties.SetName(copy, Localization.T("复制代码"));
        copy.Click += (_, _) =>
        {
            // The click is ignored after a re-render, after a DataContext change, or while the
            // message's SpoilerCurrent returns false.
            if (version != _spoilerRenderVersion || message != DataContext as MessageItem
                || message?.SpoilerCurrent?.Invoke() == false) return;
            try
            {
                ClipboardText.Copy(text, Clipboard.SetText);
                // On success the label changes and any tooltip left by an earlier failure is
                // cleared.
                copy.Content = Localization.T("代码已复制");
                copy.ToolTip = null;
            }
            catch (InvalidOperationException exception)
            {
                // Only InvalidOperationException is caught; the button then offers a retry and
                // shows the exception message as its tooltip.
                copy.Content = Localization.T("复制失败，重试");
                copy.ToolTip = exception.Message;
            }
        };
        return copy;
    }

    private void AddInline(InlineCollection output, HtmlNode node, int depth)
    {
        Uri? uri = null;
        if (depth > 24 || node.Name is "script" or "style" or "iframe" or "object") return;
        // A channel reference is handled here only when the span is not itself a spoiler; spoiler
        // spans fall through to the spoiler branch.
        if (node.Name == "span" && !SpoilerMarkup.IsSpoiler(node)
            && node.GetAttributeValue("data-type", "") == "channel-reference")
        {
            MainWindow? owner = _spoilerOwner ?? MainWindow.FindWorkspaceOwner(this);
            // Only a positive integer channel id is looked up; a missing, invalid or unresolved id
            // shows the localized unknown-channel label after "#".
            string? target = int.TryParse(node.GetAttributeValue("data-channel-id", ""), out int channelId) && channelId > 0
                ? owner?.MessageChannelReferenceName(channelId) : null;
            var reference = new Run("#" + (target ?? Localization.T("未知频道")));
            reference.SetResourceReference(TextElement.ForegroundProperty, "TextBrush");
            reference.SetResourceReference(TextElement.BackgroundProperty, "SelectedBrush");
            // A link is built only when the name resolved, a window and a message are available,
            // and the span is not inside an anchor, which keeps it from being placed inside that
            // anchor's link.
            if (target is not null && owner is not null && DataContext is MessageItem message
                && !node.Ancestors("a").Any())
            {
                long version = _spoilerRenderVersion;
                Hyperlink link = new(reference);
                link.Click += async (_, _) =>
                {
                    // The channel opens only while the control is loaded and still shows the same
                    // render of the same message.
                    if (IsLoaded && version == _spoilerRenderVersion && message == DataContext)
                        await owner.OpenThreadChannelLinkAsync(message, channelId);
                };
                output.Add(link);
            }
            else output.Add(reference);
            return;
        }
        if (SpoilerMarkup.IsSpoiler(node))
        {
            if (_automaticSpoilers)
            {
                // With automatic reveal, the spoiler's children are added as if the wrapper were
                // not there.
                foreach (HtmlNode child in node.ChildNodes) AddInline(output, child, depth + 1);
                return;
            }
            long version = _spoilerRenderVersion;
            MessageItem? message = DataContext as MessageItem;
            Button button = new()
            {
                Content = Localization.T("剧透 · 点击查看"), Padding = new(7, 2, 7, 2), FontSize = 12,
                ToolTip = Localization.T("显示剧透内容")
            };
            button.SetResourceReference(BackgroundProperty, "SelectedBrush");
            AutomationProperties.SetName(button, Localization.T("显示剧透内容"));
            InlineUIContainer? placeholder = null;
            placeholder = new(button) { BaselineAlignment = BaselineAlignment.Center };
            button.Click += (_, _) =>
            {
                if (version != _spoilerRenderVersion || message != DataContext as MessageItem
                    || message?.SpoilerCurrent?.Invoke() == false) return;
                // The placeholder's parent may be a Paragraph or any Span (a Hyperlink counts); in
                // any other parent the click does nothing.
                if (placeholder?.Parent is not (Paragraph or Span)) return;
                InlineCollection siblings = placeholder.Parent is Paragraph parent ? parent.Inlines : ((Span)placeholder.Parent).Inlines;
                Span revealed = new();
                // The hidden content is built only at click time, at the placeholder's original
                // depth, then put in the placeholder's place.
                foreach (HtmlNode child in node.ChildNodes) AddInline(revealed.Inlines, child, depth + 1);
                siblings.InsertBefore(placeholder, revealed); siblings.Remove(placeholder);
            };
            output.Add(placeholder!);
            return;
        }
        // Inline pre or code elements become a single monospace run of their decoded text; a pre
        // also gets a line break and a copy button.
        if (node.Name is "pre" or "code")
        {
            string text = HtmlEntity.DeEntitize(node.InnerText);
            output.Add(new Run(text) { FontFamily = new("Cascadia Code, Consolas") });
            if (node.Name == "pre")
            {
                Button copyCode = CodeCopyButton(text);
                output.Add(new LineBreak());
                output.Add(new InlineUIContainer(copyCode) { BaselineAlignment = BaselineAlignment.Center });
            }
            return;
        }
        if (node.NodeType == HtmlNodeType.Text)
        {
            string value = HtmlEntity.DeEntitize(node.InnerText);
            // Text inside pre or code is kept as a plain run; other text is handed to
            // NativeEmoji.AppendText.
            if (node.Ancestors().Any(p => p.Name is "pre" or "code")) output.Add(new Run(value));
            else NativeEmoji.AppendText(output, value);
        }
        else if (node.Name == "br") output.Add(new LineBreak());
        else if (node.GetAttributeValue("data-type", "") == "emoji" &&
                 MediaStore.Emojis.TryGetValue(node.GetAttributeValue("data-name", ""), out JsonNode? emoji))
            output.Add(new InlineUIContainer(new RemoteImage { File = emoji, Width = 24, Height = 24, ToolTip = node.GetAttributeValue("data-name", "") }) { BaselineAlignment = BaselineAlignment.Center });
        else if (node.Name == "img")
        {
            string src = node.GetAttributeValue("src", "");
            if (Uri.TryCreate(src, UriKind.Absolute, out Uri? absolute)) src = absolute.PathAndQuery;
            if (src.StartsWith("/public/", StringComparison.Ordinal) && !Uri.UnescapeDataString(src).Contains(".."))
            {
                JsonObject file = new() { ["name"] = Uri.UnescapeDataString(src[8..].Split('?')[0]) };
                output.Add(new InlineUIContainer(new RemoteImage { File = file, Width = 24, Height = 24, ToolTip = node.GetAttributeValue("alt", Localization.T("表情")) }) { BaselineAlignment = BaselineAlignment.Center });
            }
            else output.Add(new Run(node.GetAttributeValue("alt", Localization.T("[表情]"))) { Foreground = UiKit.Brush("#B5BAC1") });
        }
        else if (node.Name == "a" && MessageMarkup.SafeLink(node.GetAttributeValue("href", ""), out uri))
        {
            Hyperlink link = new() { NavigateUri = uri, Foreground = UiKit.Brush("#B5BAC1"), ToolTip = uri.AbsoluteUri };
            link.RequestNavigate += async (_, e) => {
                // Marked handled so the hyperlink's own navigation does not also run; the owning
                // window opens the link when one is found, and MessageMarkup.OpenLink otherwise.
                e.Handled = true;
                if (MainWindow.FindWorkspaceOwner(link) is { } owner) await owner.OpenMessageUrlAsync(e.Uri);
                else MessageMarkup.OpenLink(e.Uri.AbsoluteUri);
            };
            foreach (HtmlNode child in node.ChildNodes) AddInline(link.Inlines, child, depth + 1);
            output.Add(link);
        }
        else
        {
            Span span = new();
            if (node.Name is "b" or "strong") span.FontWeight = FontWeights.SemiBold;
            if (node.Name is "i" or "em") span.FontStyle = FontStyles.Italic;
            if (node.Name is "s" or "del") span.TextDecorations = TextDecorations.Strikethrough;
            // Small text is bound to 0.8 × the control's font size, so it follows later size
            // changes.
            if (node.Name == "small") span.SetBinding(FontSizeProperty, new Binding(nameof(FontSize)) { Source = this, Converter = HeadingScale, ConverterParameter = 0.8 });
            if (node.Name == "u") span.TextDecorations = TextDecorations.Underline;
            if (node.Name == "code") { span.FontFamily = new("Cascadia Code, Consolas"); span.Background = UiKit.Brush("#2B2D31"); }
            if (node.Name == "span" && node.GetAttributeValue("data-type", "") == "mention")
            {
                string label = HtmlEntity.DeEntitize(node.InnerText);
                // A mention with no visible text is dropped entirely.
                if (string.IsNullOrWhiteSpace(label)) return;
                var reference = new Run(label.StartsWith('@') ? label : "@" + label)
                {
                    FontWeight = FontWeights.SemiBold
                };
                reference.SetResourceReference(TextElement.ForegroundProperty, "OnAccentBrush");
                reference.SetResourceReference(TextElement.BackgroundProperty, "AccentBrush");
                // Only user mentions (kind empty or "user") with a positive user id, a MessageItem
                // data context and no enclosing anchor become clickable.
                if (node.GetAttributeValue("data-mention-kind", "") is "" or "user" && DataContext is MessageItem message
                    && !node.Ancestors("a").Any()
                    && int.TryParse(node.GetAttributeValue("data-user-id", ""), out int userId) && userId > 0)
                {
                    long version = _spoilerRenderVersion;
                    Hyperlink link = new(reference);
                    link.Click += (_, _) => {
                        if (IsLoaded && version == _spoilerRenderVersion && message == DataContext)
                            MainWindow.FindWorkspaceOwner(this)?.OpenMessageMention(message, userId);
                    };
                    output.Add(link);
                }
                else output.Add(reference);
                return;
            }
            foreach (HtmlNode child in node.ChildNodes) AddInline(span.Inlines, child, depth + 1);
            // Elements that produced nothing add no empty span.
            if (span.Inlines.Count > 0) output.Add(span);
            // A p or div nested below depth 1 is followed by a line break only when another
            // sibling comes after it.
            if (depth > 1 && node.Name is "p" or "div" && node.NextSibling != null) output.Add(new LineBreak());
            if (node.Name is "td" or "th") output.Add(new Run("    "));
        }
    }
}
