/*
 * Uploads a local file as a raw octet-stream POST to the server's /upload endpoint, authenticated
 * by the x-token header, and returns the attachment id from the JSON reply. The wrapping content
 * reports progress while the body is read. Error replies become an RpcException carrying the
 * server's message and a code derived from the HTTP status.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using System.Windows.Forms;
using WpfUserControl = System.Windows.Controls.UserControl;
using Cydario.Core;
using HtmlAgilityPack;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ColorConverter = System.Windows.Media.ColorConverter;
using ColorDialog = System.Windows.Forms.ColorDialog;
using FontFamily = System.Windows.Media.FontFamily;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Size = System.Windows.Size;

namespace Cydario.Desktop;

public partial class MainWindow : Window
{
    private async Task<string> UploadAsync(string path, IProgress<double>? progress = null, string? fileName = null)
    {
        // The injected factory's client is used when one is set; otherwise a fresh client with a
        // ten-minute timeout is built. Either client is disposed when the method ends.
        using var client = _uploadHttpClientFactory?.Invoke() ?? new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        await using (var file = File.OpenRead(path))
        {
            using var content = new ProgressStreamContent(file, progress);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            // The length comes from the open file, so the body is sent with a known size instead
            // of being chunked.
            content.Headers.ContentLength = file.Length;
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(ServerConnection.ValidateServer(_settings.Server), "/upload")) { Content = content };
            request.Headers.TryAddWithoutValidation("x-token", _token);
            // The name is percent-escaped so that non-ASCII names fit in a header value. A null
            // name falls back to the file name taken from the path.
            request.Headers.TryAddWithoutValidation("x-file-name", Uri.EscapeDataString(fileName ?? Path.GetFileName(path)));
            using var result = await client.SendAsync(request);
            var text = await result.Content.ReadAsStringAsync();
            // The body is parsed before the status is checked so that an error reply can still
            // supply its "error" text.
            JsonNode? response;
            try { response = JsonNode.Parse(text); }
            catch (System.Text.Json.JsonException) when (!result.IsSuccessStatusCode) { response = null; }
            if (!result.IsSuccessStatusCode)
            {
                // The localized generic message is used when the body is JSON null or has no
                // usable "error" field.
                var message = (response is null ? null : Json.Str(response["error"], Localization.T("附件上传失败。"))) ?? Localization.T("附件上传失败。");
                // For example, a 413 reply maps to PAYLOAD_TOO_LARGE, while any unlisted status
                // such as 404 or 502 is reported as INTERNAL_SERVER_ERROR.
                var code = result.StatusCode switch
                {
                    System.Net.HttpStatusCode.BadRequest => "BAD_REQUEST",
                    System.Net.HttpStatusCode.Unauthorized => "UNAUTHORIZED",
                    System.Net.HttpStatusCode.Forbidden => "FORBIDDEN",
                    System.Net.HttpStatusCode.RequestEntityTooLarge => "PAYLOAD_TOO_LARGE",
                    System.Net.HttpStatusCode.TooManyRequests => "TOO_MANY_REQUESTS",
                    _ => "INTERNAL_SERVER_ERROR"
                };
                throw new RpcException(message, code);
            }

            // A success reply without a non-empty "id" is still treated as a failed upload.
            var id = response is null ? null : Json.Str(response["id"], "");
            if (id is null || id.Length == 0)
                throw new IOException(Localization.T("服务器未返回有效的附件标识。"));
            return id;
        }
    }
}
