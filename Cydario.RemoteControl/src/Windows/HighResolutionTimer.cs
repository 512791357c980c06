using System.Runtime.InteropServices;

namespace Cydario.RemoteControl.Windows;

/// <summary>
/// Raises the system timer resolution to the given period while it lives, so the control pump's
/// short interval keeps its cadence; Dispose restores it.
/// </summary>
public sealed class HighResolutionTimer : IDisposable
{
    private readonly uint _periodMs;
    private bool _active;

    public HighResolutionTimer(int periodMs)
    {
        _periodMs = (uint)periodMs;
        // 0 is TIMERR_NOERROR; a refused period is simply not restored later.
        _active = timeBeginPeriod(_periodMs) == 0;
    }

    public void Dispose()
    {
        if (!_active) return;
        _active = false;
        timeEndPeriod(_periodMs);
    }

    [DllImport("winmm.dll")]
    private static extern uint timeBeginPeriod(uint period);

    [DllImport("winmm.dll")]
    private static extern uint timeEndPeriod(uint period);
}
