/*
 * Turns a message's JSON link metadata into preview cards. It keeps only entries that describe
 * ordinary web pages whose address also appears, outside spoilers, in the message's HTML content.
 * From collects the visible addresses once through VisibleUrls, which reads both anchor hrefs and
 * bare addresses in the text. It then filters each metadata entry against that set. WebUrl is the
 * single gate for what counts as an address, so hrefs, text matches, metadata URLs and image URLs
 * all pass the same scheme, host and user-info checks.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Linq;
using System;
using System.Text.RegularExpressions;
using System.Net;
using HtmlAgilityPack;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Automation;
using Cydario.Core;

namespace Cydario.Desktop;

internal sealed record MessageLinkPreview(
    System.Uri Url,
    string Site,
    string Title,
    string Description,
    string Host,
    System.Uri[] Images)
{
    /// <summary>
    /// Matches either an http or https address running up to whitespace, an angle bracket or a
    /// quote, or a bare domain whose last label is two or more letters, with an optional path,
    /// port, query or fragment. The lookbehind refuses a start right after a word character, @,
    /// colon or slash, so the host of an e-mail address or the middle of another URL is not matched
    /// again.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex TextLinks = new(
        @"(?<![\w@:/])(?:https?://[^\s<>""']+|(?:[\p{L}\p{N}-]+\.)+[\p{L}]{2,}(?:[/:?#][^\s<>""']*)?)",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    public static System.Collections.Generic.IEnumerable<MessageLinkPreview> From(
        MessageItem message) => From(message.Data);

    public static System.Collections.Generic.IEnumerable<MessageLinkPreview> From(
        System.Text.Json.Nodes.JsonNode data)
    {
        // Poll messages, and messages without a non-empty metadata array, produce no cards.
        if (data["poll"] is System.Text.Json.Nodes.JsonObject
            || data["metadata"] is not System.Text.Json.Nodes.JsonArray metadata
            || metadata.Count == 0)
        {
            yield break;
        }

        var visibleUrls = VisibleUrls(
            Json.Str(data["content"]));
        var seen = new System.Collections.Generic.HashSet<string>(
            System.StringComparer.Ordinal);
        foreach (var item in metadata.OfType<System.Text.Json.Nodes.JsonObject>())
        {
            var kind = Json.Str(item["kind"]);
            bool previewable = kind switch
            {
                "" or "open_graph" => true,
                _ => false,
            };
            previewable = previewable && Json.Str(item["mediaType"]) is not
                ("image" or "video" or "audio");
            if (!previewable)
            {
                continue;
            }

            var url = WebUrl(System.Net.WebUtility.HtmlDecode(
                Json.Str(item["url"])));
            if (url is null || !visibleUrls.Contains(url.AbsoluteUri))
            {
                continue;
            }

            var site = Json.Str(item["siteName"]).Trim();
            var title = Json.Str(item["title"]).Trim();
            var description =
                Json.Str(item["description"]).Trim();
            var images = Json.Arr(item["images"])
                .OfType<System.Text.Json.Nodes.JsonValue>()
                .Select(node => WebUrl(Json.Str(node)))
                .Where(uri => uri is not null && !uri.IsLoopback)
                .Distinct()
                .Take(4)
                .ToArray();
            if (site.Length == 0 && title.Length == 0 && description.Length == 0
                && images.Length == 0)
            {
                continue;
            }

            var exactUrl = url.GetComponents(
                System.UriComponents.HttpRequestUrl,
                System.UriFormat.UriEscaped);
            if (!seen.Add(exactUrl))
            {
                continue;
            }

            var host = url.IdnHost;
            if (host.StartsWith("www.", System.StringComparison.OrdinalIgnoreCase))
            {
                host = host[4..];
            }
            yield return new(url, site.Length > 0 ? site : host,
                title.Length > 0 ? title : (site.Length > 0 ? site : host),
                description, host, images);
        }
    }

    private static System.Collections.Generic.HashSet<string> VisibleUrls(string html)
    {
        // Spoiler content is redacted before parsing, so addresses inside it are never collected
        // and their metadata gets no card.
        var redacted = SpoilerMarkup.Redact(html, "");
        var document = new HtmlDocument();
        document.LoadHtml(redacted);
        var urls = new System.Collections.Generic.HashSet<string>(
            System.StringComparer.Ordinal);
        foreach (var link in document.DocumentNode.Descendants("a"))
        {
            AddVisibleUrl(System.Net.WebUtility.HtmlDecode(
                link.GetAttributeValue("href", "")), urls);
        }
        foreach (var text in document.DocumentNode.Descendants()
            .OfType<HtmlTextNode>())
        {
            var decoded = System.Net.WebUtility.HtmlDecode(text.Text);
            foreach (System.Text.RegularExpressions.Match match in
                TextLinks.Matches(decoded))
            {
                var candidate = match.Value.TrimEnd(
                    '.', ',', ';', ':', '!', '?');
                var absolute = candidate.Contains(
                    "://", System.StringComparison.Ordinal)
                    ? candidate : "http://" + candidate;
                AddVisibleUrl(absolute, urls);
                AddVisibleUrl(absolute.TrimEnd(')', ']', '}'), urls);
            }
        }
        return urls;
    }

    private static void AddVisibleUrl(string candidate,
        System.Collections.Generic.HashSet<string> urls)
    {
        var uri = WebUrl(candidate);
        if (uri is not null)
        {
            urls.Add(uri.AbsoluteUri);
        }
    }

    /// <summary>
    /// Accepts only absolute http or https addresses with a host and no user-info part. Anything
    /// else returns null, which every caller treats as skip.
    /// </summary>
    private static System.Uri WebUrl(string value) =>
        !System.Uri.TryCreate(value, System.UriKind.Absolute, out var uri)
        || uri.Scheme is not ("http" or "https")
        || uri.UserInfo.Length > 0
        || uri.Host.Length == 0
        ? null : uri;
}
