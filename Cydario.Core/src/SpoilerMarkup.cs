/*
 * Finds, creates and hides spoiler spans in message HTML. Normalize turns pairs of || delimiters
 * in text into span elements with data-spoiler="true", skipping code and existing spoilers.
 * Contains and Redact both run on normalized HTML, so raw delimiters and existing spans are
 * treated alike. Attachment names mark spoilers with a SPOILER_ prefix instead.
 */
using System.Net;
using HtmlAgilityPack;

namespace Cydario.Core;

public static class SpoilerMarkup
{
    public static bool Contains(string html)
    {
        var document = new HtmlDocument();
        document.LoadHtml(Normalize(html));
        return document.DocumentNode.Descendants().Any(IsSpoiler);
    }

    // Cove marks spoilers with data-spoiler.
    public static bool IsSpoiler(HtmlNode node) =>
        node.Name == "span" && node.GetAttributeValue("data-spoiler", "").Equals("true", StringComparison.OrdinalIgnoreCase) &&
        // The Web client deliberately leaves fenced and inline code untouched.
        !node.Ancestors().Any(parent => parent.Name is "pre" or "code");
    public static bool IsAttachment(string name) => name.StartsWith("SPOILER_", StringComparison.OrdinalIgnoreCase);
    public static string FileName(string name, bool hidden)
    {
        // Strips or adds the 8-character prefix, so SPOILER_cat.png shown becomes cat.png and
        // cat.png hidden becomes SPOILER_cat.png; names already in the wanted form are returned
        // unchanged.
        if (!hidden) return IsAttachment(name) ? name[8..] : name;
        return IsAttachment(name) ? name : "SPOILER_" + name;
    }

    public static string Normalize(string html)
    {
        var document = new HtmlDocument();
        document.LoadHtml(html);
        Walk(document.DocumentNode);
        return document.DocumentNode.InnerHtml;

        // Element children are rewritten before this node's own text, and delimiters pair only
        // among one parent's direct children. Past depth 64 the content is left as it is.
        void Walk(HtmlNode parent, int depth = 0)
        {
            if (depth > 64 || parent.Name is "pre" or "code" || IsSpoiler(parent)) return;
            foreach (var child in parent.ChildNodes.ToArray()) if (child.NodeType != HtmlNodeType.Text) Walk(child, depth + 1);

            var pieces = new List<(HtmlNode Node, bool Delimiter)>();
            foreach (var child in parent.ChildNodes)
                if (child.NodeType != HtmlNodeType.Text) pieces.Add((child, false));
                else
                {
                    // The split puts a delimiter piece between parts and drops empty parts, so
                    // a||b||c gives a, ||, b, ||, c, and |||| gives two delimiters with nothing
                    // between them.
                    var split = child.InnerHtml.Split("||", StringSplitOptions.None);
                    for (var i = 0; i < split.Length; i++)
                    {
                        if (i > 0) pieces.Add((document.CreateTextNode("||"), true));
                        if (split[i].Length > 0) pieces.Add((document.CreateTextNode(split[i]), false));
                    }
                }

            var markers = pieces.Count(piece => piece.Delimiter);
            // With fewer than two delimiters nothing can pair, so the original children are kept
            // untouched.
            if (markers < 2) return;
            parent.RemoveAllChildren();
            HtmlNode open = null;
            var protectedPairs = 0;
            foreach (var (node, isDelimiter) in pieces)
            {
                // An unclosed delimiter is literal, not an implicit message-wide spoiler.
                if (isDelimiter && protectedPairs < markers / 2 * 2)
                {
                    protectedPairs++;
                    if (open == null)
                    {
                        open = document.CreateElement("span");
                        open.SetAttributeValue("data-spoiler", "true");
                        parent.AppendChild(open);
                    }
                    else open = null;
                }
                else (open ?? parent).AppendChild(node);
            }
        }
    }

    public static string Redact(string html, string placeholder)
    {
        var document = new HtmlDocument();
        document.LoadHtml(Normalize(html));
        // ToArray captures the matches before the tree changes, and the placeholder is
        // HTML-encoded so it renders as plain text.
        foreach (var node in document.DocumentNode.Descendants().Where(IsSpoiler).ToArray())
            if (node.ParentNode != null) node.ParentNode.ReplaceChild(document.CreateTextNode(WebUtility.HtmlEncode(placeholder)), node);
        return document.DocumentNode.InnerHtml;
    }
}
