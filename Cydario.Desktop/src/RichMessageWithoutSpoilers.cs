/*
 * Provides a read-only RichTextBox that renders the HTML held in its Html property as a
 * FlowDocument. Setting Html calls Render, which parses the HTML with HtmlAgilityPack and walks
 * the top-level nodes. AddBlock builds paragraph-level content: lists, headings, quotes,
 * preformatted blocks and flattened tables. AddInline handles text, emoji, images, links, inline
 * formatting and mentions. Both walkers skip script, style, iframe and object nodes and stop
 * beyond depth 24. Any parsing or building failure falls back to one plain-text paragraph.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using Cydario.Core;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;

namespace Cydario.Desktop;

public sealed class RichMessage : RichTextBox
{
    /// <summary>
    /// The default is an empty string. The Changed callback re-renders the whole document each time
    /// the value changes.
    /// </summary>
    public static readonly DependencyProperty HtmlProperty = DependencyProperty.Register(
        nameof(Html), typeof(string), typeof(RichMessage), new PropertyMetadata("", Changed));
    public string Html { get => (string)GetValue(HtmlProperty); set => SetValue(HtmlProperty, value); }
    public RichMessage()
    {
        // Font size follows the MessageFontSize resource, so a change in that resource arrives
        // through OnPropertyChanged.
        SetResourceReference(FontSizeProperty, "MessageFontSize");
        IsReadOnly = true; IsDocumentEnabled = true; BorderThickness = new(0);
        Background = Brushes.Transparent; Foreground = UiKit.Brush("#F2F3F5"); Padding = new(0);
        VerticalScrollBarVisibility = ScrollBarVisibility.Disabled; HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        Focusable = true;
    }

    /// <summary>
    /// Render copies FontSize into the document only when it builds it, so later size changes must
    /// be pushed here. Line height stays at 1.5× the font size, e.g. 14 gives 21.
    /// </summary>
    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (ReferenceEquals(e.Property, FontSizeProperty) && Document != null)
        {
            Document.FontSize = FontSize;
            Document.LineHeight = FontSize * 1.5;
        }
    }

    private static void Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((RichMessage)d).Render((string)e.NewValue ?? "");

    private void Render(string html)
    {
        var doc = new FlowDocument { PagePadding = new(0), FontFamily = new("Segoe UI, Microsoft YaHei UI"), FontSize = FontSize, LineHeight = FontSize * 1.5, Foreground = Foreground };
        // Capping the input at 100,000 characters bounds parsing and layout work for very large
        // messages.
        if (html.Length > 100_000) html = html[..100_000];
        try
        {
            var parser = new HtmlAgilityPack.HtmlDocument();
            parser.LoadHtml(html);
            foreach (var node in parser.DocumentNode.ChildNodes) AddBlock(doc.Blocks, node, 0);
            // Gives an empty message one blank line instead of an empty document.
            if (doc.Blocks.Count == 0) doc.Blocks.Add(new Paragraph(new Run(" ")) { Margin = new(0) });
        }
        catch
        {
            // Any failure above discards partial output and shows the markup's plain text instead.
            doc.Blocks.Clear(); doc.Blocks.Add(new Paragraph(new Run(MessageItem.PlainText(html))) { Margin = new(0) });
        }
        Document = doc;
    }

    private static void AddBlock(BlockCollection blocks, HtmlAgilityPack.HtmlNode node, int depth)
    {
        // Whitespace-only text and span nodes are dropped unless they contain a br, an img or an
        // emoji-marked element. A whitespace text node has no descendants, so it is always
        // dropped.
        if ((node.NodeType == HtmlAgilityPack.HtmlNodeType.Text || node.Name == "span")
            && string.IsNullOrWhiteSpace(HtmlAgilityPack.HtmlEntity.DeEntitize(node.InnerText)))
        {
            var hasInlineMedia = node.Descendants().Any(n => n.Name is "br" or "img"
                || n.GetAttributeValue("data-type", "") == "emoji");
            if (!hasInlineMedia) return;
        }
        if (depth > 24 || node.Name is "script" or "style" or "iframe" or "object") return;
        if (node.Name is "ul" or "ol")
        {
            var list = new List { MarkerStyle = node.Name == "ol" ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc, Margin = new(18, 4, 0, 4), Padding = new(4, 0, 0, 0) };
            // Only direct li children become items, each rendered as one paragraph. Other children
            // of the list are ignored.
            foreach (var li in node.ChildNodes.Where(n => n.Name == "li"))
            {
                var p = new Paragraph { Margin = new(0, 1, 0, 1) };
                AddInline(p.Inlines, li, depth + 1);
                list.ListItems.Add(new ListItem(p));
            }
            blocks.Add(list);
            return;
        }
        if (node.Name is "table" or "thead" or "tbody")
        {
            // Table wrappers are flattened, so each row becomes its own block. AddInline separates
            // the cells with spaces.
            foreach (var child in node.ChildNodes) AddBlock(blocks, child, depth + 1);
            return;
        }

        // Only blocks followed by a sibling get a 5-unit gap, so the last block adds no trailing
        // space.
        var paragraph = new Paragraph { Margin = new(0, 0, 0, node.NextSibling == null ? 0 : 5) };
        if (node.Name == "blockquote")
        {
            paragraph.BorderBrush = UiKit.Brush("#5865F2");
            paragraph.BorderThickness = new(3, 0, 0, 0);
            paragraph.Padding = new(12, 6, 6, 6);
            paragraph.Background = UiKit.Brush("#2B2D31");
        }
        if (node.Name == "pre")
        {
            paragraph.FontFamily = new("Cascadia Code, Consolas");
            paragraph.FontSize = 12;
            paragraph.Background = UiKit.Brush("#1E1F22");
            paragraph.Padding = new(12);
        }
        if (node.Name is "h1" or "h2" or "h3") { paragraph.FontWeight = FontWeights.Bold; paragraph.FontSize = node.Name == "h1" ? 21 : 17; }
        AddInline(paragraph.Inlines, node, depth + 1);
        // Blocks that produced no inlines are omitted.
        if (paragraph.Inlines.Count > 0) blocks.Add(paragraph);
    }

    private static void AddInline(InlineCollection output, HtmlAgilityPack.HtmlNode node, int depth)
    {
        if (depth > 24 || node.Name is "script" or "style" or "iframe" or "object") return;
        if (node.NodeType == HtmlAgilityPack.HtmlNodeType.Text)
        {
            var text = HtmlAgilityPack.HtmlEntity.DeEntitize(node.InnerText);
            // Inside pre or code, emoji substitution is skipped so characters stay literal.
            if (node.Ancestors().Any(p => p.Name is "pre" or "code")) output.Add(new Run(text));
            else NativeEmoji.AppendText(output, text);
            return;
        }
        if (node.Name == "br") { output.Add(new LineBreak()); return; }
        // A custom emoji is drawn only when its data-name is in MediaStore.Emojis. Otherwise the
        // node falls through to the img or span handling.
        if (node.GetAttributeValue("data-type", "") == "emoji" && MediaStore.Emojis.TryGetValue(node.GetAttributeValue("data-name", ""), out var emojiFile))
        {
            output.Add(new InlineUIContainer(new RemoteImage { File = emojiFile, Width = 24, Height = 24, ToolTip = node.GetAttributeValue("data-name", "") }) { BaselineAlignment = BaselineAlignment.Center });
            return;
        }
        if (node.Name == "img")
        {
            var src = node.GetAttributeValue("src", "");
            if (Uri.TryCreate(src, UriKind.Absolute, out var absoluteImage)) src = absoluteImage.PathAndQuery;
            // Accepts only /public/ paths that contain no ".." after unescaping. src[8..] removes
            // the 8-character "/public/" prefix and the query is cut off, so the example above
            // yields name "a.png".
            if (src.StartsWith("/public/", StringComparison.Ordinal) && !Uri.UnescapeDataString(src).Contains(".."))
            {
                var json = new System.Text.Json.Nodes.JsonObject { ["name"] = Uri.UnescapeDataString(src[8..].Split('?')[0]) };
                output.Add(new InlineUIContainer(new RemoteImage { File = json, Width = 24, Height = 24, ToolTip = node.GetAttributeValue("alt", Localization.T("表情")) }) { BaselineAlignment = BaselineAlignment.Center });
            }
            else output.Add(new Run(node.GetAttributeValue("alt", Localization.T("[表情]"))) { Foreground = UiKit.Brush("#B5BAC1") });
            return;
        }
        Uri? safeUri = null;
        // SafeLink decides whether the href is accepted and supplies the Uri through ref. A
        // rejected link falls through and renders as a plain span.
        if (node.Name == "a" && MessageMarkup.SafeLink(node.GetAttributeValue("href", ""), ref safeUri))
        {
            var link = new Hyperlink { NavigateUri = safeUri, Foreground = UiKit.Brush("#B5BAC1"), ToolTip = safeUri!.AbsoluteUri };
            // Marking the event handled stops the default navigation, so OpenLink is the only
            // handler that acts on the click.
            link.RequestNavigate += (_, e) => { MessageMarkup.OpenLink(e.Uri.AbsoluteUri); e.Handled = true; };
            foreach (var child in node.ChildNodes) AddInline(link.Inlines, child, depth + 1);
            output.Add(link);
            return;
        }

        // Every remaining element becomes a Span styled by its tag. Unknown tags just group their
        // children.
        var span = new Span();
        if (node.Name is "b" or "strong") span.FontWeight = FontWeights.SemiBold;
        if (node.Name is "i" or "em") span.FontStyle = FontStyles.Italic;
        if (node.Name is "s" or "del") span.TextDecorations = TextDecorations.Strikethrough;
        if (node.Name == "u") span.TextDecorations = TextDecorations.Underline;
        if (node.Name == "code") { span.FontFamily = new("Cascadia Code, Consolas"); span.Background = UiKit.Brush("#2B2D31"); }
        if (node.GetAttributeValue("data-type", "") == "mention")
        {
            // TrimStart removes every leading '@' before one is added back, so "@@bob" renders as
            // "@bob".
            output.Add(new Run("@" + HtmlAgilityPack.HtmlEntity.DeEntitize(node.InnerText).TrimStart('@')) { Foreground = UiKit.Brush("#5865F2"), Background = UiKit.Brush("#404249") });
            return;
        }
        foreach (var child in node.ChildNodes) AddInline(span.Inlines, child, depth + 1);
        if (span.Inlines.Count > 0) output.Add(span);
        // The pattern binds as (Name is "p" or "div"), so only nested paragraphs or divs that have
        // a following sibling get a break. Top-level ones are separated by AddBlock's margins
        // instead.
        if (depth > 1 && node.Name is "p" or "div" && node.NextSibling != null) output.Add(new LineBreak());
        // Each table cell is followed by four spaces, which separate the cells within a row.
        if (node.Name is "td" or "th") output.Add(new Run("    "));
    }
}
