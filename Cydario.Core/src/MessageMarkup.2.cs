/*
 * Turns composer text into restricted HTML and back. Compose hides each validated mention range
 * behind a random placeholder so Markdig, with raw HTML disabled, cannot reinterpret the label.
 * After rendering it swaps each placeholder for a mention span, or for the plain encoded label
 * inside attributes, code, pre or links. It then flattens headings, lists, tables, quotes and
 * strikethrough. ToMarkdown walks the HTML tree recursively, mapping marks, emoji spans and links
 * back to markdown. SafeLink and OpenLink accept only absolute http, https and mailto URIs.
 */
using System.Diagnostics;
using System.Net;
using Markdig;
using HtmlAgilityPack;

namespace Cydario.Core;

/// <summary>Composer markdown and link policy shared by UI clients.</summary>
public static class MessageMarkup
{
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
        .UseAdvancedExtensions().DisableHtml().Build();

    public static string Compose(string text, IEnumerable<ComposerMention>? mentions = null)
    {
        var replacements = new Dictionary<string, ComposerMention>();
        // Mentions are replaced from the end backwards so that each replacement leaves earlier
        // offsets intact. previousStart rejects overlaps: after a mention at 12 length 5, one at 9
        // length 4 ends at 13 > 12 and is skipped.
        var previousStart = text.Length;
        foreach (var mention in (mentions ?? []).OrderByDescending(item => item.Start))
        {
            var kind = mention.Kind;
            var valid = kind is "user" or "role" or "everyone" or "here";
            if (valid) valid = kind is "everyone" or "here" || mention.UserId > 0;
            // Skips unknown kinds, user or role mentions without a positive id, empty or
            // out-of-range spans, and spans whose text no longer equals the label.
            if (!valid || mention.Start < 0 || mention.Length <= 0 ||
                mention.Start + mention.Length > previousStart ||
                text.Substring(mention.Start, mention.Length) != mention.Label)
            {
                continue;
            }
            // The GUID in "N" format adds only hex digits, so the token stays unique and markdown
            // treats it as plain text.
            var placeholder = "INORIMENTION" + Guid.NewGuid().ToString("N");
            text = text.Remove(mention.Start, mention.Length).Insert(mention.Start, placeholder);
            replacements[placeholder] = mention;
            previousStart = mention.Start;
        }
        var document = new HtmlDocument();
        document.LoadHtml(Markdown.ToHtml(text, Pipeline));
        // Placeholders that end up inside attribute values, such as a link title, become the
        // HTML-encoded label, since a span cannot go there.
        foreach (var node in document.DocumentNode.Descendants())
        {
            foreach (var attribute in node.Attributes)
            {
                foreach (var (placeholder, mention) in replacements)
                {
                    attribute.Value = (attribute.Value ?? "").Replace(
                        placeholder, WebUtility.HtmlEncode(mention.Label), StringComparison.Ordinal);
                }
            }
        }
        foreach (var node in document.DocumentNode.Descendants().Where(node => node.NodeType == HtmlNodeType.Text).ToArray())
        {
            var html = node.InnerHtml;
            foreach (var (placeholder, mention) in replacements)
            {
                var label = WebUtility.HtmlEncode(mention.Label);
                var attributes = mention.Kind == "role"
                    ? $"data-mention-kind=\"role\" data-role-id=\"{mention.UserId}\""
                    : mention.Kind == "everyone" ? "data-mention-kind=\"everyone\""
                    : mention.Kind == "here" ? "data-mention-kind=\"here\""
                    : $"data-user-id=\"{mention.UserId}\"";
                // Inside code, pre or a link, the mention stays plain label text rather than a
                // nested span.
                var replacement = node.Ancestors().Any(parent => parent.Name is "code" or "pre" or "a")
                    ? label
                    : $"<span data-type=\"mention\" {attributes} class=\"mention\">{label}</span>";
                html = html.Replace(placeholder, replacement, StringComparison.Ordinal);
            }
            if (html != node.InnerHtml)
            {
                // The node is replaced only when something changed, and wrapping the text in a
                // span makes the inserted markup parse into real elements.
                node.ParentNode?.ReplaceChild(HtmlNode.CreateNode("<span>" + html + "</span>"), node);
            }
        }
        // ToArray snapshots the tree before nodes are renamed or removed; RemoveChild with true
        // keeps the removed element's children in its place.
        foreach (var node in document.DocumentNode.Descendants().ToArray())
        {
            if (node.Name is "h1" or "h2" or "h3" or "h4" or "h5" or "h6" or "li") node.Name = "p";
            else if (node.Name is "ul" or "ol" or "tr" or "td" or "th" or "blockquote"
                              or "del" or "table" or "thead" or "tbody")
                node.ParentNode?.RemoveChild(node, true);
        }
        // Only whitespace text directly under the document root, between top-level blocks, is
        // removed.
        foreach (var node in document.DocumentNode.ChildNodes
            .Where(n => n.NodeType == HtmlNodeType.Text && string.IsNullOrWhiteSpace(n.InnerText)).ToArray())
        {
            node.Remove();
        }
        return document.DocumentNode.InnerHtml;
    }

    /// <summary>Converts supported HTML marks back into markdown.</summary>
    public static string ToMarkdown(string html)
    {
        string Convert(HtmlNode node)
        {
            // Whitespace-only text or spans directly under the document root produce nothing.
            if (node.ParentNode?.Name == "#document" && node.Name is "#text" or "span" &&
                string.IsNullOrWhiteSpace(HtmlEntity.DeEntitize(node.InnerText)))
            {
                return "";
            }
            if (node.NodeType == HtmlNodeType.Text) return HtmlEntity.DeEntitize(node.InnerText);
            if (node.GetAttributeValue("data-type", "") == "emoji") return ":" + node.GetAttributeValue("data-name", "") + ":";
            var value = string.Concat(node.ChildNodes.Select(Convert));
            // Children are converted first, so marks nest. Pre uses its raw inner text instead, so
            // nested code is not wrapped in backticks, and script or style content is dropped.
            return node.Name.ToLowerInvariant() switch
            {
                "strong" or "b" => "**" + value + "**",
                "em" or "i" => "*" + value + "*",
                "del" or "s" => "~~" + value + "~~",
                "br" => "\n",
                "div" or "p" => value + "\n\n",
                "pre" => "\n```\n" + HtmlEntity.DeEntitize(node.InnerText) + "\n```\n",
                "code" => "`" + value + "`",
                "blockquote" => "> " + value.Trim().Replace("\n", "\n> ") + "\n\n",
                "li" => "- " + value.Trim() + "\n",
                "a" => "[" + value + "](" + node.GetAttributeValue("href", "") + ")",
                "script" or "style" => "",
                _ => value
            };
        }

        var document = new HtmlDocument();
        document.LoadHtml(html);
        return Convert(document.DocumentNode).Trim();
    }

    public static bool SafeLink(string? value, out Uri? uri)
    {
        // Relative URIs and any other scheme return false.
        if (!Uri.TryCreate(value, UriKind.Absolute, out uri)) return false;
        return uri.Scheme is "https" or "http" or "mailto";
    }

    public static void OpenLink(string? value)
    {
        if (SafeLink(value, out var uri))
        {
            // UseShellExecute hands the URI to the system's default handler for its scheme.
            Process.Start(new ProcessStartInfo(uri!.AbsoluteUri) { UseShellExecute = true });
        }
    }
}
