/*
 * Ready-made clock and log implementations: a tick-based clock, a log that discards every write,
 * and a log that forwards each write to a supplied callback.
 */
namespace Cydario.RemoteControl;

/// <summary>Environment.TickCount64 に任せた時計。</summary>
public sealed class SystemControlClock : IControlClock
{
    public static readonly SystemControlClock Instance = new();
    /// <summary>
    /// Milliseconds since system start, not wall-clock time.
    /// </summary>
    public long NowMs => Environment.TickCount64;
}

/// <summary>捨てる器。</summary>
public sealed class NullControlLog : IControlLog
{
    public static readonly NullControlLog Instance = new();
    public void Write(string area, string message) { }
}

/// <summary>渡された処理に書き込みを任せる器。</summary>
public sealed class DelegateControlLog(Action<string, string> write) : IControlLog
{
    public void Write(string area, string message) => write(area, message);
}
