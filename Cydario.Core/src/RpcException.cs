/*
 * Exception types for server call failures and replaced sessions, plus a pair of login tokens.
 * RpcException keeps the server's error code and derives its flags by matching that code with
 * exact message text or with flags set at construction, so a change in server wording or code
 * makes a flag false. SessionReplacedException carries a fixed localized message and derives from
 * IOException, so handlers catching IOException also catch it.
 */
namespace Cydario.Core;

public sealed class RpcException : Exception
{
    /// <summary>
    /// Code defaults to empty, which makes every code-based flag false for an exception built
    /// without one.
    /// </summary>
    public RpcException(string message, string code = "") : base(message)
    {
        Code = code;
    }

    /// <summary>
    /// The flags compare this case-sensitively to "UNAUTHORIZED", "NOT_FOUND" or "FORBIDDEN"; only
    /// the password message is compared ignoring case.
    /// </summary>
    public string Code { get; }

    /// <summary>
    /// Stable token failure reported by the server auth guard.
    /// </summary>
    public bool InvalidAuthenticationToken
        => Code == "UNAUTHORIZED"
           && Message == "Invalid authentication token";

    /// <summary>Seconds the server retry contract says to wait.</summary>
    public int SlowModeRetryAfterSeconds { get; init; }

    public bool PollSendRejected { get; init; }

    /// <summary>Poll-specific, field-scoped proof that the replied target is gone.</summary>
    public bool PollReplyTargetMissing { get; init; }

    /// <summary>Field-scoped representative reply failure.</summary>
    public bool ReplyTargetMissing { get; init; }

    /// <summary>
    /// True only for representative reply failures, never wording-specific ordinary send validation.
    /// </summary>
    public bool IsMissingReplyTarget
        => Code == "NOT_FOUND"
           && (ReplyTargetMissing
               || PollReplyTargetMissing
               || Message == "Reply target message not found.");

    /// <summary>
    /// Forbidden reason emitted by the password guard, signalling that a Server Password is required.
    /// </summary>
    public bool RequiresServerPassword
        => Code == "FORBIDDEN"
           && string.Equals(Message, "Invalid password", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Represents the server-side response to another device taking the
/// same personal account over.
/// </summary>
public sealed class SessionReplacedException : IOException
{
    public SessionReplacedException()
        : base(Localization.T("账号已在其他网页或客户端登录，请在需要使用的设备上重新登录。"))
    {
    }
}

/// <summary>
/// Immutable pair of access and remembered tokens; the constructor stores them as given without
/// checks, so null or empty values pass through.
/// </summary>
public sealed class LoginCredentials
{
    public LoginCredentials(string accessToken, string rememberedToken)
    {
        AccessToken = accessToken;
        RememberedToken = rememberedToken;
    }

    public string AccessToken { get; }
    public string RememberedToken { get; }
}
