/*
 * Turns cumulative byte and frame counters into megabit and frame rates between consecutive calls
 * to Sample.
 */
namespace Cydario.Core.Media;

public sealed record VideoStreamCounters(long PayloadBytes, int Width, int Height);
public sealed record StreamRates(double MegabitsPerSecond, double FramesPerSecond);

public sealed class StreamRateSampler
{
    private (long Milliseconds, long Bytes, long Frames)? _previous;

    public StreamRates? Sample(long nowMilliseconds, long bytes, long frames)
    {
        var previous = _previous;
        // A repeated timestamp returns null and keeps the old baseline, which avoids dividing by
        // zero.
        if (previous?.Milliseconds == nowMilliseconds) return null;
        _previous = (nowMilliseconds, bytes, frames);
        // The baseline is replaced before the checks run, so after a counter goes backward the
        // next call measures from that point. For example, 2,500,000 bytes over 2000 ms gives 10
        // Mbps.
        if (previous is not { } last || nowMilliseconds < last.Milliseconds || bytes < last.Bytes || frames < last.Frames) return null;
        var seconds = (nowMilliseconds - last.Milliseconds) / 1000.0;
        return new((bytes - last.Bytes) * 8 / seconds / 1_000_000, (frames - last.Frames) / seconds);
    }
}
