/*
 * Picks a playback ratio from queue depth: 0.97 when under 30 ms is buffered, 1.05 only when late
 * with at least 3 packets and 40 ms queued, and 1 otherwise.
 */
namespace Cydario.Core.Media
{
    /// <summary>
    /// Small, global correction for a sink whose queue is short or overdue.
    /// </summary>
    public static class SharedAudioTempo
    {
        /// <summary>
        /// Return a conservative pitch-preserving playback ratio.
        /// </summary>
        public static double Select(double bufferedMilliseconds, bool late,
            int queuedPackets)
        {
            // Slow before the jitter reserve is gone, not only when audio has fully frozen.
            if (bufferedMilliseconds < 30)
            {
                // This check runs first, so a late sink with under 30 ms buffered still slows down
                // rather than speeding up.
                return .97;
            }

            // Keep a minimum queue; never chase lateness with an overdrawn buffer.
            return late && queuedPackets >= 3 && bufferedMilliseconds >= 40
                ? 1.05
                : 1;
        }
    }
}
