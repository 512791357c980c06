/*
 * A periodic tick for media sending threads, with a millisecond clock. WaitForTick blocks until the
 * next multiple of the period since construction; a tick that was missed is not made up.
 */
using System.Diagnostics;

namespace Cydario.Core.Media;

public sealed class VideoPacingTimer(int periodMilliseconds) : IDisposable
{
    readonly long _start = Stopwatch.GetTimestamp();
    long _tick;

    /// <summary>
    /// Milliseconds on the monotonic Stopwatch clock.
    /// </summary>
    public static long Now => Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;

    /// <summary>
    /// Returns false as soon as stop is signalled, true at the next tick.
    /// </summary>
    public bool WaitForTick(WaitHandle stop)
    {
        var elapsed = Stopwatch.GetElapsedTime(_start).TotalMilliseconds;
        _tick = Math.Max(_tick + 1, (long)(elapsed / periodMilliseconds) + 1);
        var wait = _tick * periodMilliseconds - elapsed;
        return !stop.WaitOne(TimeSpan.FromMilliseconds(Math.Max(0, wait)));
    }

    public void Dispose() { }
}
