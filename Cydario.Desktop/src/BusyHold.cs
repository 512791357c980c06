namespace Cydario.Desktop;

/// <summary>
/// One operation's hold on a busy flag: Scope sets the flag and returns the hold, or returns null
/// while the flag is already set; disposing the hold clears the flag through its release.
/// </summary>
internal sealed class BusyHold(Action release) : IDisposable
{
    public static BusyHold? Scope(ref bool busy, Action release)
    {
        if (busy) return null;
        busy = true;
        return new BusyHold(release);
    }

    public void Dispose() => release();
}
