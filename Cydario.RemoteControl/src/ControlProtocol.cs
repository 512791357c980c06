using System.Text.Json.Serialization;

namespace Cydario.RemoteControl;

/// <summary>
/// Names and limits shared by both ends of the control protocol.
/// </summary>
public static class ControlProtocol
{
    /// <summary>
    /// Protocol version number.
    /// </summary>
    public const int Version = 2;
    /// <summary>
    /// The only key space listed in SupportedKeySpaces.
    /// </summary>
    public const string Scancode1 = "scancode1";
    /// <summary>
    /// Value of the enc field; TryDecode accepts only this encoding.
    /// </summary>
    public const string PlainEncoding = "plain";

    // Command message names.
    public const string Request = "control.request";
    public const string Respond = "control.respond";
    public const string Ready = "control.ready";
    public const string Renew = "control.renew";
    public const string Heartbeat = "control.heartbeat";
    public const string Input = "control.input";
    public const string Revoke = "control.revoke";
    public const string HostEvent = "control.hostEvent";

    // Event message names.
    public const string OnRequested = "control.onRequested";
    public const string OnGranted = "control.onGranted";
    public const string OnInput = "control.onInput";
    public const string OnHostEvent = "control.onHostEvent";
    public const string OnHeartbeat = "control.onHeartbeat";
    public const string OnLease = "control.onLease";
    public const string OnRevoked = "control.onRevoked";

    // Largest integer JavaScript can represent exactly; bounds every protocol counter
    // so it survives a JSON round-trip with no precision loss.
    public const long MaxSequence = 9_007_199_254_740_991;

    /// <summary>
    /// Key spaces this side can interpret; currently only scancode1.
    /// </summary>
    public static readonly string[] SupportedKeySpaces = { Scancode1 };
}
