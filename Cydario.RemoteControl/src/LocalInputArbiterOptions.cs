namespace Cydario.RemoteControl;

/// <summary>
/// Tuning of <see cref="LocalInputArbiter"/>. Virtual keys are Windows VK codes.
/// </summary>
public sealed class LocalInputArbiterOptions
{
    /// <summary>Local quiet time after which paused remote input resumes.</summary>
    public int QuietPeriodMs { get; init; } = 2000;

    /// <summary>Window in which pauses count as repeated conflicts.</summary>
    public int ConflictWindowMs { get; init; } = 30_000;

    /// <summary>Pauses within the window that take control back.</summary>
    public int ConflictLimit { get; init; } = 3;

    /// <summary>Keys that take control back at once: Escape and the two Windows keys.</summary>
    public IReadOnlySet<int> DangerousVirtualKeys { get; init; } = new HashSet<int> { 0x1B, 0x5B, 0x5C };
}
