/*
 * Counts lost capture frames and asks for a keyframe on each loss.
 */
namespace Cydario.Core.Media;

/// <summary>
/// Counts lost source frames and requests a keyframe for each one.
/// </summary>
public sealed class CaptureKeyframeRecovery(Action requestKeyframe)
{
    long _losses;
    long _requests;

    public long Losses => Interlocked.Read(ref _losses);
    public long Requests => Interlocked.Read(ref _requests);

    /// <summary>
    /// Both counters rise together on every loss. An ObjectDisposedException from the callback is
    /// ignored so a late loss does not throw.
    /// </summary>
    public void OnFrameLost()
    {
        Interlocked.Increment(ref _losses);
        Interlocked.Increment(ref _requests);
        try { requestKeyframe?.Invoke(); }
        catch (ObjectDisposedException) { }
    }
}
