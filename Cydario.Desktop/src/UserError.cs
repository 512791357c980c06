/*
 * Turns exceptions into short localized messages for the interface. Format unwraps reflection and
 * single-item aggregate wrappers, then maps RpcException codes, timeouts, cancellation, HTTP
 * statuses, name-resolution, TLS, refused-connection and file-system failures to fixed texts. An
 * exception's own message passes through only when SafeText accepts it. ForAction adds the action
 * name where the message alone would not say what failed, and anything unrecognised becomes
 * Generic.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Security.Authentication;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Cydario.Core;
using Cydario.Core.Media;

namespace Cydario.Desktop;

// Technical exception text remains available through logs and diagnostics,
// while persistent interface chrome receives a calmer plain-language reply.
internal static class UserError
{
    /// <summary>
    /// Flags text that looks technical or sensitive: brackets or control whitespace, file paths,
    /// URLs, stack-trace lines and framework namespaces, exception words, credential assignments,
    /// bearer tokens and long unbroken encoded-looking runs. The 50 ms timeout bounds matching
    /// cost.
    /// </summary>
    private static readonly Regex Technical = new(
        @"[{}\[\]\r\n\t]|(?:[A-Za-z]:[\\/]|\\\\|(?:^|\s)/(?:[\w.-]+/)+)|https?://|(?:^|\s)(?:at |System\.|Microsoft\.)|(?:Exception|StackTrace|invalid_type|SQLSTATE)|(?:token|secret|password|authorization|api[-_]?key)\s*[:=]|Bearer\s|eyJ[A-Za-z0-9_-]{8,}\.|[A-Za-z0-9_+/=-]{48,}",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50));

    internal static string Generic => Localization.T("没有收到完成确认。请刷新查看结果，再决定是否重试。");

    internal static bool SafeText(string? text)
    {
        // Empty text, text over 240 characters or text with any control character is rejected
        // before the regex runs; a regex timeout counts as unsafe rather than propagating.
        if (string.IsNullOrWhiteSpace(text) || text.Length > 240 || text.Any(char.IsControl))
            return false;
        try
        {
            return !Technical.IsMatch(text);
        }
        catch (RegexMatchTimeoutException)
        {
            return false;
        }
    }

    /// <summary>
    /// True when the message appears as a key or as a value in the English string table.
    /// </summary>
    private static bool KnownText(string text) => Localization.EnglishStrings.ContainsKey(text) ||
                                                 Localization.EnglishStrings.Values.Contains(text);

    internal static string ForAction(string action, Exception error)
    {
        var message = Format(error);
        // The action is prefixed when the message is Generic or the failure is transport, I/O,
        // timeout or a coded RpcException; for example, action "Send" with a SocketException gets
        // the network text inside the action format, while an ArgumentException message is
        // returned alone.
        if (message == Generic || error is HttpRequestException or WebSocketException or SocketException or
            IOException or TimeoutException or TaskCanceledException || error is RpcException { Code: { Length: > 0 } })
            return Localization.F("「{0}」：{1}", action, message);
        return message;
    }

    internal static string Format(Exception error)
    {
        // Unwrapping recurses so the innermost failure decides the message; an aggregate holding
        // several errors is not unwrapped.
        if (error is TargetInvocationException { InnerException: { } inner })
            return Format(inner);
        if (error is AggregateException { InnerExceptions.Count: 1 } aggregate)
            return Format(aggregate.InnerExceptions[0]);
        if (error is SessionReplacedException)
            return Localization.T("账号已在其他网页或客户端登录，请在需要使用的设备上重新登录。");
        if (error is VoiceJoinTimeoutException)
            return error.Message;
        if (error is RpcException { Message: "Invitations to this server are paused. Please try again later." })
            return Localization.T("此服务器已暂停邀请，请稍后重试。");
        if (error is RpcException rpc)
        {
            // Arms are tried in order: the guard-only arms for missing reply targets and voice
            // conflicts win regardless of code, and FORBIDDEN with a server-password requirement
            // precedes plain FORBIDDEN. A slow-mode delay is shown only when it is 1 to 21,600
            // seconds. A BAD_REQUEST or UNPROCESSABLE_CONTENT message is shown only if SafeText
            // accepts it.
            return rpc.Code switch
            {
                _ when rpc.IsMissingReplyTarget => Localization.T("被回复的消息已无法查看。请取消引用或选择另一条消息。"),
                _ when rpc.Message == "Voice is active on another device" =>
                    Localization.T("另一台设备正在使用语音。请先在那里断开，再加入此频道。"),
                _ when rpc.Message == "User already in a voice channel" =>
                    Localization.T("你已连接到一个语音频道。请查看当前语音连接，再切换频道。"),
                "INVALID_CREDENTIALS" or "" when rpc.Message == "Invalid credentials" =>
                    Localization.T("账号或密码不正确，请重新输入。"),
                "INTERNAL_SERVER_ERROR" or "BAD_GATEWAY" or "SERVICE_UNAVAILABLE" =>
                    Localization.T("服务器处理请求时出错。请先刷新查看结果，再决定是否重试。"),
                "UNAUTHORIZED" => Localization.T("登录状态已失效，请重新登录后再试。"),
                "FORBIDDEN" when rpc.RequiresServerPassword =>
                    Localization.T("服务器密码不正确，请检查密码后重试。"),
                "FORBIDDEN" => Localization.T("当前没有执行此操作的权限，请刷新后重试或联系管理员。"),
                "CONFLICT" => Localization.T("内容已在其他地方更新，请刷新并核对最新内容后重试。"),
                "NOT_FOUND" => Localization.T("内容已删除或当前不可查看，请刷新列表。"),
                "TOO_MANY_REQUESTS" when rpc.SlowModeRetryAfterSeconds is > 0 and <= 21_600 =>
                    Localization.F("慢速模式已开启，请等待 {0} 秒后再发送。", rpc.SlowModeRetryAfterSeconds),
                "TOO_MANY_REQUESTS" when rpc.Message == "Slow mode is active. Wait before sending another message." =>
                    Localization.T("慢速模式已开启，请稍后再发送。"),
                "TOO_MANY_REQUESTS" => Localization.T("操作过于频繁，请稍后重试。"),
                "TIMEOUT" or "GATEWAY_TIMEOUT" =>
                    Localization.T("未及时收到服务器回复。请检查连接并刷新查看结果，再决定是否重试。"),
                "PAYLOAD_TOO_LARGE" => Localization.T("提交的内容过大，请缩减内容或文件后重试。"),
                "UNPROCESSABLE_CONTENT" or "BAD_REQUEST" when SafeText(rpc.Message) =>
                    Localization.T(rpc.Message),
                "UNPROCESSABLE_CONTENT" or "BAD_REQUEST" =>
                    Localization.T("服务器拒绝了此请求。请刷新当前页面，核对内容后再试。"),
                _ => Generic
            };
        }
        // TaskCanceledException is tested before OperationCanceledException, which it derives
        // from, so timed-out calls read as a missing reply rather than a cancellation.
        if (error is TimeoutException or TaskCanceledException)
            return Localization.T("未及时收到服务器回复。请检查连接并刷新查看结果，再决定是否重试。");
        if (error is OperationCanceledException)
            return Localization.T("操作已取消或连接已改变，请按需重试。");
        if (error is UnauthorizedAccessException)
            return Localization.T("无法访问所选文件或目录，请检查权限或选择其他保存位置。");
        // Only responses that carried a status code reach this switch; any other status below 500
        // gets the rejected-request text.
        if (error is HttpRequestException { StatusCode: { } status })
        {
            return status switch
            {
                HttpStatusCode.Unauthorized => Localization.T("登录状态已失效，请重新登录后再试。"),
                HttpStatusCode.Forbidden => Localization.T("服务器拒绝访问此内容。请检查账号权限或联系管理员。"),
                HttpStatusCode.NotFound => Localization.T("服务器上找不到这项内容。请刷新当前页面或核对链接。"),
                HttpStatusCode.RequestEntityTooLarge => Localization.T("提交的内容过大，请缩减内容或文件后重试。"),
                HttpStatusCode.TooManyRequests => Localization.T("操作过于频繁，请稍后重试。"),
                HttpStatusCode.RequestTimeout or HttpStatusCode.GatewayTimeout =>
                    Localization.T("未及时收到服务器回复。请检查连接并刷新查看结果，再决定是否重试。"),
                >= (HttpStatusCode)500 => Localization.T("服务器处理请求时出错。请先刷新查看结果，再决定是否重试。"),
                _ => Localization.T("服务器拒绝了此请求。请刷新当前页面，核对内容后再试。")
            };
        }
        var networkError = error as HttpRequestException;
        // GetBaseException reaches the innermost exception, so a socket or authentication failure
        // wrapped by another exception is still classified.
        if (networkError?.HttpRequestError == HttpRequestError.NameResolutionError ||
            error.GetBaseException() is SocketException
            {
                SocketErrorCode: SocketError.HostNotFound or SocketError.TryAgain
            })
            return Localization.T("无法找到服务器地址。请检查网络和 DNS 设置后重试。");
        if (networkError?.HttpRequestError == HttpRequestError.SecureConnectionError ||
            error.GetBaseException() is AuthenticationException)
            return Localization.T("无法建立安全连接。请核对系统日期和时间后重试。");
        if (error.GetBaseException() is SocketException { SocketErrorCode: SocketError.ConnectionRefused })
            return Localization.T("服务器拒绝了连接。请稍后重新连接。");
        if (error is HttpRequestException or SocketException or WebSocketException)
            return Localization.T("网络连接暂时不可用，请检查网络并重试。");
        // An exception's own message is shown only when it passes SafeText and is either an
        // ArgumentException or already in the string table.
        if (SafeText(error.Message) && (error is ArgumentException || KnownText(error.Message)))
            return Localization.T(error.Message);
        // The two listed HResult values get the disk-space text; the file and directory not-found
        // types are checked before the general IOException they derive from.
        if (error is IOException { HResult: unchecked((int)0x80070070) or unchecked((int)0x80070027) })
            return Localization.T("磁盘空间不足。请腾出空间或选择其他保存位置。");
        if (error is FileNotFoundException or DirectoryNotFoundException)
            return Localization.T("找不到所选文件或文件夹。请重新选择位置。");
        if (error is IOException)
            return Localization.T("无法完成读写，请检查连接、文件或保存位置后重试。");
        return Generic;
    }
}
