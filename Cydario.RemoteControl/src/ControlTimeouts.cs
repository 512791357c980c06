namespace Cydario.RemoteControl;

/// <summary>
/// Liveness timings shared by both ends; they match the host session's defaults.
/// </summary>
public static class ControlTimeouts
{
    /// <summary>Heartbeat probe cadence.</summary>
    public const int HeartbeatMs = 1000;
    /// <summary>Silence from the peer after which the channel counts as lost.</summary>
    public const int ChannelSilenceMs = 3000;
}
