/*
 * Turns composer Markdown with mention ranges into stored message HTML and turns stored HTML back
 * into composer Markdown with mention ranges. Compose swaps each valid mention range for a unique
 * marker, renders with a shared Markdig pipeline, then replaces the markers with mention or
 * channel spans and rewrites or unwraps tags by the structured and typography flags. ToComposer
 * works the other way: it swaps mention spans for markers, runs the recursive Convert walk through
 * ToMarkdown, and measures each label's new offset in the output. The marker text survives
 * Markdown because it is plain letters and hex digits.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using HtmlAgilityPack;
using Markdig;
using Markdig.Renderers;
using Markdig.Renderers.Html.Inlines;
using Markdig.Syntax.Inlines;

namespace Cydario.Core;

public static class MessageMarkup
{
    /// <summary>
    /// Built once and shared by every render; the subtext block parser is inserted first so it gets
    /// the first chance at each block, and raw HTML in the source is disabled.
    /// </summary>
    private static readonly MarkdownPipeline Pipeline = CreatePipeline();

    private static MarkdownPipeline CreatePipeline()
    {
        var builder = new MarkdownPipelineBuilder().UseAdvancedExtensions().DisableHtml();
        builder.BlockParsers.Insert(0, new SubtextBlockParser());
        return builder.Build();
    }

    /// Composer text is Markdown source and field mentions are authoritative ranges,
    /// never labels reparsed from text. Placeholders survive Markdown and inherit
    /// link styling from the surrounding token.
    public static string Compose(string text, IEnumerable<ComposerMention>? mentions = null,
        bool structured = false, bool typography = true)
    {
        var persisted = new Dictionary<string, ComposerMention>();
        var limit = text.Length;
        // Mentions are taken from the last start to the first, so replacing one never shifts the
        // offsets of those still to come. limit holds the start of the last accepted mention, so
        // an overlapping range is skipped: with 12+3 accepted first, limit is 12, and a later 10+5
        // ends at 15 > 12 and is dropped.
        foreach (var mention in (mentions ?? []).OrderByDescending(item => item.Start))
        {
            var validCoreKind = mention.Kind is "user" or "role" or "everyone" or "here" or "channel";
            var hasValidId = validCoreKind && (mention.Kind is "everyone" or "here" ||
                (mention.Kind == "role" && mention.UserId > 0) ||
                (mention.Kind != "role" && mention.UserId > 0));
            // A range is used only if it lies inside the text and still reads exactly as its
            // label, so a stale range after edits is dropped and left as plain text.
            if (!hasValidId || mention.Start < 0 || mention.Length <= 0 ||
                mention.Start + mention.Length > limit ||
                text.Substring(mention.Start, mention.Length) != mention.Label) continue;
            // Guid "N" format gives 32 hex digits, so each marker is one unbroken word that
            // Markdown leaves intact.
            var marker = "INORIMENTION" + Guid.NewGuid().ToString("N");
            text = text.Remove(mention.Start, mention.Length).Insert(mention.Start, marker);
            persisted[marker] = mention;
            limit = mention.Start;
        }

        var document = new HtmlDocument();
        document.LoadHtml(RenderMarkdown(text));
        foreach (var node in document.DocumentNode.Descendants())
        {
            // Markers that end up in attributes, such as a link href or title, become the label
            // text rather than a mention span.
            foreach (var attribute in node.Attributes)
                foreach (var (marker, mention) in persisted)
                    attribute.Value = (attribute.Value ?? "").Replace(marker, WebUtility.HtmlEncode(mention.Label), StringComparison.Ordinal);
        }
        foreach (var textNode in document.DocumentNode.Descendants().Where(node => node.NodeType == HtmlNodeType.Text).ToArray())
        {
            var replacement = textNode.InnerHtml;
            foreach (var (marker, mention) in persisted)
            {
                var label = WebUtility.HtmlEncode(mention.Label);
                var data = mention.Kind switch
                {
                    "role" => $"data-mention-kind=\"role\" data-role-id=\"{mention.UserId}\"",
                    "everyone" => "data-mention-kind=\"everyone\"",
                    "here" => "data-mention-kind=\"here\"",
                    _ => $"data-user-id=\"{mention.UserId}\""
                };
                // Inside code, pre or a, a mention is written as its label only, so it is not
                // nested in a link or shown as a mention inside code. A channel span has no text;
                // its name is filled in from the channel id.
                var markup = textNode.Ancestors().Any(parent => parent.Name is "code" or "pre" or "a") ? label :
                    mention.Kind == "channel" ? $"<span data-type=\"channel-reference\" data-channel-id=\"{mention.UserId}\" class=\"channel-reference\"></span>" :
                    $"<span data-type=\"mention\" {data} class=\"mention\">{label}</span>";
                replacement = replacement.Replace(marker, markup, StringComparison.Ordinal);
            }
            if (replacement != textNode.InnerHtml)
                textNode.ParentNode?.ReplaceChild(HtmlNode.CreateNode("<span>" + replacement + "</span>"), textNode);
        }
        // With typography off, headings, subtext and underline are shown with their Markdown
        // prefix as literal text: h1 becomes a p that starts with "# ", and u becomes a span
        // wrapped in "__".
        if (!typography)
            foreach (var heading in document.DocumentNode.Descendants().Where(n => n.Name is "h1" or "h2" or "h3" or "small" or "u").ToArray())
            {
                var prefix = heading.Name switch { "h1" => "# ", "h2" => "## ", "h3" => "### ", "small" => "-# ", _ => "__" };
                var underline = heading.Name == "u"; var block = heading.Name is "h1" or "h2" or "h3";
                heading.PrependChild(document.CreateTextNode(prefix));
                if (underline) heading.AppendChild(document.CreateTextNode("__"));
                heading.Name = block ? "p" : "span";
            }
        // Structured output keeps headings, lists, quotes and strikethrough but drops every
        // attribute on them except an ol start other than 1, clamped to 1..999999. Otherwise
        // headings and li become p, small is unwrapped, and lists, tables, quotes and
        // strikethrough are unwrapped with their children kept.
        foreach (var node in document.DocumentNode.Descendants().ToArray())
            if (structured && node.Name is "h1" or "h2" or "h3" or "ul" or "ol" or "li" or "blockquote" or "s" or "del")
            {
                // Editable content is a normalized document, not a personal
                // HTML transcript. Host-local formatting aspirations never
                // become persisted or shared representation state.
                var start = node.Name == "ol" && int.TryParse(node.GetAttributeValue("start", "1"), out var parsedStart)
                    ? Math.Clamp(parsedStart, 1, 999999) : 1;
                node.Attributes.RemoveAll();
                if (node.Name == "ol" && start != 1)
                    node.SetAttributeValue("start", start.ToString(CultureInfo.InvariantCulture));
            }
            else if (!structured && node.Name == "small") node.ParentNode?.RemoveChild(node, true);
            else if (node.Name is "h1" or "h2" or "h3" or "h4" or "h5" or "h6" or "li") node.Name = "p";
            else if (node.Name is "ul" or "ol" or "tr" or "td" or "th" or "blockquote" or "s" or "del" or "table" or "thead" or "tbody") node.ParentNode?.RemoveChild(node, true);
        // Only top-level whitespace text is removed, so spacing inside paragraphs is kept.
        foreach (var blank in document.DocumentNode.ChildNodes.Where(n => n.NodeType == HtmlNodeType.Text && string.IsNullOrWhiteSpace(n.InnerText)).ToArray()) blank.Remove();
        return SpoilerMarkup.Normalize(document.DocumentNode.InnerHtml);
    }

    /// <summary>
    /// A fresh renderer per call, so the emphasis tag override below never touches the shared
    /// pipeline. Double underscore emphasis renders as u instead of strong; all other emphasis
    /// keeps the default tag.
    /// </summary>
    private static string RenderMarkdown(string text)
    {
        using var writer = new StringWriter();
        var renderer = new HtmlRenderer(writer);
        Pipeline.Setup(renderer);
        renderer.ObjectRenderers.Insert(0, new SubtextHtmlRenderer());
        var emphasis = renderer.ObjectRenderers.FindExact<EmphasisInlineRenderer>();
        if (emphasis is not null)
        {
            var originalTag = emphasis.GetTag;
            emphasis.GetTag = inline => inline.DelimiterChar == '_' && inline.DelimiterCount == 2 ? "u" : originalTag(inline);
        }
        renderer.Render(Markdig.Markdown.Parse(text, Pipeline));
        return writer.ToString();
    }

    public static (string Text, ComposerMention[] Mentions) ToComposer(string html, Func<int, string?> channelName,
        string unknownChannel)
    {
        var document = new HtmlDocument();
        document.LoadHtml(html);
        var map = new Dictionary<string, ComposerMention>();
        foreach (var node in document.DocumentNode.Descendants("span").ToArray())
        {
            // Spans inside links, code, pre, script or style stay as their text.
            if (node.Ancestors().Any(parent => parent.Name is "a" or "code" or "pre" or "script" or "style")) continue;
            var type = node.GetAttributeValue("data-type", "");
            if (type is "channel-reference" or "mention")
            {
                var kind = type == "channel-reference" ? "channel" : node.GetAttributeValue("data-mention-kind", "user");
                var idName = kind switch { "user" => "data-user-id", "role" => "data-role-id", "channel" => "data-channel-id", _ => "" };
                var id = 0;
                // everyone and here need no id. Any other kind needs a positive integer id in its
                // own attribute; an unknown kind gets an empty attribute name and is left as a
                // plain span.
                if (kind is "everyone" or "here" || idName.Length > 0 && int.TryParse(node.GetAttributeValue(idName, ""), out id) && id > 0)
                {
                    // A channel label is rebuilt from the current channel name, or from
                    // unknownChannel when the lookup returns null. A blank or multi-line label is
                    // left as a span, since a mention must be a single-line range.
                    var label = kind == "channel" ? "#" + (channelName(id) ?? unknownChannel) : HtmlEntity.DeEntitize(node.InnerText);
                    if (string.IsNullOrWhiteSpace(label) || label.Contains('\n') || label.Contains('\r')) continue;
                    var marker = "INORICOMPOSER" + Guid.NewGuid().ToString("N");
                    map.Add(marker, new ComposerMention(0, label.Length, id, label, kind));
                    node.ParentNode!.ReplaceChild(document.CreateTextNode(marker), node);
                }
            }
        }
        // Without mentions the original HTML is converted directly, skipping the marker pass.
        if (map.Count == 0) return (ToMarkdown(html), []);
        var markdown = ToMarkdown(document.DocumentNode.InnerHtml);
        var matches = Regex.Matches(markdown, "INORICOMPOSER[0-9a-f]{32}");
        var output = new StringBuilder();
        var mentions = new List<ComposerMention>();
        var offset = 0;
        // Start is the length written so far, so each offset is measured after the earlier markers
        // are replaced by labels. For text "hi MARKER", output holds "hi " (3), so the mention
        // gets Start 3.
        foreach (Match match in matches)
        {
            if (!map.TryGetValue(match.Value, out var mention)) continue;
            output.Append(markdown, offset, match.Index - offset);
            mentions.Add(mention with { Start = output.Length });
            output.Append(mention.Label);
            offset = match.Index + match.Length;
        }
        output.Append(markdown, offset, markdown.Length - offset);
        return (output.ToString(), [.. mentions]);
    }

    public static string ToMarkdown(string html)
    {
        var document = new HtmlDocument();
        document.LoadHtml(html);
        return Convert(document.DocumentNode).Trim();
    }

    /// <summary>
    /// Recursive walk that returns Markdown for one node and its children. Blank text or spans
    /// directly under the document root give nothing, which drops stray whitespace between
    /// top-level blocks.
    /// </summary>
    internal static string Convert(HtmlNode node)
    {
        if (node.ParentNode?.Name == "#document" && string.IsNullOrWhiteSpace(HtmlEntity.DeEntitize(node.InnerText)) && node.Name is "#text" or "span") return "";
        if (node.NodeType == HtmlNodeType.Text)
            return HtmlEntity.DeEntitize(node.InnerText);
        if (node.GetAttributeValue("data-type", "") == "emoji")
            return ":" + node.GetAttributeValue("data-name", "") + ":";
        if (node.Name is "ul" or "ol")
        {
            // Ordered lists number from start plus position, and continuation lines are indented
            // by the prefix width: "12. " is 4 characters, so wrapped lines get 4 spaces.
            var start = int.TryParse(node.GetAttributeValue("start", "1"), out var value) ? Math.Clamp(value, 1, 999999) : 1;
            return "\n" + string.Join("\n", node.ChildNodes.Where(child => child.Name == "li").Select((child, index) =>
            {
                var prefix = node.Name == "ol" ? (start + index).ToString(CultureInfo.InvariantCulture) + ". " : "- ";
                var content = string.Concat(child.ChildNodes.Select(Convert)).Trim();
                return prefix + content.Replace("\n", "\n" + new string(' ', prefix.Length));
            })) + "\n\n";
        }
        var inner = string.Concat(node.ChildNodes.Select(Convert));
        // A paragraph whose only child is small is subtext, and every line gets its own "-# "
        // prefix.
        if (node.Name == "p" && node.ChildNodes.Count == 1 && node.FirstChild.Name == "small")
            return "-# " + inner.Replace("\n", "\n-# ") + "\n\n";
        // Spoilers are checked before the tag switch, so a spoiler wraps its content in pipes
        // whatever its element name.
        if (SpoilerMarkup.IsSpoiler(node)) return "||" + inner + "||";
        return node.Name.ToLowerInvariant() switch
        {
            "u" => "__" + inner + "__",
            "strong" or "b" => "**" + inner + "**",
            "em" or "i" => "*" + inner + "*",
            "del" or "s" => "~~" + inner + "~~",
            "h1" => "# " + inner + "\n\n",
            "h2" => "## " + inner + "\n\n",
            "h3" => "### " + inner + "\n\n",
            "br" => "\n",
            "div" or "p" => inner + "\n\n",
            "pre" => "\n```\n" + HtmlEntity.DeEntitize(node.InnerText) + "\n```\n",
            "code" => "`" + inner + "`",
            "blockquote" => "> " + inner.Trim().Replace("\n", "\n> ") + "\n\n",
            "li" => "- " + inner.Trim() + "\n",
            "a" => "[" + inner + "](" + node.GetAttributeValue("href", "") + ")",
            "script" or "style" => "",
            _ => inner
        };
    }

    /// <summary>
    /// True only for an absolute URI with http, https or mailto scheme; OpenLink hands only such a
    /// URI to the shell.
    /// </summary>
    public static bool SafeLink(string value, out Uri uri) =>
        Uri.TryCreate(value, UriKind.Absolute, out uri!) && uri.Scheme is "https" or "http" or "mailto";

    public static void OpenLink(string value)
    {
        if (SafeLink(value, out var uri)) Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    }
}
