/*
 * A byte budget for paced RTP sending. Each refill adds what the given rate allows for the time
 * since the last refill, scaled by the budget's share of that rate; a send spends from it. At most
 * 20 ms of rate is kept, so a stall does not turn into a burst.
 */
namespace Cydario.Core.Media;

public sealed class VideoSendBudget(double share)
{
    const int MaximumMilliseconds = 20;
    double _bytes;
    long _last;

    /// <summary>
    /// now is VideoPacingTimer.Now in milliseconds; kbps / 8 is bytes per millisecond.
    /// </summary>
    public void Refill(long now, int kbps) => Refill(now, kbps, share);

    public void Refill(long now, int kbps, double urgency)
    {
        var elapsed = _last == 0 ? 1 : Math.Clamp(now - _last, 0, MaximumMilliseconds);
        _last = now;
        var perMillisecond = kbps / 8.0 * urgency;
        _bytes = Math.Min(_bytes + elapsed * perMillisecond, MaximumMilliseconds * perMillisecond);
    }

    /// <summary>
    /// A packet goes out while any budget is left, so one larger than the budget is not held back
    /// forever; the debt is paid by later refills.
    /// </summary>
    public bool TrySpend(int bytes)
    {
        if (_bytes <= 0) return false;
        _bytes -= bytes;
        return true;
    }
}
