/*
 * Playback counters of one remote audio stream, as NativeAudio.PlaybackSnapshot reports them.
 */
namespace Cydario.Core.Media;

public sealed record AudioPlaybackSnapshot(bool Present, long Rendered, long Underrun, double LongestUnderrunMilliseconds, string Diagnostics);
