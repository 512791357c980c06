/*
 * Turns successive cumulative byte and frame totals into rates between calls, and keeps each
 * sample for the next call.
 */
namespace Cydario.Core.Media;

public sealed class StreamRateSampler
{
    private (long Time, long Bytes, long Frames)? _previous;

    public StreamRates? Sample(long nowMilliseconds, long bytes, long frames)
    {
        var previous = _previous;
        if (previous is { } last && nowMilliseconds == last.Time)
        {
            return null;
        }

        _previous = (nowMilliseconds, bytes, frames);
        // Time or counters going backwards store the new sample but return null, which restarts
        // the measurement.
        if (previous is not { } before
            || nowMilliseconds < before.Time
            || bytes < before.Bytes
            || frames < before.Frames)
        {
            return null;
        }

        double seconds = (nowMilliseconds - before.Time) / 1000.0;
        // For example, 250000 bytes and 30 frames over 500 ms give 4 Mbps and 60 fps.
        return new StreamRates((bytes - before.Bytes) * 8L / seconds / 1e6, (frames - before.Frames) / seconds);
    }
}
