/*
 * Turns arrival times into sender media timestamps: the running media total plus the earliest
 * origin (arrival minus media so far) seen, so late arrivals do not push the clock forward.
 */
namespace Cydario.Core.Media;

/// <summary>
/// Estimates one sender media origin from an already bounded network arrival stream.
/// </summary>
public sealed class MediaSampleClock
{
    private double _media;
    private double _lastArrival;
    private double? _origin;

    /// <summary>
    /// Returns the start time of the block whose end is given by <see cref="Next"/>.
    /// </summary>
    public ulong NextBlockStart(uint duration, int rate, ulong arrival) =>
        (Next(duration, rate, arrival).Milliseconds() - duration * 1_000d / rate).FromMilliseconds();
    public ulong Next(uint duration, int rate, ulong arrival)
    {
        double local = arrival.Milliseconds();
        double samples = duration * 1_000d / rate;
        _media += samples;
        // After an arrival gap longer than the media it delivers, the origin is re-anchored to this arrival.
        _origin = !_origin.HasValue || local - _lastArrival > 500 && samples < local - _lastArrival - 100
            ? local - _media : Math.Min(_origin.Value, local - _media);
        _lastArrival = local;
        // With 20-unit blocks arriving at 1020, 1045 and 1060, the origins are 1000, 1005 and
        // 1000. The minimum stays 1000, so the results are 1020, 1040 and 1060.
        return (_origin.Value + _media).FromMilliseconds();
    }
}
